/*
 * Admin pages for one package policy, chosen by the PolicyId query argument that the shared base
 * resolves into Policy. The main page picks an info box by policy kind (global, feed or shared)
 * and places it above the rules editor. A feed policy with no rules also gets a delete button. Two
 * modal pages nested in the class edit a shared policy's feeds or delete it. Every database write
 * is followed by PolicyMan.InvalidateCache, so later reads of AllPolicies reflect the change.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.PageFree.Polyfills;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Policies;

/// <summary>
/// The nested modal pages below require ManageSharedPolicies rather than the ManagePolicies task
/// required here.
/// </summary>
[CanonicalUrl("/policies/edit-policy")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePolicies)]
internal sealed class EditPolicyPage : EditPolicyPageBase, IScopedByFeed
{
    /// <summary>
    /// The feed named by a feed policy is reported as the feed scope; global and shared policies
    /// have no feed scope. The policy is looked up here, as the scope may be read before
    /// InitializeAsync sets Policy.
    /// </summary>
    int? IScopedByFeed.FeedId => PolicyMan.AllPolicies.FirstOrDefault(p => p.Id == this.PolicyId) is { } policy && policy.IsFeed() ? new Data.FeedId(policy.Name).Id : null;

    /// <summary>
    /// Puts the id into the PolicyId query argument, which the base class reads back to load the
    /// policy.
    /// </summary>
    public static string BuildUrl(int policyId) => HttpArgumentProvider.BuildUrl<EditPolicyPage>(Arg(nameof(PolicyId), policyId));

    protected override void CreateChildControls()
    {
        // Policy is set in InitializeAsync and stays null! until then, so this method depends on
        // initialization having run.
        this.Title = "Edit " + this.Policy.Name + " Policy";

        InfoBox infoBox;

        // The kinds are tested in the order global, then feed; any other policy is treated as
        // shared.
        if (this.Policy.IsGlobal())
        {
            infoBox = InfoBox.Info("This is the global policy and will be used by all feeds and projects to determine whether packages are compliant.");
        }
        else if (this.Policy.IsFeed())
        {
            infoBox = InfoBox.Warning(
                new P(
                    "This is the feed policy for the " + this.Policy.Name + " feed, and will be used in conjunction with the Global policy and associated Shared policies to determine whether packages are compliant. It's best to edit this policy using the ",
                    new A(ManageFeedPoliciesPage.BuildUrl(new Data.FeedId(this.Policy.Name)), "Policies & Blocking Page"),
                    " for that feed, as you'll be able to see all policies that will be applied to packages."
                )
            );

            // The delete offer appears only for a feed policy that has no rules.
            if (this.Policy.IsEmpty())
            {
                infoBox.Controls.Add(
                    new P("This policy does not define any rules and may safely be deleted if you wish to clear-up the list of policies."),
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Delete Policy",
                            () =>
                            {
                                // The steps run in order: delete, then clear the policy cache so
                                // the list page does not read the removed policy, then redirect to
                                // the list.
                                Data.DB.Policies_DeletePolicy(this.PolicyId);
                                PolicyMan.InvalidateCache();
                                this.Context.Response.Redirect(ListPoliciesPage.BuildUrl());
                            }
                        )
                    )
                );
            }
        }
        else
        {
            // Builds the feed links separated by commas, with the separator added before every
            // link except the first; three feeds give "link, link, link".
            SimplePageControl feedsLinks = new();

            for (int i = 0; i < this.Policy.Feeds.Count; i++)
            {
                if (i > 0)
                    feedsLinks.Controls.Add(", ");

                feedsLinks.Controls.Add(new Controls.FeedLink(this.Policy.Feeds[i], null));
            }

            if (this.Policy.Feeds.Count == 0)
                feedsLinks = new I("no feeds");

            // Maps the override code to the text shown. Any other value, including the empty
            // default code, reads as "Between Global and Feed Policies".
            string priorityText = this.Policy.PriorityOverrideCode switch
            {
                "2" => "Before the Global Policy",
                "8" => "After the Feed Policy",
                _ => "Between Global and Feed Policies",
            };

            // The settings button opens EditSharedPolicyPage as a modal for the same policy id.
            infoBox = InfoBox.Info(
                new P("This is a shared policy that is used in conjunction with the Global policy and Feed policies to determine whether packages are compliant."),
                new P("This policy is evaluated " + priorityText + ", and is used by: ", feedsLinks),
                new ActionButtonContainer(
                    new ButtonLink(EditPolicyPage.EditSharedPolicyPage.BuildUrl(this.PolicyId), "Edit Shared Policy Settings").ToModalLink()
                )
            );
        }

        // Adds a banner with a link back to the policy list, then the info box followed by the
        // rules editor.
        this.MainContent.Add(
            new Controls.SimpleAdministrationBanner(this.Title)
            {
                { "Package Policies", ListPoliciesPage.BuildUrl() }
            },
            new ContentContainer(
                infoBox,
                new PoliciesEditor(this.Policy)
            )
        );
    }

    /// <summary>
    /// Modal page that sets the feeds a shared policy is associated with.
    /// </summary>
    [CanonicalUrl("/policies/edit-policy/shared")]
    [PageTitle("Edit Shared Policy Settings")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSharedPolicies)]
    public sealed class EditSharedPolicyPage : EditPolicyPageBase
    {
        public static string BuildUrl(int policyId) => HttpArgumentProvider.BuildUrl<EditSharedPolicyPage>(Arg(nameof(PolicyId), policyId));

        protected override void CreateChildControls()
        {
            // The option values are the same codes that the main page turns into priority text,
            // and the policy's current code is preselected.
            var ddlOverrides = new Select(
                new Option("Default (Between Global and Feed)", ""),
                new Option("Before Global", "2"),
                new Option("After Feed", "8")
            )
            {
                SelectedValue = this.Policy.PriorityOverrideCode
            };

            // Offers the names of feeds whose feed object is an IStandardPackageFeed and
            // preselects the feeds already linked to the policy.
            var ddlFeeds = new TagTextBox2(
                Data.Feeds.FeedCache.GetFeeds(false)
                    .Where(f => Feed.GetFeed(f) is IStandardPackageFeed)
                    .Select(f => f.Feed_Name),
                this.Policy.Feeds.Select(f => f.Feed_Name)
            );

            this.MainContent.Add(
                new SlimFormField("Policy:", this.Policy.Name),
                new SlimFormField("Priority:", ddlOverrides),
                new SlimFormField("Associated feeds:", ddlFeeds),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(EditPolicyPage.DeleteSharedPolicyPage.BuildUrl(this.PolicyId), "Delete Shared Policy...")
                        {
                            Color = ButtonColor.Red,
                            Solid = false
                        }
                    ),
                    new PostBackButtonLink(
                        "Save",
                        () =>
                        {
                            // Saves the selected tags as comma-joined feed ids: tags whose ids are
                            // 3 and 7 give "3,7", and no tags give an empty string.
                            Data.DB.Policies_SetFeeds(
                                this.PolicyId,
                                string.Join(",", ddlFeeds.SelectedTags.Select(n => new Data.FeedId(n).Id))
                            );

                            // Clears the policy cache before closing, so AllPolicies returns the
                            // new feed list.
                            PolicyMan.InvalidateCache();

                            this.CloseModalWindow();
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }

    /// <summary>
    /// Confirmation modal reached from the "Delete Shared Policy..." button.
    /// </summary>
    [CanonicalUrl("/policies/edit-policy/delete")]
    [PageTitle("Edit Shared Policy Settings")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSharedPolicies)]
    public sealed class DeleteSharedPolicyPage : EditPolicyPageBase
    {
        public static string BuildUrl(int policyId) => HttpArgumentProvider.BuildUrl<DeleteSharedPolicyPage>(Arg(nameof(PolicyId), policyId));

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new P("Are you sure you want to delete the " + this.Policy.Name + " Policy?"),
                    new P("This action cannot be undone")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Save",
                        () =>
                        {
                            // Deletes the policy, clears the cache, then closes the modal with the
                            // list URL, since this policy id no longer resolves.
                            Data.DB.Policies_DeletePolicy(this.PolicyId);
                            PolicyMan.InvalidateCache();
                            this.CloseModalWindow(ListPoliciesPage.BuildUrl());
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

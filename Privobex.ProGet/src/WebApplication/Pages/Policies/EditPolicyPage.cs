/*
 * Renders the policy edit screen plus two modal pages, one for shared-policy settings and one for
 * deletion. Each page resolves its policy from the PolicyId query argument in the shared base
 * class before it builds any controls. The main page picks an info box by policy kind (global,
 * feed or shared) and then shows the rules editor. Each database write here is followed by
 * PolicyMan.InvalidateCache, so that later reads of AllPolicies see the change.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Policies;

[CanonicalUrl("/policies/edit-policy")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeedPolicies)]
internal sealed class EditPolicyPage : EditPolicyPageBase, IScopedByFeed
{
    /// <summary>
    /// Only feed policies report a feed scope, and their Name is read as the feed name. Global and
    /// shared policies, or an id that matches no policy, give null. It searches AllPolicies itself
    /// and does not read Policy.
    /// </summary>
    int? IScopedByFeed.FeedId
    {
        get
        {
            var policy = PolicyMan.AllPolicies.FirstOrDefault(p => p.Id == this.PolicyId);
            return policy is not null && policy.IsFeed() ? new FeedId(policy.Name).Id : null;
        }
    }

    /// <summary>
    /// The argument name must stay "PolicyId" so that the base class's QueryStringArgument property
    /// reads it back.
    /// </summary>
    public static new string BuildUrl(int policyId) => HttpArgumentProvider.BuildUrl<EditPolicyPage>(Arg("PolicyId", policyId));

    protected override void CreateChildControls()
    {
        this.Title = $"Edit {this.Policy.Name} Policy";

        InfoBox infoBox;
        if (this.Policy.IsGlobal())
        {
            infoBox = InfoBox.Info("This is the global policy and will be used by all feeds and projects to determine whether packages are compliant.");
        }
        else if (this.Policy.IsFeed())
        {
            infoBox = InfoBox.Warning(
                new P(
                    $"This is the feed policy for the {this.Policy.Name} feed, and will be used in conjunction with the Global policy and associated Shared policies to determine whether packages are compliant. It's best to edit this policy using the ",
                    new A(ManageFeedPoliciesPage.BuildUrl(new FeedId(this.Policy.Name)), "Policies & Blocking Page"),
                    " for that feed, as you'll be able to see all policies that will be applied to packages."
                )
            );

            // Only a feed policy with no rules gets an in-place delete. The cache is invalidated
            // before the redirect, so the list page no longer shows the removed policy.
            if (this.Policy.IsEmpty())
            {
                infoBox.Controls.Add(
                    new P("This policy does not define any rules and may safely be deleted if you wish to clear-up the list of policies."),
                    new ActionButtonContainer(new PostBackButtonLink("Delete Policy", () =>
                    {
                        DB.Policies_DeletePolicy(this.PolicyId);
                        PolicyMan.InvalidateCache();
                        this.Context.Response.Redirect(ListPoliciesPage.BuildUrl());
                    }))
                );
            }
        }
        else
        {
            var feedLabel = new SimplePageControl();
            // The feed links are joined with commas. For example, feeds A, B and C render as "A,
            // B, C", with no separator before the first.
            for (int i = 0; i < this.Policy.Feeds.Count; i++)
            {
                if (i > 0)
                    feedLabel.Controls.Add(", ");

                feedLabel.Controls.Add(new FeedLink(this.Policy.Feeds[i]));
            }

            // With no feeds, the empty container is replaced with italic placeholder text.
            if (this.Policy.Feeds.Count == 0)
                feedLabel = new I("no feeds");

            // The codes match the option values in EditSharedPolicyPage. Any other value,
            // including an empty or null code, falls to the default wording.
            var prioritizeBefore = this.Policy.PriorityOverrideCode switch
            {
                "2" => "Before the Global Policy",
                "8" => "After the Feed Policy",
                _ => "Between Global and Feed Policies",
            };

            infoBox = InfoBox.Info(
                new P("This is a shared policy that is used in conjunction with the Global policy and Feed policies to determine whether packages are compliant."),
                new P($"This policy is evaluated {prioritizeBefore}, and is used by: ", feedLabel),
                new ActionButtonContainer(new ButtonLink(EditSharedPolicyPage.BuildUrl(this.PolicyId), "Edit Shared Policy Settings").ToModalLink())
            );
        }

        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title)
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
    /// The modal pages require ManagePolicies, while the main edit page requires
    /// ManageFeedPolicies.
    /// </summary>
    [PageTitle("Edit Shared Policy Settings")]
    [CanonicalUrl("/policies/edit-policy/shared")]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePolicies)]
    [ModalPage]
    public sealed class EditSharedPolicyPage : EditPolicyPageBase
    {
        public static new string BuildUrl(int policyId) => HttpArgumentProvider.BuildUrl<EditSharedPolicyPage>(Arg("PolicyId", policyId));

        protected override void CreateChildControls()
        {
            // The empty value stands for default ordering. The current code is preselected, so
            // saving without a change keeps it.
            var ddlOverridePriority = new Select(
                new Option("Default (Between Global and Feed)", ""),
                new Option("Before Global", "2"),
                new Option("After Feed", "8")
            )
            {
                SelectedValue = this.Policy.PriorityOverrideCode
            };

            // Only feeds whose runtime feed object is an IPackageFeed are offered. The policy's
            // current feeds start out selected.
            var ddlFeeds = new TagTextBox2(
                FeedCache.GetFeeds(false).Where(f => Feed.GetFeed(f) is IPackageFeed).Select(f => f.Feed_Name),
                this.Policy.Feeds.Select(f => f.Feed_Name)
            );

            this.MainContent.Add(
                new SlimFormField("Policy:", this.Policy.Name),
                new SlimFormField("Priority:", ddlOverridePriority),
                new SlimFormField("Associated feeds:", ddlFeeds),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(DeleteSharedPolicyPage.BuildUrl(this.PolicyId), "Delete Shared Policy...")
                        {
                            Color = ButtonColor.Red,
                            Solid = false,
                        }
                    ),
                    new PostBackButtonLink("Save", () =>
                    {
                        // Only the priority comes from the form. The name and the existing rule
                        // sets are saved back unchanged, and a rule set whose values are all null
                        // is stored as null instead of serialized XML.
                        DB.Policies_CreateOrUpdatePolicy(
                            this.Policy.Name,
                            ddlOverridePriority.SelectedValue,
                            this.Policy.OtherRules.AllNull ? null : Persistence.SerializeToPersistedObjectXml(this.Policy.OtherRules),
                            this.Policy.RiskProfile.AllNull ? null : Persistence.SerializeToPersistedObjectXml(this.Policy.RiskProfile),
                            this.Policy.Id
                        );

                        // The selected feed names become ids and are joined with commas. For
                        // example, tags with ids 3 and 7 give "3,7", and no selection gives an
                        // empty string.
                        DB.Policies_SetFeeds(this.PolicyId, string.Join(",", ddlFeeds.SelectedTags.Select(n => new FeedId(n).Id)));
                        PolicyMan.InvalidateCache();
                        this.CloseModalWindow(true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }

    [PageTitle("Edit Shared Policy Settings")]
    [CanonicalUrl("/policies/edit-policy/delete")]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePolicies)]
    [ModalPage]
    public sealed class DeleteSharedPolicyPage : EditPolicyPageBase
    {
        public static new string BuildUrl(int policyId) => HttpArgumentProvider.BuildUrl<DeleteSharedPolicyPage>(Arg("PolicyId", policyId));

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new P($"Are you sure you want to delete the {this.Policy.Name} Policy?"),
                    new P("This action cannot be undone")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // After deletion, the modal sends the user to the policy list, because
                        // reloading this policy's edit page would fail with "Policy not found".
                        DB.Policies_DeletePolicy(this.PolicyId);
                        PolicyMan.InvalidateCache();
                        this.CloseModalWindow(ListPoliciesPage.BuildUrl());
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

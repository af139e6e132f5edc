/*
 * Shows a modal form that creates a shared policy with a name, an optional priority and a set of
 * associated feeds. Server validation keeps the name unique against the reserved word "Global",
 * feed names and existing policy names. On submit the page creates the policy, stores its feed ids
 * and invalidates PolicyMan's cache. It then either redirects to a local ReturnUrl or closes the
 * modal with the new policy's edit page URL.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Policies;

[PageTitle("Create Shared Policy")]
[CanonicalUrl("/administration/policies/new")]
[ModalPage]
internal sealed class CreateSharedPolicyPage : ProGetSimplePage, IScopedByFeed, IPrivilegesValidator
{
    [IdQueryStringArgument(IsOptional = true)]
    public FeedId? FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    [QueryStringArgument(IsOptional = true)]
    public string? ReturnUrl { get; set; }

    public static string BuildUrl(FeedId? feedId = null, string? returnUrl = null) => HttpArgumentProvider.BuildUrl<CreateSharedPolicyPage>(
        Arg("FeedId", feedId),
        Arg("ReturnUrl", returnUrl)
    );

    protected override void CreateChildControls()
    {
        // Checks run in order on the trimmed value, and only the first failure is reported.
        // Comparisons with "Global" and with policy names ignore case.
        var txtPolicyName = new AhTextInput
        {
            Required = true,
            ServerValidate = val =>
            {
                val = val.Trim();

                if (string.IsNullOrEmpty(val))
                    return new ValidationResults(false, "Required");
                else if (string.Equals(val, "Global", StringComparison.OrdinalIgnoreCase))
                    return new ValidationResults(false, "Cannot be named \"Global\"");
                else if (FeedCache.GetFeed(new FeedId(val)) != null)
                    return new ValidationResults(false, "Cannot have same name as a feed");
                else if (PolicyMan.AllPolicies.Any(p => string.Equals(p.Name, val, StringComparison.OrdinalIgnoreCase)))
                    return new ValidationResults(false, "Cannot have same name as another policy");
                else
                    return true;
            }
        };
        // The empty default value becomes null when saving. "2" and "8" are passed through
        // unchanged as the priority.
        var ddlOverridePriority = new Select(
            new Option("Default (Between Global and Feed)", ""),
            new Option("Before Global", "2"),
            new Option("After Feed", "8")
        );
        // Only feeds the user may write policies for are offered, limited to standard package
        // feeds and Maven feeds. Tags hold feed names, not ids.
        var ddlFeeds = new TagTextBox2(
            from f in FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.PoliciesWrite)
            let feedObj = Feed.GetFeed(f)
            where feedObj is IStandardPackageFeed || feedObj is Feeds.Maven.MavenFeed
            select f.Feed_Name
        );

        // When opened from a feed, that feed is preselected.
        if (this.FeedId != null)
            ddlFeeds.SelectedTags.Add(this.FeedId.Value.Name);

        this.MainContent.Add(
            InfoBox.Info(
                new P("Shared policies can be applied to multiple feeds, either before, after, or in-between global and feed scoped policies."),
                new P(new InfoBlock(InfoBlockType.Warning, "ProGet Basic only supports one shared policy; additional shared policies will be ignored.") { Solid = false }) { Visible = !LicensingInformation.IsEnterpriseEdition },
                new P("Feed scoped policies are automatically created when editing policies from Manage Feed -> Policies & Blocking.  Please see our ", PrivobexDocsLink.Policies("Package Policies"), " documentation for more information.")
            ),
            new SlimFormField("Policy name:", txtPolicyName),
            new SlimFormField("Priority:", ddlOverridePriority),
            new SlimFormField("Associated feeds:", ddlFeeds),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Create Policy",
                    () =>
                    {
                        // The name is trimmed the same way validation trimmed it. .Value throws if
                        // the call returns no id.
                        int id = DB.Policies_CreateOrUpdatePolicy(
                            txtPolicyName.Value.Trim(),
                            AH.NullIf(ddlOverridePriority.SelectedValue, ""),
                            null
                        ).Value;

                        // Selected names are turned back into feed ids and comma-joined: ids 3 and
                        // 7 give "3,7", and no selection gives an empty string.
                        DB.Policies_SetFeeds(
                            id,
                            string.Join(",", ddlFeeds.SelectedTags.Select(n => new FeedId(n).Id))
                        );

                        // After the cache refresh, a redirect happens only for a ReturnUrl that
                        // starts with a single "/" and not with "//" or "/\". Anything else closes
                        // the modal and passes along the new policy's edit URL.
                        PolicyMan.InvalidateCache();

                        // If ReturnUrl is set, assume we're not in a modal
                        if (this.ReturnUrl?.StartsWith("/") == true && !this.ReturnUrl.StartsWith("//") && !this.ReturnUrl.StartsWith("/\\"))
                            this.Context.Response.Redirect(this.ReturnUrl);
                        else
                            this.CloseModalWindow(EditPolicyPage.BuildUrl(id));
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
    /// <summary>
    /// Requires the PoliciesWrite task, scoped to FeedId when one is given.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.PoliciesWrite, this.FeedId);
    }
}

/*
 * Lets a user create a shared policy, give it an optional priority and attach it to feeds, all in
 * a modal page. CreateChildControls builds a name box with server-side checks, a priority dropdown
 * and a tag box of feed names. The Create button saves the policy, then saves its feed list,
 * clears the policy cache and leaves the page. The optional FeedId query argument preselects that
 * feed and also scopes the privilege check. The optional ReturnUrl decides where the user lands
 * after saving.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Web;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Policies;

[PageTitle("Create Shared Policy")]
[CanonicalUrl("/administration/policies/new")]
[ModalPage]
internal sealed class CreateSharedPolicyPage : ProGetSimplePage, IScopedByFeed, IPrivilegesValidator
{
    [IdQueryStringArgument(IsOptional = true)]
    public FeedId? FeedId { get; set; }
    /// <summary>
    /// Exposes the optional feed to the feed-scoping interface as a nullable int.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;
    [QueryStringArgument(IsOptional = true)]
    public string ReturnUrl { get; set; }

    public static string BuildUrl(FeedId? feedId = null, string returnUrl = null) 
        => HttpArgumentProvider.BuildUrl<CreateSharedPolicyPage>(Arg("FeedId", feedId), Arg("ReturnUrl", returnUrl));

    protected override void CreateChildControls()
    {
        var txtPolicyName = new AhTextInput
        {
            Required = true,
            ServerValidate = val =>
            {
                // The value is trimmed before any check, so " Global " is refused too. The save
                // step also trims, so the stored name is the one that was checked.
                val = val.Trim();
                if ((!string.IsNullOrEmpty(val)))
                {
                    if (string.Equals(val, "Global", StringComparison.OrdinalIgnoreCase))
                        return new ValidationResults(false, "Cannot be named \"Global\"");
                    // A name is refused if it equals an existing feed's name, then if it equals
                    // any policy's name ignoring case.
                    if (FeedCache.GetFeed(new FeedId(val)) != null)
                        return new ValidationResults(false, "Cannot have same name as a feed");
                    if (PolicyMan.AllPolicies.Any(p => string.Equals(p.Name, val, StringComparison.OrdinalIgnoreCase)))
                        return new ValidationResults(false, "Cannot have same name as another policy");
                    return true;
                }
                // Reached for empty or whitespace-only input, because trimming leaves an empty
                // string.
                return new ValidationResults(false, "Required");
            }
        };
        // The chosen value is passed to the database as the priority. The empty default becomes
        // null through NullIf when saving.
        var ddlOverridePriority = new Privobex.Web.Controls.SimpleHtml.Select(
            new Option("Default (Between Global and Feed)", ""),
            new Option("Before Global", "2"),
            new Option("After Feed", "8")
        );
        // Only offers feeds the user can manage and whose Feed object is an IPackageFeed. The list
        // is kept so the submitted tags can be filtered against it when saving.
        var authorizedFeedNames = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.ManageFeeds, false)
            .Where(f => Feed.GetFeed(f) is IPackageFeed)
            .Select(f => f.Feed_Name)
            .ToList();
        var ddlFeeds = new TagTextBox2(
            authorizedFeedNames
        );
        if ((this.FeedId != null))
            ddlFeeds.SelectedTags.Add(this.FeedId.Value.Name);

        AhControls.Add(MainContent,
            InfoBox.Info(
                new P()
                {
                    "Shared policies can be applied to multiple feeds, either before, after, or in-between " +
                    "global and feed scoped policies."
                },
                new P(new InfoBlock(InfoBlockType.Warning, "ProGet Basic only supports one shared policy; additional shared policies will be ignored.")
                {
                    Solid = false
                })
                {
                    // The single-shared-policy warning is shown only when the edition is not
                    // enterprise.
                    Visible = !LicensingInformation.IsEnterpriseEdition
                },
                new P()
                {
                    "Feed scoped policies are automatically created when editing policies from ", 
                    "Manage Feed -> Policies & Blocking",
                    ".  Please see our ", PrivobexDocsLink.Policies("Package Policies"), " documentation for more information."
                }
            ),
            new SlimFormField("Policy name:", txtPolicyName),
            new SlimFormField("Priority:", ddlOverridePriority),
            new SlimFormField("Associated feeds:", ddlFeeds),
            new ActionButtonContainer(
                new PostBackButtonLink("Create Policy", () =>
                {
                    // The call returns a nullable id, which is dereferenced with ! when closing
                    // the modal.
                    var id = DB.Policies_CreateOrUpdatePolicy(
                        txtPolicyName.Value.Trim(),
                        ddlOverridePriority.SelectedValue.NullIf(""),
                        null,
                        null,
                        null
                    );
                    // Submitted tags are kept only if they match an offered name ignoring case, so
                    // other names are dropped. Each kept name becomes a FeedId, and the Id values
                    // are joined with commas; for example, ids 3 and 7 give "3,7".
                    DB.Policies_SetFeeds(
                        id,
                        string.Join(",", ddlFeeds.SelectedTags
                            .Where(n => authorizedFeedNames.Contains(n, StringComparer.OrdinalIgnoreCase))
                            .Select(n => new FeedId(n).Id))
                    );
                    // Clearing the cache lets the new policy appear in PolicyMan.AllPolicies,
                    // which the duplicate-name check reads.
                    PolicyMan.InvalidateCache();
                    // Redirects only to a path starting with one slash. Values starting with "//"
                    // or "/\" fall through to the modal close instead.
                    if ((ReturnUrl?.StartsWith('/') ?? false) && !ReturnUrl.StartsWith("//") && !ReturnUrl.StartsWith("/\\"))
                    {
                        this.Context.Response.Redirect(ReturnUrl);
                    }
                    else
                    {
                        // Closes the modal and points to the edit page of the new policy.
                        this.CloseModalWindow(EditPolicyPage.BuildUrl(id!.Value));
                    }
                }),
                new CloseModalButtonLink()
            )
        );
    }
    void IPrivilegesValidator.ValidatePrivileges()
    {
        // Requires ManagePolicies, scoped to FeedId when one is given.
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManagePolicies, this.FeedId);
    }
}

/*
 * Shows a modal menu of three ways to add a Bower package to the feed named by the FeedId query
 * argument: create one in the browser, register it through the bower command line, or pull it from
 * another registry. Each choice links to the matching page's BuildUrl with the same feed id, so
 * the target page stays scoped to this feed. Users need the ManagePackages task for that feed.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Bower.Packages;

[PageTitle("Add Bower Package")]
[CanonicalUrl("/packages/add-bower-package")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
internal sealed class AddBowerPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    /// <summary>
    /// Builds this page's URL with FeedId as a query argument, which matches the property bound by
    /// QueryStringArgument.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddBowerPackagePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(
                    CreateOrEditBowerPackagePage.BuildUrl(this.FeedId),
                    "Create Package",
                    "Specify a package name and repository URL directory in your browser."
                ),
                new PickListItem(
                    RegisterPackageViaBowerPage.BuildUrl(this.FeedId),
                    "Register via Bower (command line)",
                    ""
                ),
                new PickListItem(
                    PullBowerPackagePage.BuildUrl(this.FeedId),
                    "Pull from External Registry",
                    "Pulls a package from another Bower registry (such as bower.io)."
                )
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

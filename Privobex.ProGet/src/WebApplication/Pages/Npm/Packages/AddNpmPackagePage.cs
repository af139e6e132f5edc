/*
 * Shows a modal that offers two ways to add a package to an npm feed: a browser upload page, or
 * instructions for pushing with the npm command line. The feed id comes from the query string and
 * is passed unchanged into both target page URLs, so each choice stays tied to the same feed.
 */
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Npm.Packages;

[PageTitle("Add npm Package")]
[CanonicalUrl("/packages/add-npm-package")]
[SecuredTaskRequired(ProGetSecuredTask.PushPackages)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
internal sealed class AddNpmPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    /// <summary>
    /// Builds this page's URL with the feed id as its only query argument. Callers use it to reach
    /// this modal for a given feed.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddNpmPackagePage>(SimplePageBase.Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(UploadNpmPackagePage.BuildUrl(this.FeedId), "Upload npm Package", "Uploads an npm package using your browser."),
                new PickListItem(PushPackageViaNpmPage.BuildUrl(this.FeedId), "Push via npm (command line)", "")
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

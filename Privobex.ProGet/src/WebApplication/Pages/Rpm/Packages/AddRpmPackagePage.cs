/*
 * Presents a modal menu of the ways to add a package to one RPM feed. Each entry links to another
 * page built with the same feed id, which arrives on the query string and is exposed through
 * IScopedByFeed.
 */
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Rpm.Packages;

[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[PageTitle("Add Package")]
[CanonicalUrl("/rpm-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class AddRpmPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Builds this menu's URL with the feed id as its only query argument; the page reads it back
    /// into FeedId.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddRpmPackagePage>(
        Arg(nameof(FeedId), feedId)
    );

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
                new P("Select how you'd like to add a package to the local repository."),
                new PickList(
                    new PickListItem(UploadRpmPackagePage.BuildUrl(this.FeedId), "Upload RPM Package", "Uploads a package file using your browser."),
                    new PickListItem(PushViaCurlPage.BuildUrl(this.FeedId), "Push via cURL", "Upload a package file using curl or an equivalent tool."),
                    new PickListItem(ImportFromPathPage.BuildUrl(this.FeedId), "Bulk Package Import/File Copy", "Import multiple existing packages at once from a folder on the server or network share.")
                    { Visible = !Licensing.LicensingInformation.IsSandboxEdition },
                    new PickListItem(ImportRepositoryPage.BuildUrl(this.FeedId), "Import Repository (experimental)", "Import all packages from an external RPM repository.")
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
    }
}

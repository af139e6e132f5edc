/*
 * Modal page that offers two ways to add a package to a Debian feed: uploading a file in the
 * browser, or instructions for the REST API. Both choices are links built with this page's feed
 * id.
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

namespace Privobex.ProGet.WebApplication.Pages.Debian.Packages;

[PageTitle("Add Debian Package")]
[CanonicalUrl("/debian-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
internal sealed class AddDebianPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Exposes the required query-string feed id through the interface as int?, so for this page it
    /// is never null.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddDebianPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // Both pick-list targets get the same FeedId, so whichever page the user opens stays
        // scoped to this feed.
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(UploadDebianPackagePage.BuildUrl(this.FeedId), "Upload Debian Package", "Uploads a Debian package using your browser."),
                new PickListItem(DebianSimpleRestApiPage.BuildUrl(this.FeedId), "Simple REST API", "Upload a package using a third-party HTTP tool.")
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

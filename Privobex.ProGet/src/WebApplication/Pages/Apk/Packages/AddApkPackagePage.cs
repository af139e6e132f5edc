/*
 * Modal page, opened for one feed, that lets the user choose how to add an APK package: upload it
 * through the browser or push it with cURL.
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

namespace Privobex.ProGet.WebApplication.Pages.Apk.Packages;

[PageTitle("Add APK Package")]
[CanonicalUrl("/apk-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
internal sealed class AddApkPackagePage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Taken from the query string, and passed to both options so each one works on the same feed.
    /// </summary>
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Lets feed-scoped security checks read the feed from the page.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Builds a link to this page that carries the feed id as the query argument, which is how the
    /// property above gets filled in.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddApkPackagePage>(
        Arg("FeedId", feedId)
    );

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(UploadApkPackagePage.BuildUrl(this.FeedId), "Upload APK Package", "Uploads a .apk package using your browser."),
                new PickListItem(PushViaCurlPage.BuildUrl(this.FeedId), "Push via cURL (script or command line)", "")
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}

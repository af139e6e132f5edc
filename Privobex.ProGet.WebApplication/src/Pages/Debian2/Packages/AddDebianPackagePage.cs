/*
 * Defines two modal pages for adding a package to a Debian feed. AddDebianPackagePage offers
 * browser upload or a cURL push, and each link is built with the same FeedId. PushViaCurlPage
 * loads that feed and prints a curl upload command for it with placeholders for the user to fill
 * in.
 */
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Debian2.Packages;

[PageTitle("Add Debian Package")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/debian2-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.DeployPackages)]
internal sealed class AddDebianPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<AddDebianPackagePage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(UploadDebianPackagePage.BuildUrl(this.FeedId), "Upload Debian Package", "Uploads a Debian package using your browser."),
                new PickListItem(PushViaCurlPage.BuildUrl(this.FeedId), "Push via cURL (script or command line)", "")
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}

[ModalPage]
[PageTitle("Push Package Using cURL")]
[CanonicalUrl("/debian2-packages/push-curl")]
[SecuredTaskRequired(ProGetSecuredTask.DeployPackages)]
internal sealed class PushViaCurlPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    /// <summary>
    /// Accepts a null feed id, unlike the other URL builders here, which take a required int.
    /// </summary>
    public static string BuildUrl(int? feedId = null)
    {
        return HttpArgumentProvider.BuildUrl<PushViaCurlPage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        // A missing feed ends the request with 404 instead of rendering a command without a base
        // URL.
        using (var feed = Debian2Feed.GetDebianFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found."))
        {
            // The base URL is joined directly to upload/, so the command is well formed only when
            // that URL ends in a slash. Distribution, component, credentials and file path stay as
            // placeholders for the user to replace.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Info,
                    new P("To push or upload a package with curl, use the following command:")
                ),
                new Element("code")
                {
                    Class = "console",
                    InnerText = $"curl {feed.ProGetBaseUrl}upload/<distribution>/<component> --user <user>:<password> --upload-file <file-path>"
                },
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

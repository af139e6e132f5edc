/*
 * Shows a modal with a ready-to-copy cURL command for uploading a package file to one universal
 * feed. The command is built from that feed's ProGet base URL, and the page offers only a close
 * button.
 */
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages;

[ModalPage]
[CanonicalUrl("/universal-packages/push-curl")]
[SecuredTaskRequired(ProGetSecuredTask.FeedReleasesPublish)]
internal sealed class PushViaCurlPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// When feedId is null, a null FeedId argument is passed to the URL builder.
    /// </summary>
    public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushViaCurlPage>(
        Arg("FeedId", feedId)
    );

    protected override void CreateChildControls()
    {
        // The feed is looked up by the query-string ID and disposed when the method returns.
        using var feed = UPackFeed.GetUniversalFeed(this.FeedId);
        this.Title = "Push Package Using cURL";
        AhControls.Add(this.MainContent,
            new InfoBox(
                new P("To push or upload a package from the cURL executable, use the following command:")
            ),
            new Element("code"){
                Class = "console",
                InnerText = "curl " + feed.ProGetBaseUrl.TrimEnd('/') + "/upload --user <user>:<password> --upload-file <file-path>",
            },
            new ActionButtonContainer(
                new CloseModalButtonLink() { InnerText = "Close" }
            )
        );
    }
}

/*
 * Shows a modal page with a ready-made cURL command for uploading a Conda package to one feed. The
 * command is built from the feed's ProGet base URL, with the user, password and file left as
 * placeholders.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conda;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Conda.Packages;

[ModalPage]
[CanonicalUrl("/conda-packages/push-curl")]
[PageTitle("Push Package Using cURL")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
internal sealed class PushViaCurlPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// feedId is nullable here and passed on as is, though the page's FeedId property is an int.
    /// </summary>
    public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl(typeof(PushViaCurlPage), Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The feed is opened only to read its base URL, and it is disposed when this method
        // returns.
        using var feed = CondaFeed.GetCondaFeed(this.FeedId);

        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Information,
                new P("To push or upload a package with curl, use the following command:")
            ),
            new Element("code")
            {
                Class = "console",
                InnerText = "curl " + feed.ProGetBaseUrl.TrimEnd('/') + " --user <user>:<password> --upload-file <file-path>"
            },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

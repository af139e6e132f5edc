/*
 * Shows, in a modal, the curl command for pushing a package file to one RPM feed. The command is
 * built from the feed's base URL, and the feed is loaded by id and disposed once the controls are
 * added.
 */
using Privobex.ProGet.Feeds.Rpm;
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

[ModalPage]
[PageTitle("Push Package Using cURL")]
[CanonicalUrl("/rpm-packages/push-curl")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class PushViaCurlPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Unlike the sibling pages, the feed id is optional here, and a null id is passed to Arg as
    /// is.
    /// </summary>
    public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushViaCurlPage>(
        Arg(nameof(FeedId), feedId)
    );

    protected override void CreateChildControls()
    {
        // The feed is only needed for its base URL, so the using block disposes it right after the
        // command text is built.
        using (var feed = RpmFeed.GetRpmFeed(this.FeedId))
        {
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Info,
                    new P("To push or upload a package with curl, use the following command:")
                ),
                new Element("code")
                {
                    Class = "console",
                    InnerText = "curl " + feed.ProGetBaseUrl.TrimEnd('/') + " --user <user>:<password> --upload-file <file-path>"
                },
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

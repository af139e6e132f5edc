/*
 * Renders a modal that shows a ready-made cURL command for pushing a chart archive to one Helm
 * feed. The feed is opened by the query-string id only to read its base URL for the command.
 */
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Helm.Charts;

using Web = Privobex.Web;

[Privobex.Web.PageFree.CanonicalUrl("/helm-charts/push-curl")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeedSecurity)]
[ModalPage]
internal sealed class PushHelmChartViaCurlPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// feedId defaults to null, so a link can be built without naming a feed.
    /// </summary>
    public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushHelmChartViaCurlPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // The using declaration disposes the feed when CreateChildControls returns, after the
        // command text is built.
        using var feed = HelmFeed.GetHelmFeed(FeedId);

        this.Title = "Push Packages Using cURL";
        // Trailing slashes are trimmed from the base URL, so a base ending in 'helm/' appears as
        // 'helm'. The angle-bracket parts are left in place for the reader to replace.
        this.MainContent.Add(
            new InfoBox(new P("To push or upload a chart from cURL, use the following command:")),
            new Web.Controls.Element("code")
            {
                Class = "console",
                InnerText = "curl " + feed.ProGetBaseUrl.TrimEnd('/') + " --user <user>:<password> --upload-file <chart-name>-<chart-version>.tgz"
            },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

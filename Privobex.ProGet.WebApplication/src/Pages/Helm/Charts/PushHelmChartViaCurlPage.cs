/*
 * Modal page showing a cURL command that uploads a Helm chart to one feed with an HTTP PUT. The
 * feed is loaded only to read its base URL, and the page sets its title in code rather than
 * through an attribute.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Helm.Charts;

[ModalPage]
[CanonicalUrl("/helm-charts/push-curl")]
[SecuredTaskRequired(ProGetSecuredTask.FeedManageContents)]
internal sealed class PushHelmChartViaCurlPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushHelmChartViaCurlPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // Disposed when CreateChildControls returns; nothing built below keeps a reference to the
        // feed.
        using var feed = HelmFeed.GetHelmFeed(this.FeedId);
        this.Title = "Push Packages Using cURL";
        // TrimEnd strips any trailing slashes from the base URL, so "x/feed/" appears as "x/feed";
        // the angle-bracket parts are left for the user to replace.
        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Info,
                new Web.Controls.SimpleHtml.P("To push or upload a chart from cURL, use the following command:")
            ),
            new Element("code") { Class = "console", InnerText = "curl " + feed.ProGetBaseUrl.TrimEnd('/') + " --user <user>:<password> --upload-file <chart-name>-<chart-version>.tgz" },
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}

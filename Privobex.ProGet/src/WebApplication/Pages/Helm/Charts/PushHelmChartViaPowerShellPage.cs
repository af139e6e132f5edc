/*
 * Renders a modal that shows a PowerShell command for pushing a chart archive to one Helm feed.
 * The command uses the base URL of the feed opened by the query-string id.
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

[Privobex.Web.PageFree.CanonicalUrl("/helm-charts/push-powershell")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeedSecurity)]
[ModalPage]
internal sealed class PushHelmChartViaPowerShellPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// feedId is optional and defaults to null.
    /// </summary>
    public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushHelmChartViaPowerShellPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // The feed is disposed when CreateChildControls returns.
        using var feed = HelmFeed.GetHelmFeed(FeedId);

        this.Title = "Push Packages Using PowerShell";
        // The command builds a Basic Authorization header inside PowerShell by base64-encoding the
        // UTF-8 bytes of '<username>:<password>'. It then sends the .tgz file with PUT to the base
        // URL, minus any trailing slash.
        this.MainContent.Add(
            new InfoBox(new P("To push or upload a chart from PowerShell, use the following command:")),
            new Web.Controls.Element("code")
            {
                Class = "console",
                InnerText = "Invoke-WebRequest " + feed.ProGetBaseUrl.TrimEnd('/') + " -Headers @{\"AUTHORIZATION\" = \"Basic \" + [System.Convert]::ToBase64String([System.Text.Encoding]::UTF8.GetBytes(\"<username>:<password>\"))} -Method PUT -InFile <chart-name>-<chart-version>.tgz"
            },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

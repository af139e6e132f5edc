/*
 * Modal page showing a PowerShell command that uploads a Helm chart to one feed. It loads the feed
 * only to read its base URL, and it sets its title in code.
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
[CanonicalUrl("/helm-charts/push-powershell")]
[SecuredTaskRequired(ProGetSecuredTask.FeedManageContents)]
internal sealed class PushHelmChartViaPowerShellPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushHelmChartViaPowerShellPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The feed is disposed once the controls are built.
        using var feed = HelmFeed.GetHelmFeed(this.FeedId);
        this.Title = "Push Packages Using PowerShell";
        // The displayed command builds an HTTP Basic Authorization header in PowerShell by
        // base64-encoding the UTF-8 bytes of "<username>:<password>". It then sends the .tgz file
        // as the body of a PUT to the base URL with trailing slashes removed.
        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Info,
                new Web.Controls.SimpleHtml.P("To push or upload a chart from PowerShell, use the following command:")
            ),
            new Element("code") { Class = "console", InnerText = "Invoke-WebRequest " + feed.ProGetBaseUrl.TrimEnd('/') + " -Headers @{\"AUTHORIZATION\" = \"Basic \" + [System.Convert]::ToBase64String([System.Text.Encoding]::UTF8.GetBytes(\"<username>:<password>\"))} -Method PUT -InFile <chart-name>-<chart-version>.tgz" },
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}

/*
 * Modal page that lets a user with feed content rights choose how to add a Helm chart to one feed.
 * It shows three choices and a close button, and each choice links to a separate page built with
 * the same feed ID. The page holds no state besides that ID.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Helm.Charts;

[PageTitle("Add Chart")]
[CanonicalUrl("/helm-charts/add")]
[SecuredTaskRequired(ProGetSecuredTask.FeedManageContents)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
internal sealed class AddHelmChartPage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Bound from the query string; the explicit IScopedByFeed member below exposes it as a
    /// nullable feed ID.
    /// </summary>
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddHelmChartPage>(SimplePageBase.Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // Each pick-list entry passes this.FeedId on, so whichever page is chosen targets the same
        // feed.
        this.MainContent.Add(
            new P("Select how you'd like to add a chart to the local repository."),
            new PickList(
                new PickListItem(UploadHelmChartPage.BuildUrl(this.FeedId), "Upload Chart", "Uploads a chart using your browser."),
                new PickListItem(PushHelmChartViaCurlPage.BuildUrl(this.FeedId), "Publish with cURL (command line)", "Upload a chart using a simple HTTP PUT request, using cURL or any other simple HTTP utility."),
                new PickListItem(PushHelmChartViaPowerShellPage.BuildUrl(this.FeedId), "Publish with PowerShell", "Upload a chart using PowerShell.")
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}

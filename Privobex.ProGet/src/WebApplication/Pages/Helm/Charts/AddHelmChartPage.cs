/*
 * Shows a modal menu offering three ways to add a chart to a Helm feed: upload it through the
 * browser, or view a cURL or PowerShell push command. Each choice is a link built from this page's
 * feed id, so the feed given in the query string carries over to the chosen page.
 */
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Helm.Charts;

[PageTitle("Add Chart")]
[Privobex.Web.PageFree.CanonicalUrl("/helm-charts/add")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeedSecurity)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
internal sealed class AddHelmChartPage: ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// The explicit interface member exposes the query-string feed id as a nullable value for
    /// feed-scoped handling.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Takes a plain int, so every link to this page carries a feed id.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddHelmChartPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new P("Select how you'd like to add a chart to the local repository."),
            new PickList(
                new PickListItem(UploadHelmChartPage.BuildUrl(FeedId), "Upload Chart", "Uploads a chart using your browser."),
                new PickListItem(PushHelmChartViaCurlPage.BuildUrl(FeedId), "Publish with cURL (command line)", "Upload a chart using a simple HTTP PUT request, using cURL or any other simple HTTP utility."),
                new PickListItem(PushHelmChartViaPowerShellPage.BuildUrl(FeedId), "Publish with PowerShell", "Upload a chart using PowerShell.")
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

/*
 * Shows a warning-only modal for one feed. On confirmation it records a new execution whose
 * serialized ScanDockerBlobsExecution carries the feed ID, then sends the user to that execution's
 * progress page. The page scans nothing itself; the stored execution XML describes all of the
 * work.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[ModalPage(Height = 470, Width = 650)]
[CanonicalUrl("/administration/feeds/rescan-layers")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class RescanLayersPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// The explicit interface member exposes the query-string feed ID as the page's feed scope, so
    /// it is never null here.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<RescanLayersPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            InfoBox.Warning("This will rescan the layers of all images in the feed for packages. This operation may take a long time to complete."),
            new ActionButtonContainer(
                new PostBackButtonLink("Rescan", () =>
                {
                    // The display name uses the cached feed's name. If the cache has no such feed,
                    // the null-conditional yields null, and concatenation turns that into an empty
                    // string, so the name ends after "in ".
                    int execId = DB.Executions_CreateExecution(
                        started: DateTime.UtcNow,
                        ExecutionMode: "O",
                        ExecutionName: "Scan Docker Blobs in " + FeedCache.GetFeed(this.FeedId)?.Feed_Name,
                        Execution_Xml: new ScanDockerBlobsExecution
                        {
                            FeedId = this.FeedId
                        }.SerializeToPersistedObjectXml()
                    ).Value;

                    // Closing the modal with a URL hands the caller the progress page for the
                    // execution ID just created.
                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(execId));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}

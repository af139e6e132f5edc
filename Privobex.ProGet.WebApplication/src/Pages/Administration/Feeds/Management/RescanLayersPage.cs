/*
 * Shows a modal that asks the user to confirm rescanning the image layers of one feed. Pressing
 * Rescan records a new execution whose text is a serialized ScanDockerBlobsExecution for this
 * feed. It then closes the modal and sends the user to that execution's progress page. The page is
 * reached through BuildUrl, which the verify page uses for its Rescan Layers button. FeedId, bound
 * from the query string, is the only page state the click handler reads.
 */
using System;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Executions;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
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

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<RescanLayersPage>(
            new("FeedId", feedId)
        );
    }

    protected override void CreateChildControls()
    {
        AhControls.Add(this.MainContent,
            InfoBox.Warning("This will rescan the layers of all images in the feed for packages. This operation may take a long time to complete."),
            new ActionButtonContainer(
                new PostBackButtonLink("Rescan", () =>
                {
                    // The execution name uses the cached feed's name. If FeedCache returns no feed
                    // for the id, the null-conditional leaves the name ending after "in", and the
                    // execution is still created.
                    var id = DB.Executions_CreateExecution(
                        startTime_Date: DateTime.UtcNow,
                        status_Code: "O",
                        job_Name: null,
                        execution_Name: $"Scan Docker Blobs in {FeedCache.GetFeed(this.FeedId)?.Feed_Name}",
                        execution_Text: Persistence.SerializeToPersistedObjectXml(new ScanDockerBlobsExecution { FeedId = this.FeedId })
                    ).Value;

                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(id));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}

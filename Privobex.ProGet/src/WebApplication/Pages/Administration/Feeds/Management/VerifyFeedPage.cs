/*
 * Queues a reindex of one feed as a background execution. Render reads the feed once to get its
 * name and whether it is a Docker feed, which changes the wording and options shown. Docker feeds
 * get layer wording, a corrupted-layer option and, when layer scanning is enabled, a Rescan Layers
 * link; other feeds get the deduplication option. Reindex Feed stores the chosen options as a
 * serialized ReindexFeedExecution in a new execution row. It then signals the executer and sends
 * the modal to that execution's progress page.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[ModalPage(Height = 470, Width = 650), CanonicalUrl("/administration/feeds/reindex-feed")]
[SecuredTaskRequired(ProGetSecuredTask.Feed_ManageProperties)]
internal sealed class VerifyFeedPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<VerifyFeedPage>(
        new KeyValuePair<string, object?>(nameof(FeedId), feedId)
    );

    protected override void CreateChildControls()
    {
        // These values are copied out of the using block because the feed is disposed before the
        // click handler runs, and the handler still needs feedName.
        string feedName;
        bool showLayers, enableScanning;
        using (var feed = Feed.GetFeed(this.FeedId))
        {
            var dockerFeed = feed as DockerFeed;
            showLayers = dockerFeed != null;
            // Non-Docker feeds give false here; a Docker feed gives its EnableLayerScanning
            // setting, which controls whether the Rescan Layers button is visible.
            enableScanning = dockerFeed?.FeedConfig.EnableLayerScanning ?? false;
            this.Title = "Reindex " + feed.FeedName + " Feed";
            feedName = feed.FeedName;
        }

        // One checkbox serves both feed types with different labels, and it always maps to
        // DeleteMissing.
        var chkRemoveMissing = new AhCheckboxInput
        {
            LabelText = showLayers ? "Delete images with missing layers" : "Remove database entries for missing package files",
            Checked = false
        };

        // This option is shown only for Docker feeds, through the Visible flag on the Div that
        // wraps it below.
        var chkRemoveCorrupt = new AhCheckboxInput
        {
            LabelText = "Delete images with corrupted layers",
        };

        // The deduplication option is hidden for Docker feeds.
        var chkDeDuplicateNames = new AhCheckboxInput
        {
            LabelText = "Deduplicate name/version index entries (may impact multiple feeds)",
            Checked = false,
            Visible = !showLayers
        };

        this.MainContent.Add(
            new InfoBox(
                new P(
                    showLayers
                     ? "This operation will reindex layer metadata for all local images in the feed, and verify that every\nlayer referenced by an image exists. Optionally, images with missing layers can be deleted."
                     : "This operation will reindex all local packages in the feed exist in the file system, optionally \nremove any packages that are missing, and verify/recreate all hashes of each package."
                )
            ),
            new SlimFormField(
                "Options:",
                new Div(chkRemoveMissing),
                new Div(chkRemoveCorrupt) { Visible = showLayers },
                new Div(chkDeDuplicateNames)
            ),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(RescanLayersPage.BuildUrl(this.FeedId), "Rescan Layers"))
                    { Visible = enableScanning },
                new PostBackButtonLink()
                {
                    InnerText = "Reindex Feed",
                    ClickAsync = async () =>
                    {
                        // Each flag is taken from its checkbox, including options that are hidden
                        // for this feed type.
                        var data = new ReindexFeedExecution
                        {
                            FeedId = this.FeedId,
                            DeleteMissing = chkRemoveMissing.Checked,
                            DeletedCorrupt = chkRemoveCorrupt.Checked,
                            Deduplicate = chkDeDuplicateNames.Checked
                        };

                        // The start time is recorded in UTC. The returned id is read with .Value
                        // and used for the progress page link.
                        int executionId = (await DB.Executions_CreateExecutionAsync(
                            started: DateTime.UtcNow,
                            ExecutionMode: "O",
                            ExecutionName: "Verify " + feedName + " feed",
                            Execution_Xml: Persistence.SerializeToPersistedObjectXml(data),
                            feedId: this.FeedId
                        )).Value;

                        // The executer is asked to run "Execution Dispatch" so the new execution
                        // row gets picked up.
                        ProGetServiceMessenger.RunExecuter("Execution Dispatch");

                        // Instead of just closing, the modal goes to the progress page for the new
                        // execution.
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
}

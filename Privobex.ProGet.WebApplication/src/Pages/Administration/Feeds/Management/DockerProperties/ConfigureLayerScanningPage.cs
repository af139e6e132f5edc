/*
 * Modal page that enables or disables scanning of a Docker feed's blobs on upload. The form shows
 * a checkbox seeded from the stored setting and a notice about the initial full scan. Save reloads
 * the feed, compares the stored and new values, persists the configuration and invalidates the
 * feed cache. When scanning is being turned on, it also queues a scan execution and sends the user
 * to that execution's progress page, which returns to the feed properties page. Otherwise the
 * modal just closes with a refresh.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.DockerProperties;

[PageTitle("Configure Layer Scanning")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/docker/configure-layer-scanning")]
internal sealed class ConfigureLayerScanningPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureLayerScanningPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        using var feed = DockerFeed.GetDockerFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        var chkEnableLayerScanning = new AhCheckboxInput
        {
            LabelText = "Enable layer scanning",
            Checked = feed.FeedConfig.EnableLayerScanning
        };

        // The notice about scanning every existing blob is rendered only when scanning is
        // currently off, and Hideable shows it only while the checkbox is ticked, so it appears
        // just when the user is about to turn scanning on.
        this.MainContent.Add(
            InfoBox.Info(new P("When enabled, Docker blobs for this feed will be scanned on upload for package usage and other attributes.")),
            new Hideable(new InfoBox(InfoBoxType.Informational, new P("After you enable layer scanning on this feed, ProGet will scan ", new I("all blobs used by any layers in the feed"), ". This may take a long time if you have a lot of images in your repository.")) { Visible = !feed.FeedConfig.EnableLayerScanning })
            {
                Hideable.ShowIfChecked(chkEnableLayerScanning)
            },
            new SlimFormField(
                "Layer scanning:",
                new Div(chkEnableLayerScanning),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        using var feed = DockerFeed.GetDockerFeed(this.FeedId)!;
                        // This must be computed before the assignment below overwrites the stored
                        // value: off to on gives true, while on to on or any change to off gives
                        // false.
                        bool scanNow = !feed.FeedConfig.EnableLayerScanning && chkEnableLayerScanning.Checked;
                        feed.FeedConfig.EnableLayerScanning = chkEnableLayerScanning.Checked;
                        DB.Feeds_SetFeedProperty(feed.FeedId, FeedConfigPersisted: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                        FeedCache.Invalidate();

                        if (scanNow)
                        {
                            // The execution data carries only the feed id; .Value assumes the
                            // create call returned an id.
                            int executionId = DB.Executions_CreateExecution(
                                QueueDateTime_Utc: DateTime.UtcNow,
                                ExecutionType_Code: "O",
                                Title: $"Scan Docker Blobs in {feed.FeedName}",
                                ExecutionData: Persistence.SerializeToPersistedObjectXml(new ScanDockerBlobsExecution
                                {
                                    FeedId = this.FeedId
                                })
                            ).Value;

                            this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, ManageFeedPropertiesPage.BuildUrl(this.FeedId)));
                        }
                        else
                        {
                            this.CloseModalWindow(refresh: true);
                        }
                    }),
                    new CloseModalButtonLink()
                )
            )
        );
    }
}

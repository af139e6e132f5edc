/*
 * Shows a modal form that turns upload-time scanning of a Docker feed's blobs on or off. A notice
 * warns that enabling scanning triggers a scan of every blob. It starts visible only while the
 * feed has scanning off, and after that it follows the checkbox. Save persists the new flag. Only
 * when the flag goes from off to on does it queue a blob-scan execution and send the user to that
 * execution's progress page, with the feed properties page as the return target.
 */
using System;
using System.Collections.Generic;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.DockerProperties;

[PageTitle("Configure Layer Scanning")]
[CanonicalUrl("/administration/feeds/docker/configure-layer-scanning")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
internal sealed class ConfigureLayerScanningPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;
    
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureLayerScanningPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        using var dockerFeed = DockerFeed.GetDockerFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        var chkEnableLayerScanning = new AhCheckboxInput
        {
            LabelText = "Enable layer scanning",
            Checked = dockerFeed.FeedConfig.EnableLayerScanning
        };

        // Starts hidden when scanning is already on, because the full scan is queued only on the
        // off-to-on change.
        var hideableNotice = new Hideable(
            new InfoBox(
                InfoBoxType.Notice,
                new P("After you enable layer scanning on this feed, ProGet will scan ", new I("all blobs used by any layers in the feed"), ". This may take a long time if you have a lot of images in your repository.")
            ){ Visible = !dockerFeed.FeedConfig.EnableLayerScanning }
        );
        // Ties the notice's visibility to the checkbox's checked state.
        hideableNotice.Add(Hideable.ShowIfChecked(chkEnableLayerScanning));

        this.MainContent.AddRange(
            InfoBox.Info(
                new P("When enabled, Docker blobs for this feed will be scanned on upload for package usage and other attributes.")
            ),
            hideableNotice,
            new SlimFormField(
                "Layer scanning:",
                new Div(chkEnableLayerScanning),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // This fresh copy is needed because the feed loaded above is disposed when
                        // CreateChildControls returns.
                        using var dockerFeed = (DockerFeed)Feed.GetFeed(this.FeedId);

                        // Must be computed before the flag is overwritten below. Example: stored
                        // false and box checked gives true, so a scan is queued; stored true and
                        // box checked, or any unchecked box, gives false.
                        bool shouldRescan = !dockerFeed.FeedConfig.EnableLayerScanning && chkEnableLayerScanning.Checked;

                        dockerFeed.FeedConfig.EnableLayerScanning = chkEnableLayerScanning.Checked;
                        DB.Feeds_SetFeedProperty(feedId: this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(dockerFeed.FeedConfig));
                        FeedCache.Invalidate();

                        if (shouldRescan)
                        {
                            // Creates an execution whose payload is a serialized
                            // ScanDockerBlobsExecution for this feed. Value is read straight from
                            // the call's result to get the new execution id.
                            int executionId = DB.Executions_CreateExecution(DateTime.UtcNow, "O", null, "Scan Docker Blobs in " + dockerFeed.FeedName, Persistence.SerializeToPersistedObjectXml(new Privobex.ProGet.Executions.ScanDockerBlobsExecution { FeedId = this.FeedId })).Value;
                            // Closes the modal by moving to the progress page for the new
                            // execution, passing the feed properties page as the place to return
                            // to.
                            this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, ManageFeedPropertiesPage.BuildUrl(this.FeedId)));
                        }
                        else
                        {
                            this.CloseModalWindow();
                        }
                    }),
                    new CloseModalButtonLink()
                )
            )
        );
    }
}

/*
 * Shows a modal form with one checkbox that controls whether a Docker feed blocks manifests with
 * external layers. The checkbox starts from the feed's stored config. Save reloads the feed, sets
 * the flag, persists the serialized config and invalidates the feed cache, then closes the modal.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Docker;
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

[PageTitle("Configure External Layers")]
[CanonicalUrl("/administration/feeds/docker/configure-external-layers")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
internal sealed class ConfigureExternalLayersPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureExternalLayersPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // A missing feed ends the request with a 404 before any controls are built.
        using var dockerFeed = DockerFeed.GetDockerFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        this.MainContent.Add(InfoBox.Info(new P("When enabled, Docker manifests with external layers will be prevent from being uploaded.")));

        var chkBlockExternalLayers = new AhCheckboxInput
        {
            LabelText = "Block manifests with external layers",
            Checked = dockerFeed.FeedConfig.BlockExternalLayers,
        };

        this.MainContent.AddRange(
            new SlimFormField("External layers:", chkBlockExternalLayers),
            new ActionButtonContainer(
                new PostBackButtonLink
                {
                    InnerText = "Save",
                    Click = () =>
                    {
                        // The feed is loaded again rather than reusing the one above, which its
                        // using declaration disposes when CreateChildControls returns, before this
                        // handler can run.
                        var dockerFeed = DockerFeed.GetDockerFeed(this.FeedId);
                        dockerFeed.FeedConfig.BlockExternalLayers = chkBlockExternalLayers.Checked;
                        // The full config is serialized as XML and stored, replacing the feed's
                        // previous config as a whole.
                        DB.Feeds_SetFeedProperty(feedId: this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(dockerFeed.FeedConfig));
                        // Invalidated only after the write, so feed lookups that rebuild the cache
                        // read the updated setting.
                        FeedCache.Invalidate();
                        this.CloseModalWindow();
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
}

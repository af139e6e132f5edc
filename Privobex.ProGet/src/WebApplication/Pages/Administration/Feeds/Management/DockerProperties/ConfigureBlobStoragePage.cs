/*
 * Shows a modal form that lets a feed administrator switch a Docker feed between per-feed and
 * common blob storage. CreateChildControls loads the feed and works out two flags: whether the
 * feed already holds images, and whether its raw file system is something other than a
 * DirectoryFileSystem. Those flags decide whether the checkbox is disabled, which warning is
 * shown, and whether the Save handler writes anything. Save reloads the feed, copies the checkbox
 * state into its config, stores the serialized config, invalidates the feed cache and closes the
 * modal.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Extensions.FileSystems;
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

[PageTitle("Configure Blob Storage")]
[CanonicalUrl("/administration/feeds/docker/configure-blob-storage")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
internal sealed class ConfigureBlobStoragePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureBlobStoragePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        using var dockerFeed = DockerFeed.GetDockerFeed(this.FeedId);
        if (dockerFeed == null)
            throw new HttpException(404, "Feed not found.");

        // Any image at all counts, and once a feed has images its storage mode is locked, so the
        // checkbox below is disabled.
        bool hasImages = DB.Context.Default.DockerImages_GetImages(feedId: dockerFeed.FeedId).Any();
        // Any file system other than the local directory one is treated as cloud storage, where
        // common blob storage is not offered.
        bool isCloudStored = dockerFeed.RawFileSystem is not DirectoryFileSystem;
        var chkUseCommonBlobStorage = new AhCheckboxInput
        {
            LabelText = "Use common blob storage (recommended)",
            Checked = dockerFeed.UseCommonBlobStorage,
            Disabled = hasImages
        };

        this.MainContent.AddRange(
            InfoBox.Info(
                new P("Docker registries using common blob storage store image layers (blobs) in one common location. Previous versions of ProGet required that each registry store its own copy of each layer. It is recommended to use common blob storage for all new Docker registries in ProGet.")
            ),
            new SlimFormField(
                "Common storage:",
                new Div(chkUseCommonBlobStorage),
                new InfoBox(
                    InfoBoxType.Warning,
                    new P("Common blob storage is only supported when using default file system storage.")
                ){ Visible = isCloudStored },
                new InfoBox(
                    InfoBoxType.Warning,
                    new P("Cannot change storage mode when the repository contains any images.")
                ){ Visible = !isCloudStored && hasImages },
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // The lambda reads the two flags captured when the controls were built.
                        // For example, a cloud-stored feed with no images shows an enabled
                        // checkbox, but Save skips the write and only closes the modal.
                        if (!hasImages && !isCloudStored)
                        {
                            // The feed is loaded again because the one from CreateChildControls is
                            // disposed by its using declaration when that method returns, before
                            // this handler runs.
                            var dockerFeed = DockerFeed.GetDockerFeed(this.FeedId);
                            dockerFeed.FeedConfig.UseCommonBlobStorage = chkUseCommonBlobStorage.Checked;
                            // The whole FeedConfig is serialized and stored, so its other settings
                            // are written back along with the changed flag.
                            DB.Feeds_SetFeedProperty(feedId: this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(dockerFeed.FeedConfig));
                            // The cache is invalidated after the database write so that later feed
                            // lookups see the new storage setting.
                            FeedCache.Invalidate();
                        }
                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            )
        );
    }
}

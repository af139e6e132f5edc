/*
 * Modal page that sets whether a Docker feed keeps image layers in common blob storage.
 * CreateChildControls reads two facts up front: whether the feed has any images, and whether its
 * raw file system is something other than DirectoryFileSystem. Both the form and the Save handler
 * are gated on these facts. Warnings explain why the choice is locked. Save persists the setting
 * only when both facts are false, and in every case closes the modal with a refresh.
 */
namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.DockerProperties;

[PageTitle("Configure Blob Storage")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/docker/configure-blob-storage")]
internal sealed class ConfigureBlobStoragePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureBlobStoragePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        using var feed = DockerFeed.GetDockerFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        bool hasImages = DB.Context.Default.DockerImages_GetImages(feed.FeedId).Any();
        // Any raw file system other than DirectoryFileSystem counts as cloud storage here.
        bool isCloudStored = feed.RawFileSystem is not DirectoryFileSystem;

        // The checkbox is disabled once images exist, but it stays enabled for cloud-stored feeds
        // with no images; in that case Save still ignores it.
        var chkUseCommonBlobStorage = new AhCheckboxInput
        {
            LabelText = "Use common blob storage (recommended)",
            Checked = feed.UseCommonBlobStorage,
            Disabled = hasImages
        };

        this.MainContent.Add(
            InfoBox.Info(
                new P("Docker registries using common blob storage store image layers (blobs) in one common location. Previous versions of ProGet required that each registry store its own copy of each layer. It is recommended to use common blob storage for all new Docker registries in ProGet.")
            ),
            new SlimFormField(
                "Common storage:",
                new Div(chkUseCommonBlobStorage),
                new InfoBox(InfoBoxType.Warning, new P("Common blob storage is only supported when using default file system storage.")) { Visible = isCloudStored },
                new InfoBox(InfoBoxType.Warning, new P("Cannot change storage mode when the repository contains any images.")) { Visible = !isCloudStored && hasImages },
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // This is the same gate as the warnings. For example, a cloud-stored feed
                        // with zero images shows the first warning and saves nothing. Both flags
                        // were computed when the page was built and are not re-read here.
                        if (!hasImages && !isCloudStored)
                        {
                            var feed = DockerFeed.GetDockerFeed(this.FeedId)!;
                            feed.FeedConfig.UseCommonBlobStorage = chkUseCommonBlobStorage.Checked;
                            DB.Feeds_SetFeedProperty(feed.FeedId, FeedConfigPersisted: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                            FeedCache.Invalidate();
                        }
                        this.CloseModalWindow(refresh: true);
                    }),
                    new CloseModalButtonLink()
                )
            )
        );
    }
}

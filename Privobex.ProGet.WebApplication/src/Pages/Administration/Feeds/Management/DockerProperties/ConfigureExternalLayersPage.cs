/*
 * Modal page that toggles blocking of Docker manifests with external layers for one feed. It loads
 * the feed from the FeedId query argument, or answers 404, and seeds a checkbox from its
 * configuration. Save reloads the feed and writes the checkbox value into its configuration
 * unconditionally. It then persists the configuration, invalidates the feed cache and closes the
 * modal with a refresh.
 */
namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.DockerProperties;

[PageTitle("Configure External Layers")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/docker/configure-external-layers")]
internal sealed class ConfigureExternalLayersPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Explicit interface member that hands the query-string feed id to the feed scoping interface
    /// as a nullable int.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureExternalLayersPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        using var feed = DockerFeed.GetDockerFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        this.MainContent.Add(InfoBox.Info(new P("When enabled, Docker manifests with external layers will be prevent from being uploaded.")));
        var chkBlockExternalLayers = new AhCheckboxInput
        {
            LabelText = "Block manifests with external layers",
            Checked = feed.FeedConfig.BlockExternalLayers
        };

        var txtTags = new TagTextBox(feed.PermittedInformationalTags, feed.PermittedInformationalTags)
        {
            AllowTagCreation = true,
            Placeholder = "none"
        };

        this.MainContent.Add(
            new SlimFormField("External layers:", chkBlockExternalLayers),
            new ActionButtonContainer(
                new PostBackButtonLink
                {
                    InnerText = "Save",
                    Click = () =>
                    {
                        // The click handler loads its own feed instance; the null-forgiving
                        // operator assumes the feed still exists at postback time.
                        var feed = DockerFeed.GetDockerFeed(this.FeedId)!;
                        feed.FeedConfig.BlockExternalLayers = chkBlockExternalLayers.Checked;
                        DB.Feeds_SetFeedProperty(feed.FeedId, FeedConfigPersisted: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                        FeedCache.Invalidate();
                        this.CloseModalWindow(refresh: true);
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
}

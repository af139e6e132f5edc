/*
 * Modal page that turns file versioning on or off for an asset feed and requires the ManageFeeds
 * task. CreateChildControls loads the feed named by the FeedId query argument, or answers 404, and
 * shows a checkbox seeded from the feed's configuration. The Save handler writes a changed value
 * back as serialized configuration, invalidates the feed cache and closes the modal with a
 * refresh.
 */
using Privobex.ProGet.Feeds.Assets;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.AssetProperties;

[ModalPage]
[PageTitle("Configure Versioning")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/asset/configure-versioning")]
internal sealed class ConfigureVersioningPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Hands the query-string feed id to the feed scoping interface as a nullable int.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;
    
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureVersioningPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        using var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");
        var config = feed.FeedConfig;

        var chkVersioning = new AhCheckboxInput
        {
            LabelText = "Versioning enabled",
            Checked = config.VersioningEnabled
        };

        this.MainContent.Add(
            InfoBox.Info("When versioning is enabled, old versions of files will be retained after they are overwritten."),
            new SlimFormField("Versioning:", chkVersioning),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // Only a changed value is persisted; if the box still matches the stored
                    // setting, there is no database write or cache invalidation, but the modal
                    // still closes and refreshes.
                    if (config.VersioningEnabled != chkVersioning.Checked)
                    {
                        config.VersioningEnabled = chkVersioning.Checked;
                        DB.Feeds_SetFeedProperty(FeedId: this.FeedId, FeedConfigPersisted: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                        FeedCache.Invalidate();
                    }

                    this.CloseModalWindow(refresh: true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}

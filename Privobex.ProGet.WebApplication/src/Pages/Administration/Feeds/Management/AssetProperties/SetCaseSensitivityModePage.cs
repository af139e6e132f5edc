/*
 * Modal page that switches an asset feed between case-sensitive and case-insensitive name
 * matching. It loads the feed from the FeedId query argument, or answers 404, and seeds a checkbox
 * from the stored mode. On Save a changed mode is persisted as serialized feed configuration, the
 * feed cache is invalidated and the modal closes with a refresh.
 */
using Privobex.ProGet.Feeds.Assets;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.AssetProperties;

[ModalPage]
[PageTitle("Configure Case Sensitivity")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/asset/set-case-sensitivity")]
internal sealed class SetCaseSensitivityModePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Builds this page's URL with the feed id as the FeedId query argument that the property above
    /// is bound from.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetCaseSensitivityModePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        using var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");
        var config = feed.FeedConfig;

        var chkCaseSensitive = new AhCheckboxInput
        {
            LabelText = "Case-sensitive name matching",
            Checked = config.CaseSensitiveMode
        };

        // The second info box is visible only while the feed is currently case-sensitive, that is,
        // when saving could switch it to case-insensitive, where items differing only by case
        // could collide.
        this.MainContent.Add(
            InfoBox.Info("Asset Directories always preserve the case of items, but may be configured to perform case sensitive or insensitive matching."),
            new InfoBox(InfoBoxType.Informational, "Before enabling case-insensitive mode, make sure your asset directory does not contain any files or folders that differ only by case, or you may experience unpredicable issues with these items.") { Visible = config.CaseSensitiveMode },
            new SlimFormField("Mode:", chkCaseSensitive),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // An unchanged mode skips the write; for example, a stored true with the box
                    // left checked goes straight to closing the modal.
                    if (config.CaseSensitiveMode != chkCaseSensitive.Checked)
                    {
                        config.CaseSensitiveMode = chkCaseSensitive.Checked;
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

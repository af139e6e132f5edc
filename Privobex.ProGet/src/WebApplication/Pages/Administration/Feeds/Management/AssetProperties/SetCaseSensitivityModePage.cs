/*
 * Renders a modal form that switches an asset feed between case-sensitive and case-insensitive
 * name matching. The feed is loaded from the FeedId query-string argument, and a checkbox reflects
 * the current CaseSensitiveMode. The Save handler persists a changed value as serialized feed
 * configuration, invalidates the feed cache and closes the modal.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.AssetProperties;

[ModalPage]
[PageTitle("Configure Case Sensitivity")]
[Privobex.Security.SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/asset/set-case-sensitivity")]
internal sealed class SetCaseSensitivityModePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetCaseSensitivityModePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        using var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");
        var config = feed.FeedConfig;
        // Checked means case-sensitive matching, so unchecking the box selects case-insensitive
        // mode.
        var chkCaseSensitive = new AhCheckboxInput { LabelText = "Case-sensitive name matching", Checked = config.CaseSensitiveMode };

        // The warning box is visible only while the feed is currently case-sensitive. That is the
        // only state from which saving can switch it to case-insensitive matching and expose items
        // that differ only by case.
        AhControls.Add(
            this.MainContent,
            InfoBox.Info("Asset Directories always preserve the case of items, but may be configured to perform case sensitive or insensitive matching."),
            new InfoBox(InfoBoxType.Warning, "Before enabling case-insensitive mode, make sure your asset directory does not contain any files or folders that differ only by case, or you may experience unpredicable issues with these items.")
            {
                Visible = config.CaseSensitiveMode
            },
            new SlimFormField("Mode:", chkCaseSensitive),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // Writes the configuration and invalidates FeedCache only when the
                        // checkbox differs from the loaded value, so an unchanged Save just closes
                        // the modal.
                        if (config.CaseSensitiveMode != chkCaseSensitive.Checked)
                        {
                            config.CaseSensitiveMode = chkCaseSensitive.Checked;
                            DB.Feeds_SetFeedProperty(this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(config));
                            FeedCache.Invalidate();
                        }

                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}

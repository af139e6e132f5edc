/*
 * Renders a modal form that toggles whether an asset feed keeps old file versions after they are
 * overwritten. CreateChildControls loads the feed named by the FeedId query-string argument and
 * seeds a checkbox from its configuration. It also wires a Save button whose handler writes a
 * changed setting back as serialized XML, invalidates the feed cache and closes the modal.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.AssetProperties;

[ModalPage]
[PageTitle("Configure Versioning")]
[Privobex.Security.SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/asset/configure-versioning")]
internal sealed class ConfigureVersioningPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Builds the link that opens this modal for one feed; the argument is named FeedId to match
    /// the query-string property, so the page binds it on load.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureVersioningPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // A FeedId that matches no asset feed ends the request with a 404 instead of rendering an
        // empty form.
        using var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");
        var config = feed.FeedConfig;
        var chkVersioning = new AhCheckboxInput { LabelText = "Versioning enabled", Checked = config.VersioningEnabled };

        AhControls.Add(
            this.MainContent,
            InfoBox.Info("When versioning is enabled, old versions of files will be retained after they are overwritten."),
            new SlimFormField("Versioning:", chkVersioning),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // Skips the database write and the cache invalidation when the box was
                        // left unchanged; the modal still closes in both cases.
                        if (config.VersioningEnabled != chkVersioning.Checked)
                        {
                            config.VersioningEnabled = chkVersioning.Checked;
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

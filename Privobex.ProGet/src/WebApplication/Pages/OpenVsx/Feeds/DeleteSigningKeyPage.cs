/*
 * Confirms and carries out removal of an OpenVsx feed's signing key. When the key is null or
 * empty, the page only says so and returns. When the key cannot be read, deletion is still offered
 * so the broken key can be cleared. Confirming reloads the feed, clears the key in its config,
 * writes the whole serialized config back through the database and closes the modal with a parent
 * refresh.
 */
using Privobex.ExecutionEngine;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.OpenVsx.Feeds;

[PageTitle("Delete Feed Signing Key")]
[CanonicalUrl("/openvsx-feeds/delete-key")]
[ModalPage(MinimumWidth = 800, MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.FeedAdmin)]
internal sealed class DeleteSigningKeyPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<DeleteSigningKeyPage>(SimplePageBase.Arg(nameof(FeedId), feedId));
    protected override void CreateChildControls()
    {
        using (var feed = (OpenVsxFeed)Feed.GetFeed(this.FeedId))
        {
            InfoBox infoBox;
            try
            {
                // The pattern is true only for a non-null key with a length above zero. Null and
                // empty keys both take the early-return branch.
                if (feed.FeedConfig.FeedSigningKey?.Length is not null and > 0)
                    infoBox = InfoBox.Warning(new P("Are you sure you want to delete this feed's signing key? Once deleted, a key cannot be recovered."));
                else
                {
                    this.MainContent.Add(InfoBox.Info(new P("This feed does not have a signing key.")),
                        new ActionButtonContainer(new CloseModalButtonLink()));
                    return;
                }
            }
            catch
            {
                // A read failure leads to a different prompt but the same confirm button as a
                // readable key.
                infoBox = InfoBox.Info(new P("The signing key for this feed is unreadable. Would you like to delete it?"));
            }

            this.MainContent.Add(
                infoBox,
                new ActionButtonContainer(
                    new PostBackButtonLink("Yes, Delete Key", () =>
                    {
                        using (var feed = (OpenVsxFeed)Feed.GetFeed(this.FeedId))
                        {
                            // Setting the key to null on the freshly loaded config and persisting
                            // the whole config is what removes it. DB.Feeds_SetFeedProperty
                            // receives the config as persisted-object XML.
                            feed.FeedConfig.FeedSigningKey = null;
                            DB.Feeds_SetFeedProperty(
                                feedId: this.FeedId,
                                feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig)
                            );

                            this.CloseModalWindow(refreshParent: true);
                        }
                    }) { Color = ButtonColor.Red, Hollow = true },
                    new CloseModalButtonLink())
            );
        }
    }
}

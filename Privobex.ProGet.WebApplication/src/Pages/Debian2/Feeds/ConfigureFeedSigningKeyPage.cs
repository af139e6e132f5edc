/*
 * Shows whether a Debian feed has a signing key configured and lets the user create one or remove
 * it. The page loads the feed, failing with 404 when it is missing, and counts the keys in its
 * stored signing key ring. That count chooses between a warning with a Generate Key button and a
 * success box with the public key link and a Delete Key button. Both buttons post back, change the
 * feed, then redirect to the same URL so the page is rebuilt from the updated state.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Signing;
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
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Privobex.ProGet.WebApplication.Pages.Debian2.Feeds;

[PageTitle("Feed Signing Key")]
[ModalPage(MinimumWidth = 800, MinimumHeight = 250)]
[CanonicalUrl("/debian2-feeds/configure-key")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class ConfigureFeedSigningKeyPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureFeedSigningKeyPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // This feed is disposed when the method returns, before any button handler runs, so each
        // handler below loads its own copy.
        using var feed = Debian2Feed.GetDebianFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        var existingSigningKeys = new PgpKeyCollection(feed.FeedConfig.FeedSigningKeyRing);

        // An empty key collection selects the warning branch; any count above zero selects the
        // success branch.
        if (existingSigningKeys.Count == 0)
        {

            this.MainContent.Add(
                InfoBox.Warning(
                    new H2("Feed does not have a signing key"),
                    new P("Without a signing key, you may have trouble integrating this feed with apt.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink(),
                    new PostBackButtonLink(
                        "Generate Key",
                        () =>
                        {
                            using (var feed = Debian2Feed.GetDebianFeed(this.FeedId))
                            {
                                feed.GenerateNewSigningKey();

                                // Redirecting to the request's own URL reloads the modal, which
                                // then takes the other branch once a key exists.
                                this.Context.Response.Redirect(this.Context.Request.RawUrl);
                            }
                        }
                    )
                )
            );
        }
        else
        {
            this.MainContent.Add(
                InfoBox.Success(
                    new H2("Signing key available"),
                    new P("This feed has a signing key configured. "),
                    new P("You can download it from ", new A(feed.PublicKeyUrl, feed.PublicKeyUrl), ".")
                ),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new PostBackButtonLink(
                            "Delete Key",
                            () =>
                            {
                                using (var feed = Debian2Feed.GetDebianFeed(this.FeedId))
                                {
                                    // Clearing the ring and saving the serialized config removes
                                    // the key. Only the last argument carries data; all the others
                                    // are passed as null.
                                    feed.FeedConfig.FeedSigningKeyRing = null;
                                    DB.Feeds_SetFeedProperty(
                                        this.FeedId,
                                        null, 
                                        null,
                                        null,
                                        null,
                                        null,
                                        null,
                                        null,
                                        null,
                                        null,
                                        null,
                                        Persistence.SerializeToPersistedObjectXml(feed.FeedConfig)
                                    );
                                    this.Context.Response.Redirect(this.Context.Request.RawUrl);
                                }
                            }
                        )
                        {
                            // The alert color and hollow style set the delete button apart from
                            // Close.
                            Color = ButtonColor.Alert,
                            Hollow = true
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

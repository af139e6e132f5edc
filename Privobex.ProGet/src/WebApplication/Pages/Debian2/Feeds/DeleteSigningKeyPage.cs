/*
 * Confirms and performs removal of a Debian feed's signing key in a modal. On render it parses the
 * stored key ring to choose a message. If an RSA private key packet opens with the stored
 * password, it shows a warning with the key's hex fingerprint. If no such packet is found, it
 * shows a notice with only a Close button. If parsing throws, it offers to delete the unreadable
 * key. The delete handler reloads the feed, clears the key ring, password and signed public key
 * together, then saves the whole serialized config.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Privobex.LilPgp;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Debian2;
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

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Debian2.Feeds;

[CanonicalUrl("/debian2-feeds/delete-key")]
[ModalPage(MinimumWidth = 800, MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[PageTitle("Delete Feed Signing Key")]
internal sealed class DeleteSigningKeyPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public required int FeedId { get; init; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<DeleteSigningKeyPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        using var feed = Debian2Feed.GetDebianFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        InfoBox ctlBody;
        try
        {
            // Any exception from parsing the key ring or extracting the key goes to the catch
            // below, which still offers the delete button.
            var pgp = new PgpMessage(feed.FeedConfig.FeedSigningKeyRing!);
            if (pgp.TryGetPacket<PgpRsaPrivateKeyPacket>(out var key, feed.FeedConfig.SecretKeyPassword))
            {
                ctlBody = InfoBox.Warning(new P($"Are you sure you want to delete this feed's signing key (fingerprint {Convert.ToHexString(key.Fingerprint)})? Once deleted, a key cannot be recovered."));
            }
            else
            {
                this.MainContent.AhAdd(
                    InfoBox.Info(new P("This feed does not have a signing key.")),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                // Returns before the delete button is added, so a feed whose key ring parses but
                // holds no matching packet gets no delete action.
                return;
            }
        }
        catch
        {
            ctlBody = InfoBox.Info(new P("The signing key for this feed is unreadable. Would you like to delete it?"));
        }

        this.MainContent.AhAdd(
            ctlBody,
            new ActionButtonContainer(
                new PostBackButtonLink("Yes, Delete Key", () =>
                {
                    // The feed is loaded again because the render-time instance was disposed when
                    // CreateChildControls returned, before this postback handler runs.
                    using var innerFeed = Debian2Feed.GetDebianFeed(this.FeedId)!;
                    innerFeed.FeedConfig.FeedSigningKeyRing = null;
                    innerFeed.FeedConfig.SecretKeyPassword = null;
                    innerFeed.FeedConfig.SignedPublicKey = null;
                    DB.Feeds_SetFeedProperty(this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(innerFeed.FeedConfig));
                    this.CloseModalWindow();
                })
                {
                    Color = ButtonColor.Red,
                    Hollow = true
                },
                new CloseModalButtonLink()
            )
        );
    }
}

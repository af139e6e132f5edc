/*
 * Edits the expiration date of a Debian feed's signing key and re-signs the public key to match.
 * The date input starts from the stored expiration, and an empty value means the key never
 * expires. On save, the handler rejects dates that are not after today's UTC date. It then reloads
 * the feed, reads the private key and user id from the config, stores the new expiration and
 * rebuilds the signed public key with it. Finally it persists the serialized config and redirects
 * to the signing-key configuration page.
 */
using System;
using System.Linq;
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

[CanonicalUrl("/debian2-feeds/set-key-expiration")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[PageTitle("Feed Signing Key Expiration")]
internal sealed class SetKeyExpirationPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public required int FeedId { get; init; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetKeyExpirationPage>(Arg(nameof(FeedId), feedId));
    protected override void CreateChildControls()
    {
        using var feed = Debian2Feed.GetDebianFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        // Only the date part of the stored timestamp is shown; a null expiration leaves the input
        // empty so the placeholder appears.
        var ctlExpiration = new AhDateInput { Value = feed.FeedConfig.SigningKeyExpiration == null ? null : DateOnly.FromDateTime(feed.FeedConfig.SigningKeyExpiration.GetValueOrDefault()), Placeholder = "never expires" };

        InfoBox ctlError;

        this.MainContent.AhAdd(
            ctlError = new InfoBox(InfoBoxType.Error) { Visible = false },
            InfoBox.Info(new P("Setting the expiration date for a key will cause apt to reject it after the specified date. Changing this value will re-sign the feed's public key with the new expiration value.")),
            new SlimFormField("Expiration date:", ctlExpiration),
            new ActionButtonContainer(
                new PostBackButtonLink("Save and Update Public Key", () =>
                {
                    // An empty input skips this check. Otherwise, choosing today's UTC date is
                    // rejected and choosing tomorrow's is accepted.
                    if (ctlExpiration.Value is { } val && val <= DateOnly.FromDateTime(DateTime.UtcNow))
                    {
                        ctlError.Controls.Add(new P("Invalid expiration date: value must be later than today."));
                        ctlError.Visible = true;
                        return;
                    }

                    using var feed = Debian2Feed.GetDebianFeed(this.FeedId);
                    // Returns before anything is changed when the key cannot be read, so the
                    // stored expiration and the signed public key stay in step.
                    if (!feed.FeedConfig.TryGetPrivateKey(out var key, out var userId, out var error))
                    {
                        ctlError.Controls.Add(new P("Unable to read private key data: ", error ?? "key not found"));
                        ctlError.Visible = true;
                        return;
                    }

                    // Converts the chosen date to midnight UTC. A null value clears the
                    // expiration, and the public key below is rebuilt with that null.
                    feed.FeedConfig.SigningKeyExpiration = ctlExpiration.Value?.ToDateTime(default, DateTimeKind.Utc);
                    feed.FeedConfig.SignedPublicKey = feed.BuildPublicKey(key, userId, feed.FeedConfig.SigningKeyExpiration).ToArray();

                    DB.Feeds_SetFeedProperty(this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));

                    this.Context.Response.Redirect(ConfigureFeedSigningKeyPage.BuildUrl(this.FeedId));
                }
            ),
            new CloseModalButtonLink())
        );
    }
}

/*
 * Replaces a Debian feed's signing key when the user clicks the button. The click handler loads
 * the feed, creates a 4096-bit RSA private key wrapped in a PGP message, and stores its bytes in
 * the feed's Debian configuration. It then saves that whole configuration as XML and redirects to
 * the configure page, which re-reads the key status. The key must be assigned before
 * serialization, or the previous key would be written back.
 */
using Privobex.LilPgp;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Debian;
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

namespace Privobex.ProGet.WebApplication.Pages.Debian.Feeds;

[ModalPage(MinimumHeight = 500)]
[CanonicalUrl("/debian-feeds/generate-signing-key")]
[PageTitle("Generate Signing Key")]
[SecuredTaskRequired(ProGetSecuredTask.Feed_Manage)]
internal sealed class GenerateDebianSigningKeyPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<GenerateDebianSigningKeyPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        var generateButton = new PostBackButtonLink
        {
            InnerText = "Generate Key",
            Click = () =>
            {
                // The feed is loaded inside the handler, so it is fetched only on the postback
                // that generates the key.
                using var feed = DebianFeed.GetDebianFeed(this.FeedId);

                var signingKey = PgpMessage.Create(PgpRsaPrivateKeyPacket.CreatePrivateKey(bits: 4096));

                // This replaces the existing key bytes outright. Nothing here keeps the old key.
                feed.DebianFeedConfig.SecretKeys = signingKey.RawBytes.ToArray();

                // The whole Debian configuration is serialized and stored as the feed's
                // configuration property, not just the key field.
                DB.Feeds_SetFeedProperty(this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.DebianFeedConfig));

                // The redirect lands on the configure page so it shows the new key status.
                this.Context.Response.Redirect(ConfigureDebianRepositoryPage.BuildUrl(this.FeedId));
            }
        };

        // The warning is shown before any click, because the overwrite cannot be undone from this
        // page.
        AhControls.Add(this.MainContent,
            InfoBox.Info(
                new P("Generating a new signing key will overwrite any current key.")
            ),
            new ActionButtonContainer(generateButton),
            new CloseModalButtonLink()
        );
    }
}

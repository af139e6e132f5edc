/*
 * Builds a modal form that creates an RSA OpenPGP signing key and stores it in a Debian feed's
 * configuration. The key length, user ID and optional expiration day are read only when the
 * Generate Key button posts back and runs the local generateKey handler. Errors during key
 * generation are shown in the hidden info box. On success the new secret key ring is merged into
 * the feed's existing bundle inside a database transaction, and the browser is sent to the
 * repository configuration page.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Debian;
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
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Privobex.ProGet.WebApplication.Pages.Debian.Feeds;

[PageTitle("Generate Signing Key")]
[ModalPage(MinimumHeight = 500)]
[CanonicalUrl("/debian-feeds/generate-signing-key")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class GenerateDebianSigningKeyPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<GenerateDebianSigningKeyPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        var txtBits = new AhTextInput { Value = "4096", Type = ValidationType.Integer, Required = true };
        var txtComment = new AhTextInput { Placeholder = "name <email@address> [comment]", Required = true };
        var txtExpirationDate = new AhDateInput { Placeholder = "never expire" };
        var message = new InfoBox() { Visible = false };

        // This runs on postback, so the input values read here are the ones the user submitted.
        // Any failure while parsing or generating, such as a key length that int.Parse rejects,
        // ends in the catch below: the message is shown and nothing is saved.
        async Task generateKey()
        {
            PgpSecretKeyRing secretKeyRing;
            try
            {
                var bits = int.Parse(txtBits.Value);
                var comment = txtComment.Value;
                var expirationDate = txtExpirationDate.Value;

                var kpg = new RsaKeyPairGenerator();
                var random = new SecureRandom();
                kpg.Init(new KeyGenerationParameters(random, bits));

                var created = DateTime.UtcNow;
                var kp = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, kpg.GenerateKeyPair(), created);

                var subpacketGen = new PgpSignatureSubpacketGenerator();
                subpacketGen.SetKeyFlags(true, KeyFlags.SignData | KeyFlags.CertifyOther);
                subpacketGen.SetSignatureCreationTime(true, created);
                // The expiration is stored as seconds after creation, up to the last second of the
                // chosen day. With no day chosen the value is 0, which OpenPGP reads as no expiry.
                // If the chosen day starts 12 hours after creation, the value is 43200 + 86399 =
                // 129599. DateTime subtraction ignores Kind, so the day is in effect read as UTC.
                subpacketGen.SetKeyExpirationTime(true, expirationDate is null ? 0 : (long)((expirationDate.Value.ToDateTime(TimeOnly.MinValue).AddDays(1) - TimeSpan.FromSeconds(1)) - created).TotalSeconds);

                var keyRingGenerator = new PgpKeyRingGenerator(
                    PgpSignature.PositiveCertification,
                    kp,
                    comment,
                    SymmetricKeyAlgorithmTag.Null,
                    null,
                    true,
                    subpacketGen.Generate(),
                    null,
                    random
                );

                secretKeyRing = keyRingGenerator.GenerateSecretKeyRing();
            }
            catch (Exception ex)
            {
                message.BoxType = InfoBoxType.Error;
                message.InnerText = "An error occurred while generating the key: " + ex.Message;
                message.Visible = true;
                return;
            }

            using (var db = new DB.Context())
            {
                db.BeginTransaction();

                // If the feed no longer exists, the transaction is rolled back and the handler
                // returns with no message and no redirect.
                using (var feed = DebianFeed.GetDebianFeed(this.FeedId))
                {
                    if (feed is null)
                    {
                        db.RollbackTransaction();
                        return;
                    }

                    var feedConfig = feed.Data;
                    // Existing keys are kept: the stored bundle is decoded, the new ring is added,
                    // and the whole bundle is encoded again. When no keys are stored yet, a bundle
                    // holding only the new ring is made.
                    if (feedConfig.SecretKeys is not null)
                    {
                        var bundle = new PgpSecretKeyRingBundle(feedConfig.SecretKeys);
                        bundle = PgpSecretKeyRingBundle.AddSecretKeyRing(bundle, secretKeyRing);
                        feedConfig.SecretKeys = bundle.GetEncoded();
                    }
                    else
                    {
                        feedConfig.SecretKeys = new PgpSecretKeyRingBundle([secretKeyRing]).GetEncoded();
                    }

                    await db.Feeds_SetFeedPropertyAsync(
                        FeedId: this.FeedId,
                        Value_Xml: Persistence.SerializeToPersistedObjectXml(feedConfig)
                    ).ConfigureAwait(false);
                    
                    db.CommitTransaction();
                }
            }

            // The redirect is reached only after the feed was found and the updated bundle was
            // written and committed.
            this.Context.Response.Redirect(ConfigureDebianRepositoryPage.BuildUrl(this.FeedId));
        }

        var generateKeyButton = new PostBackButtonLink
        {
            InnerText = "Generate Key",
            ClickAsync = generateKey
        };

        AhControls.Add(MainContent,
            message,
            new SlimFormField("Key length (bits):", txtBits),
            new SlimFormField("Description:", txtComment),
            new SlimFormField("Expiration date:", txtExpirationDate),
            new Element("br"),
            new ActionButtonContainer(generateKeyButton)
        );
    }
}

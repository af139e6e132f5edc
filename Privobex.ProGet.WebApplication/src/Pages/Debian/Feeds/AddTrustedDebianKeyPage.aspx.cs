/*
 * Adds OpenPGP public keys to a Debian feed's trusted-key set, taken either from an uploaded key
 * file or from pasted ASCII-armored text. The button handler checks the input and parses it into a
 * public key ring bundle. It then opens a transaction, loads the feed, merges the new rings into
 * the stored bundle, saves the re-serialized feed configuration, commits and redirects to the feed
 * configuration page. Each failure sets the shared message box and returns before anything is
 * written.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ExecutionEngine;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.IO;

namespace Privobex.ProGet.WebApplication.Pages.Debian.Feeds
{
    [CanonicalUrl("/debian-feeds/add-trusted-key")]
    [PageTitle("Add Trusted Key")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    [SecuredTaskRequired(ProGetSecuredTask.ConfigureFeed)]
    internal sealed class AddTrustedDebianKeyPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds this page's URL with the feed id as a query-string argument, which is bound back
        /// into FeedId.
        /// </summary>
        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddTrustedDebianKeyPage>(SimplePageBase.Arg("FeedId", feedId));

        protected override void CreateChildControls()
        {
            // Stays hidden until a failure path fills it in.
            var message = new InfoBox { Visible = false };
            var textBox = new AhTextArea { Rows = 10 };
            textBox.Attributes.Add("cols", "80");
            var fileUpload = new AhFileUpload();

            var button = new PostBackButtonLink()
            {
                InnerText = "Add Trusted Key",
                ClickAsync = async () =>
                {
                    // Whitespace-only text counts as empty, so an empty upload field plus blank
                    // text is rejected before any parsing.
                    if (string.IsNullOrWhiteSpace(textBox.Value) && fileUpload.UploadedFile == null)
                    {
                        message.Visible = true;
                        message.BoxType = InfoBoxType.Error;
                        message.InnerText = "No keys submitted.";
                        return;
                    }

                    // Any exception from decoding, including malformed armor or key packets, is
                    // caught and shown with its message; nothing is saved.
                    PgpPublicKeyRingBundle newKeyRingBundle;
                    try
                    {
                        // The `?.Length > 0` test is false both for no upload and for a
                        // zero-length one, so an upload with bytes takes priority over pasted
                        // text. GetDecoderStream accepts armored or binary input.
                        if (fileUpload.UploadedFile?.Length > 0)
                        {
                            newKeyRingBundle = new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(fileUpload.UploadedFile));
                        }
                        else
                        {
                            // Pasted text is UTF-8 encoded and read through an armored stream, so
                            // it must be ASCII-armored.
                            newKeyRingBundle = new PgpPublicKeyRingBundle(new ArmoredInputStream(new MemoryStream(PrivobexLib.UTF8Encoding.GetBytes(textBox.Value), false)));
                        }
                    }
                    catch (Exception ex)
                    {
                        message.Visible = true;
                        message.BoxType = InfoBoxType.Exception;
                        message.InnerText = "Error parsing keys: " + ex.Message;
                        return;
                    }

                    // A bundle that parses but holds no rings is treated the same as no input.
                    if (newKeyRingBundle.Count == 0)
                    {
                        message.Visible = true;
                        message.BoxType = InfoBoxType.Error;
                        message.InnerText = "No keys submitted.";
                        return;
                    }

                    using (var db = new Context())
                    {
                        db.BeginTransaction();
                        using (var feed = DebianFeed.GetDebianFeed(this.FeedId))
                        {
                            // A null feed is reported as not being a Debian feed, and the open
                            // transaction is rolled back.
                            if (feed == null)
                            {
                                db.RollbackTransaction();
                                message.Visible = true;
                                message.BoxType = InfoBoxType.Exception;
                                message.InnerText = "This is not a Debian feed.";
                                return;
                            }

                            var config = feed.Data;

                            // Null stored keys mean the feed has no trusted-key set yet, so the
                            // parsed bundle is stored as the whole set.
                            if (config.TrustedKeys == null)
                            {
                                config.TrustedKeys = newKeyRingBundle.GetEncoded();
                            }
                            else
                            {
                                // The stored bytes are decoded and each new ring is added only if
                                // its primary key id is not already present. This makes re-adding
                                // a key a no-op and avoids the library rejecting a duplicate key
                                // id. AddPublicKeyRing returns a new bundle, so the variable is
                                // reassigned.
                                var existingKeyRingBundle = new PgpPublicKeyRingBundle(config.TrustedKeys);
                                foreach (PgpPublicKeyRing ring in newKeyRingBundle.GetKeyRings())
                                {
                                    if (!existingKeyRingBundle.Contains(ring.GetPublicKey().KeyId))
                                    {
                                        existingKeyRingBundle = PgpPublicKeyRingBundle.AddPublicKeyRing(existingKeyRingBundle, ring);
                                    }
                                }

                                config.TrustedKeys = existingKeyRingBundle.GetEncoded();
                            }

                            // The full configuration is serialized to XML and written in the open
                            // transaction, then committed.
                            await db.Feeds_SetFeedPropertyAsync(this.FeedId, null, null, null, null, null, null, null, null, null, null, Serialization.Persistence.SerializeToPersistedObjectXml(config), null, null).ConfigureAwait(false);
                            db.CommitTransaction();
                        }
                    }

                    // Runs only after a successful commit; every failure path returns earlier and
                    // stays on this page.
                    this.Context.Response.Redirect(ConfigureDebianRepositoryPage.BuildUrl(this.FeedId));
                }
            };


            AhControls.Add(
                this.MainContent,
                message,
                new SlimFormField("Paste public key:", textBox),
                new SlimFormField("or upload GPG file:", fileUpload),
                new Element("br"),
                new ActionButtonContainer(button)
            );
        }
    }
}

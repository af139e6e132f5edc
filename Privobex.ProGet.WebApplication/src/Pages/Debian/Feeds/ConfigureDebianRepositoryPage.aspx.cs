/*
 * Shows a Debian feed's trusted public keys and its signing secret keys as two tables, with
 * fingerprint, user ids, colour-coded expiration and a delete action per key. The page reads
 * decoded bundles from the feed object, while the Ajax handlers work on the raw key bytes in the
 * feed's configuration. Each handler parses its arguments and re-checks the ConfigureFeed
 * privilege for that feed. It then opens a transaction, loads the feed and decodes the stored
 * bundle, and changes it. The bundle is re-encoded into the serialized configuration and
 * committed. If the feed, the bundle or the key is missing, it rolls back and returns silently.
 * Trusted keys have three states: null (no verification), an empty bundle (connectors fail) and a
 * non-empty bundle.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.RenderFilters;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Privobex.ProGet.WebApplication.Pages.Debian.Feeds
{
    [CanonicalUrl("/debian-feeds/configure")]
    [PageTitle("Debian Feed Configuration")]
    [ModalPage(MinimumWidth = 800, MinimumHeight = 250)]
    [SecuredTaskRequired(ProGetSecuredTask.ConfigureFeed)]
    internal sealed class ConfigureDebianRepositoryPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureDebianRepositoryPage>(SimplePageBase.Arg("FeedId", feedId));

        protected override void CreateChildControls()
        {
            // The feed's TrustedKeys and SecretKeys are used here as decoded bundles (Count,
            // GetKeyRings), not as the byte arrays that the handlers below read from feed.Data.
            using (var feed = DebianFeed.GetDebianFeed(this.FeedId))
            {
                StyledTable tblTrustedKeys;
                StyledTable tblSigningKeys;

                tblTrustedKeys = new StyledTable(
                    new StyledTableHeaderRow("Fingerprint", "Description", "Expiration", ""))
                {
                    ID = "tblTrustedKeys"
                };

                if (feed.TrustedKeys != null)
                {
                    foreach (PgpPublicKeyRing ring in feed.TrustedKeys.GetKeyRings())
                    {
                        var key = ring.GetPublicKey();
                        // A validity of zero seconds means the key never expires; otherwise expiry
                        // is creation time plus that many seconds. For example, 86400 gives one
                        // day after creation.
                        var expiration = key.GetValidSeconds() == 0 ? (DateTime?)null : key.CreationTime.AddSeconds(key.GetValidSeconds());

                        // The fingerprint bytes are shown as lowercase colon-separated hex, so
                        // bytes AB 01 become "AB-01" and then "ab:01". Expiration is coloured as
                        // an error once past, a warning within 7 days and progress otherwise. The
                        // key id is passed to the handler as a decimal string and parsed back with
                        // long.Parse.
                        tblTrustedKeys.Rows.Add(new StyledTableRow(
                            BitConverter.ToString(key.GetFingerprint()).Replace('-', ':').ToLower(),
                            string.Join(", ", key.GetUserIds().Cast<string>()),
                            expiration == null ? "-" : new InfoBlock(WUtil.FormatUtcDateTime(expiration, DateTimeFormat.Relative))
                            {
                                BlockType = expiration < DateTime.UtcNow ? InfoBlockType.Error : expiration < DateTime.UtcNow.AddDays(7) ? InfoBlockType.Warning : InfoBlockType.Progress,
                                Solid = false
                            },
                            new ActionButtonContainer(
                                new SmallDeleteActionButton(
                                    ActionHandlerDirective.CreateAsync<int, string>(RemoveTrustedKeyAsync, feed.FeedId, key.KeyId.ToString())
                                )
                                {
                                    // After the action the table is refreshed, so a removed key
                                    // disappears without reloading the page.
                                    ConfirmationMessage = "Are you sure you want to delete this trusted key?",
                                    UpdateOnClose = tblTrustedKeys
                                }
                            )
                        ));
                    }

                    // An empty but non-null bundle renders no key rows, only this warning. Its
                    // link calls DeleteEmptyTrustedKeysAsync, which turns the empty set back into
                    // null.
                    if (feed.TrustedKeys.Count == 0)
                    {
                        tblTrustedKeys.Rows.Add(new StyledTableRow(
                            new StyledTableCell(
                                InfoBox.Warning("There are no trusted keys for this feed. Connectors will not work unless a key is added. Alternatively, you can ",
                                    new ActionHyperLink(
                                        ActionHandlerDirective.CreateAsync<int>(DeleteEmptyTrustedKeysAsync, feed.FeedId), "disable connector verification for this feed")
                                    {
                                        ConfirmationMessage = "Are you sure you want to disable connector verification?",
                                        UpdateOnClose = tblTrustedKeys,
                                    },
                                    ".")
                            )
                            {
                                ColumnSpan = 3
                            }
                        ));
                    }
                }
                else
                {
                    // A null trusted-key set means connector verification is off.
                    tblTrustedKeys.Rows.Add(new StyledTableRow(
                        new StyledTableCell(
                            InfoBox.Warning("This feed does not verify connector integrity. Add a trusted key to enable connector verification.")
                        )
                        {
                            ColumnSpan = 4
                        }
                    ));
                }

                tblSigningKeys = new StyledTable(
                    new StyledTableHeaderRow("Fingerprint", "Description", "Expiration", ""))
                {
                    ID = "tblSigningKeys"
                };

                // The `?.Count > 0` test treats a null bundle and an empty one alike, so both show
                // the same warning.
                if (feed.SecretKeys?.Count > 0)
                {
                    foreach (PgpSecretKeyRing ring in feed.SecretKeys.GetKeyRings())
                    {
                        // The displayed fields come from the ring's public key, but the delete
                        // action uses the secret key's id from the same ring.
                        var key = ring.GetPublicKey();
                        var expiration = key.GetValidSeconds() == 0 ? (DateTime?)null : key.CreationTime.AddSeconds(key.GetValidSeconds());

                        tblSigningKeys.Rows.Add(new StyledTableRow(
                            BitConverter.ToString(key.GetFingerprint()).Replace('-', ':').ToLower(),
                            string.Join(", ", key.GetUserIds().Cast<string>()),
                            expiration == null ? "-" : new InfoBlock(WUtil.FormatUtcDateTime(expiration, DateTimeFormat.Relative))
                            {
                                BlockType = expiration < DateTime.UtcNow ? InfoBlockType.Error : expiration < DateTime.UtcNow.AddDays(7) ? InfoBlockType.Warning : InfoBlockType.Progress,
                                Solid = false
                            },
                            new ActionButtonContainer(
                                new SmallDeleteActionButton(
                                    ActionHandlerDirective.CreateAsync<int, string>(RemoveSigningKeyAsync, feed.FeedId, ring.GetSecretKey().KeyId.ToString())
                                )
                                {
                                    ConfirmationMessage = "Are you sure you want to delete this signing key? This cannot be undone.",
                                    UpdateOnClose = tblSigningKeys
                                }
                            )
                        ));
                    }
                }
                else
                {
                    tblSigningKeys.Rows.Add(new StyledTableRow(
                        new StyledTableCell(
                            InfoBox.Warning($"This feed does not sign its manifest. Generate a signing key to enable signing.")
                        )
                        {
                            ColumnSpan = 4
                        }
                    ));
                }

                // Both key tables and the signing-key actions are added to the page.
                AhControls.Add(
                    this.MainContent,
                    new H2("Trusted Keys"),
                    tblTrustedKeys,
                    new H2("Signing Keys"),
                    tblSigningKeys,
                    new ActionButtonContainer(
                        new ButtonLink(GenerateDebianSigningKeyPage.BuildUrl(feed.FeedId), "Generate New Signing Key"),
                        new CloseModalButtonLink()
                    )
                );
            }
        }

        /// <summary>
        /// Parses the key id before the privilege check, so a non-numeric argument throws before
        /// anything else runs. The privilege is checked again here, independent of the page
        /// attribute, because the handler is invoked by its own Ajax request. GetPublicKeyRing
        /// finds the ring containing the key id. RemovePublicKeyRing returns a new bundle. Removing
        /// the last ring stores an empty encoded bundle rather than null, which is the state the
        /// page warns about.
        /// </summary>
        [Web.Handlers.AjaxMethod]
        internal static async Task RemoveTrustedKeyAsync(int feedId, string keyIdString)
        {
            long keyId = long.Parse(keyIdString);

            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ConfigureFeed, feedId);

            using (var db = new Context())
            {
                db.BeginTransaction();
                using (var feedData = DebianFeed.GetDebianFeed(feedId))
                {
                    if (feedData == null)
                    {
                        db.RollbackTransaction();
                        return;
                    }

                    var config = feedData.Data;
                    if (config.TrustedKeys == null)
                    {
                        db.RollbackTransaction();
                        return;
                    }

                    var keyBundle = new PgpPublicKeyRingBundle(config.TrustedKeys);
                    var ring = keyBundle.GetPublicKeyRing(keyId);
                    if (ring == null)
                    {
                        db.RollbackTransaction();
                        return;
                    }

                    keyBundle = PgpPublicKeyRingBundle.RemovePublicKeyRing(keyBundle, ring);
                    config.TrustedKeys = keyBundle.GetEncoded();

                    await db.Feeds_SetFeedPropertyAsync(feedId, null, null, null, null, null, null, null, null, null, null, Serialization.Persistence.SerializeToPersistedObjectXml(config), null, null).ConfigureAwait(false);
                    db.CommitTransaction();
                }
            }
        }

        /// <summary>
        /// Clears the trusted-key set only when the stored bundle decodes to zero rings. If keys
        /// were added after the page was rendered, it rolls back instead of discarding them.
        /// </summary>
        [Web.Handlers.AjaxMethod]
        internal static async Task DeleteEmptyTrustedKeysAsync(int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ConfigureFeed, feedId);

            using (var db = new Context())
            {
                db.BeginTransaction();
                using (var feedData = DebianFeed.GetDebianFeed(feedId))
                {
                    if (feedData == null)
                    {
                        db.RollbackTransaction();
                        return;
                    }

                    var config = feedData.Data;
                    if (config.TrustedKeys == null)
                    {
                        db.RollbackTransaction();
                        return;
                    }

                    var keyBundle = new PgpPublicKeyRingBundle(config.TrustedKeys);
                    if (keyBundle.Count != 0)
                    {
                        db.RollbackTransaction();
                        return;
                    }

                    // Null is the state the page shows as connector verification being off.
                    config.TrustedKeys = null;
                    await db.Feeds_SetFeedPropertyAsync(feedId, null, null, null, null, null, null, null, null, null, null, Serialization.Persistence.SerializeToPersistedObjectXml(config), null, null).ConfigureAwait(false);

                    db.CommitTransaction();
                }
            }
        }

        /// <summary>
        /// Works like RemoveTrustedKeyAsync, but on the secret key bundle and using the secret
        /// key's id as sent from the signing-key table.
        /// </summary>
        [Web.Handlers.AjaxMethod]
        internal static async Task RemoveSigningKeyAsync(int feedId, string keyIdString)
        {
            long keyId = long.Parse(keyIdString);

            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ConfigureFeed, feedId);

            using (var db = new Context())
            {
                db.BeginTransaction();
                using (var feedData = DebianFeed.GetDebianFeed(feedId))
                {
                    if (feedData == null)
                    {
                        db.RollbackTransaction();
                        return;
                    }

                    var config = feedData.Data;
                    if (config.SecretKeys == null)
                    {
                        db.RollbackTransaction();
                        return;
                    }

                    var keyBundle = new PgpSecretKeyRingBundle(config.SecretKeys);
                    var ring = keyBundle.GetSecretKeyRing(keyId);
                    if (ring == null)
                    {
                        db.RollbackTransaction();
                        return;
                    }

                    keyBundle = PgpSecretKeyRingBundle.RemoveSecretKeyRing(keyBundle, ring);
                    // Removing the last signing key stores an empty bundle, which the page shows
                    // with the same "does not sign" warning as null.
                    config.SecretKeys = keyBundle.GetEncoded();

                    await db.Feeds_SetFeedPropertyAsync(feedId, null, null, null, null, null, null, null, null, null, null, Serialization.Persistence.SerializeToPersistedObjectXml(config), null, null).ConfigureAwait(false);
                    db.CommitTransaction();
                }
            }
        }
    }
}

/*
 * Renders a modal that lists a feed's signing keys, lets an administrator delete them, and links
 * to a page for generating a new one. CreateChildControls loads the feed. If the feed is not an
 * ISigningFeed it shows an error; otherwise it builds one table row per key with the key's
 * fingerprint, user ids, expiration status and a delete button. Each delete button calls the
 * RemoveSigningKey AJAX method with the feed id and the key's secret-key id as a string. That
 * method checks privileges again, removes the key and writes the key set back with SetKeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Signing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.Keys;

[CanonicalUrl("/administration/feeds/keys")]
[ModalPage(MinimumWidth = 800, MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[PageTitle("Feed Key Management")]
internal sealed class ManageKeysPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Exposes the query-string feed id through IScopedByFeed, so anything working through that
    /// interface sees this page as scoped to that feed.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Builds this page's URL with FeedId as its query argument, so the value reaches the FeedId
    /// property when the page is opened.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ManageKeysPage>(Arg(nameof(FeedId), feedId));

    /// <summary>
    /// AJAX endpoint, so privileges are checked here against the given feed, not only by the page
    /// attribute.
    /// </summary>
    [Privobex.Web.Handlers.AjaxMethod]
    private static void RemoveSigningKey(int feedId, string keyIdString)
    {
        // The key id comes in as a string and is parsed first; input that isn't numeric throws
        // before any privilege check or feed access.
        var keyId = long.Parse(keyIdString);

        // The check runs before the feed is opened, so a caller without ManageFeeds on this feed
        // never reaches the key set.
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, feedId);

        using var feed = Feed.GetFeed(feedId);
        // A feed that cannot hold signing keys is left untouched and the call returns without an
        // error.
        if (feed is not ISigningFeed signingFeed)
            return;

        var keys = signingFeed.Keys;
        // An unknown key id removes nothing, so nothing is saved.
        if (keys.Remove(keyId))
        {
            // The modified key collection is written back explicitly, so the removal is saved only
            // through this SetKeys call.
            signingFeed.SetKeys(keys);
        }
    }

    protected override void CreateChildControls()
    {
        // The feed is disposed when this block ends, so every use of feed and signingFeed must
        // stay inside it.
        using (var feed = Feed.GetFeed(this.FeedId))
        {
            if (feed is not ISigningFeed signingFeed)
            {
                this.MainContent.AddRange(
                    InfoBox.Error(new P("This feed type does not support key management.")),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );

                return;
            }

            var table = new StyledTable(
                new StyledTableHeaderRow("Fingerprint", "Description", "Expiration", "")
            ) { ID = "tblSigningKeys" };

            var hasKeys = false;
            foreach (PgpKey key in signingFeed.Keys)
            {
                // This flag tells the code after the loop whether any key was listed, so the
                // empty-table warning is added only when there are none.
                hasKeys = true;
                var pk = key.PublicKey;

                // A valid-seconds value of zero means no expiration; otherwise expiry is creation
                // time plus that many seconds, e.g. 86400 gives one day after creation.
                DateTime? expirationTime = pk.GetValidSeconds() > 0 ? pk.CreationTime.AddSeconds(pk.GetValidSeconds()) : null;

                table.Rows.Add(
                    new StyledTableRow(
                        BitConverter.ToString(pk.GetFingerprint()).Replace('-', ':').ToLower(),
                        string.Join(", ", pk.GetUserIds().Cast<string>()),
                        expirationTime == null ? (object)"-" : new InfoBlock(WUtil.FormatUtcDateTime(expirationTime, DateTimeFormat.Relative))
                        {
                            Solid = false,
                            BlockType = expirationTime.Value < DateTime.UtcNow ? InfoBlockType.Expired :
                                expirationTime.Value < DateTime.UtcNow.AddDays(7) ? InfoBlockType.Warning : InfoBlockType.Success
                        },
                        new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string>(RemoveSigningKey, feed.FeedId, key.SecretKey.KeyId.ToString()))
                        {
                            ConfirmationMessage = "Are you sure you want to delete this signing key? This cannot be undone.",
                            UpdateOnClose = table
                        })
                    )
                );
            }

            // This warning row is added only when no keys are listed.
            if (!hasKeys)
            {
                // This single cell spans all four header columns, so the warning fills the full
                // width of the table.
                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            InfoBox.Warning("This feed does not sign its manifest. Generate a signing key to enable signing.")
                        ) { ColumnSpan = 4 }
                    )
                );
            }

            // The generate link carries the same feed id, so the new key is created for the feed
            // shown here.
            this.MainContent.AddRange(
                new H2("Signing Keys"),
                table,
                new ActionButtonContainer(
                    new ButtonLink(GenerateSigningKeyPage.BuildUrl(feed.FeedId), "Generate New Signing Key"),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

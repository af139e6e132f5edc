/*
 * Migrates replication settings stored as XML on each feed row into standalone replication
 * records. On postback it deserializes each feed's XML into the private
 * FeedReplicationConfiguration type inside one database transaction. The server side of a feed
 * becomes an incoming record, and the client side becomes an outgoing record whose target comes
 * from ParseUrl. All incoming records are written before any outgoing ones, then the transaction
 * commits and the modal closes with a refresh. Feeds with empty XML or with neither side active
 * produce no records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Replication;

[ModalPage]
[CanonicalUrl("/replication/migrate")]
[PageTitle("Migrate Replication Configuration")]
[SecuredTaskRequired(ProGetSecuredTask.ReplicateIn)]
internal sealed class ReplicationOfTheOldMigrationPage : ProGetSimplePage
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<ReplicationOfTheOldMigrationPage>();
    }

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            InfoBox.Info(
                new H2("ProGet 2022 Replication Configuration Migration"),
                new P("This one-time migration will copy your old configuration data (stored on each feed), to the new, centralized replication configuration. You may wish to edit the configuration after migration, as to combine multiple feeds into a single configuration. "),
                new P("If you have any issues with replication in ProGet 2022, please ", new A("https://support.example/tickets/new", "submit a ticket") { Target = "_blank" }, ". You can also rollback to ProGet 6.0 without having to restore a database backup.")
            ),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Migrate",
                    () =>
                    {
                        // Incoming (server-side) and outgoing (client-side) records are gathered
                        // separately so the write loop can store all incoming ones first.
                        var configs = new List<ReplicationConfiguration>();
                        var subConfigs = new List<ReplicationConfiguration>();
                        using (var context = new Context())
                        {
                            // Nothing is committed until every migrated record has been written.
                            context.BeginTransaction();
                            foreach (var feed in context.Feeds_GetFeeds(YNIndicator.No).ToList())
                            {
                                if (!string.IsNullOrEmpty(feed.ReplicationConfiguration_Xml))
                                {                                
                                    // The cast relies on the stored XML being mapped to the
                                    // private class through its PersistFrom attribute.
                                    var oldFeedConfig = (FeedReplicationConfiguration)Persistence.DeserializeFromPersistedObjectXml(feed.ReplicationConfiguration_Xml);
                                    if (oldFeedConfig.Active)
                                    {
                                        // A feed that is both server and client yields two
                                        // records, one for each direction.
                                        if (oldFeedConfig.ActiveServer)
                                        {
                                            // StoreOnly maps to pull only, StoreAndRelay to pull
                                            // and push, and Relay to push only. Delete flags
                                            // always follow the matching content flag.
                                            var pullPermittedForWrite = oldFeedConfig.ServerMode == Feeds.ServerReplicationMode.StoreOnly || oldFeedConfig.ServerMode == Feeds.ServerReplicationMode.StoreAndRelay;
                                            var pushPermittedForWrite = oldFeedConfig.ServerMode == Feeds.ServerReplicationMode.StoreAndRelay || oldFeedConfig.ServerMode == Feeds.ServerReplicationMode.Relay;
                                            configs.Add(new ReplicationConfiguration
                                            {
                                                Direction = ReplicationDirection.In,
                                                SyncToken = oldFeedConfig.ServerToken,
                                                FeedIds = [feed.Feed_Id],
                                                PullContent = pullPermittedForWrite,
                                                PullDeletes = pullPermittedForWrite,
                                                PushContent = pushPermittedForWrite,
                                                PushDeletes = pushPermittedForWrite
                                            });
                                        }

                                        if (oldFeedConfig.ActiveClient)
                                        {

                                            // PullOnly maps to pull, PushOnly to push, and
                                            // PullAndPush to both, with deletes mirroring content
                                            // as on the server side.
                                            var pullPermittedForWrite = oldFeedConfig.ClientMode == Feeds.ClientReplicationMode.PullOnly || oldFeedConfig.ClientMode == Feeds.ClientReplicationMode.PullAndPush;
                                            var pushPermittedForWrite = oldFeedConfig.ClientMode == Feeds.ClientReplicationMode.PushOnly || oldFeedConfig.ClientMode == Feeds.ClientReplicationMode.PullAndPush;
                                            var (url, feedName) = ParseUrl(oldFeedConfig.SourceUrl);

                                            subConfigs.Add(new ReplicationConfiguration
                                            {
                                                Direction = ReplicationDirection.Out,
                                                SyncToken = oldFeedConfig.ClientToken,
                                                FeedIds = [feed.Feed_Id],
                                                RemoteFeedNames = feed.Feed_Name.Equals(feedName, StringComparison.OrdinalIgnoreCase) ? null : [feedName],
                                                RemoteUrl = url,
                                                PullContent = pullPermittedForWrite,
                                                PullDeletes = pullPermittedForWrite,
                                                PushContent = pushPermittedForWrite,
                                                PushDeletes = pushPermittedForWrite
                                            });
                                        }
                                    }
                                }
                            }

                            // Concatenation order puts every incoming record ahead of every
                            // outgoing one, and each record is stored as persisted XML.
                            foreach(var migratedConfig in configs.Concat(subConfigs))
                                context.FeedReplications_CreateOrUpdateReplication(Persistence.SerializeToPersistedObjectXml(migratedConfig), YNIndicator.No);

                            context.CommitTransaction();
                            this.CloseModalWindow(autoRefresh: true);
                        }
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Splits a source URL into the server base and the unescaped remote feed name. For
    /// "X/api/feed-replication/My%20Feed/", the trailing slash is trimmed, the last segment becomes
    /// "My Feed", and the remainder "X/api/feed-replication" has the suffix's length cut off,
    /// leaving "X".
    /// </summary>
    private static (string serverUrl, string feedName) ParseUrl(string sourceUrl)
    {
        var url = sourceUrl.TrimEnd('/');
        var lastIndex = url.LastIndexOf('/');
        var feedName = Uri.UnescapeDataString(url[(lastIndex + 1)..]);
        url = url[..lastIndex].TrimEnd('/');
        url = url[..^"/api/feed-replication".Length];
        return (url, feedName);
    }

    /// <summary>
    /// Only members marked Persistent are read from the stored XML, and both tokens are stored
    /// encrypted.
    /// </summary>
    [PersistFrom("Privobex.ProGet.Feeds.FeedReplicationConfiguration,ProGetCoreEx")]
    private sealed class FeedReplicationConfiguration
    {
        [Persistent]
        public ClientReplicationMode ClientMode { get; set; }
        [Persistent]
        public ServerReplicationMode ServerMode { get; set; }
        [Persistent(Encrypted = true)]
        public string ClientToken { get; set; }
        [Persistent(Encrypted = true)]
        public string ServerToken { get; set; }
        [Persistent]
        public string SourceUrl { get; set; }

        /// <summary>
        /// A client side counts only with a mode, a source URL and a token, and a server side only
        /// with a mode and a token, so a half-filled side is ignored by the migration.
        /// </summary>
        public bool Active => ActiveClient || ActiveServer;
        public bool ActiveClient => this.ClientMode != ClientReplicationMode.None && !string.IsNullOrEmpty(this.SourceUrl) && !string.IsNullOrEmpty(this.ClientToken);
        public bool ActiveServer => this.ServerMode != ServerReplicationMode.None && !string.IsNullOrEmpty(this.ServerToken);

        /// <summary>
        /// Returns the first problem found, checking the client side before the server side, or
        /// null when both are acceptable. The source URL must also be accepted by the Uri
        /// constructor.
        /// </summary>
        public string Validate()
        {
            if (this.ClientMode != ClientReplicationMode.None)
            {
                if (string.IsNullOrWhiteSpace(this.SourceUrl))
                    return "Replication source URL is required.";
                try
                {
                    var u = new Uri(this.SourceUrl);
                }
                catch
                {
                    return "Replication source URL is invalid.";
                }

                if (string.IsNullOrWhiteSpace(this.ClientToken))
                    return "Client authentication token is required.";
            }

            if (this.ServerMode != ServerReplicationMode.None)
            {
                if (string.IsNullOrWhiteSpace(this.ServerToken))
                    return "Server authentication is required.";
            }

            return null;
        }
    }
}

/*
 * Converts replication settings stored as persisted XML on each feed into standalone replication
 * configurations, from a modal page. Clicking Migrate reads the feeds inside one database
 * transaction and deserializes each feed's old settings into the nested private class. Feeds with
 * empty or inactive settings are skipped. An active server side becomes an incoming configuration,
 * and an active client side becomes an outgoing one, using ParseUrl to split the old source URL
 * into a remote base URL and a feed name. Server configurations are written before client ones,
 * then the transaction commits and the modal closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;
using Privobex.Web.Controls;
using static Privobex.Web.Controls.AhControls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Replication
{
    /// <summary>
    /// Opening the page requires the CreateFeed secured task, and it is shown as a modal.
    /// </summary>
    [ModalPage, PageTitle("Migrate Replication Configuration"), CanonicalUrl("/replication/migrate")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.CreateFeed)]
    internal sealed class ReplicationOfTheOldMigrationPage : ProGetSimplePage
    {
        /// <summary>
        /// The URL is derived from the page type, so callers don't repeat the canonical path.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ReplicationOfTheOldMigrationPage>();

        protected override void CreateChildControls()
        {
            var q = base.MainContent;
            AhControls.Add(q,
                InfoBox.Info(
                    new H2("ProGet 2022 Replication Configuration Migration"),
                    new P("This one-time migration will copy your old configuration data (stored on each feed), to the new, centralized replication configuration. You may wish to edit the configuration after migration, as to combine multiple feeds into a single configuration. "),
                    new P("If you have any issues with replication in ProGet 2022, please ", new A("https://support.example/tickets/new", "submit a ticket") { Target = "_blank" }, ". You can also rollback to ProGet 6.0 without having to restore a database backup.")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Migrate", () =>
                    {
                        // The two kinds are kept in separate lists so that every incoming
                        // configuration is saved before any outgoing one.
                        List<ReplicationConfiguration> clientConfigs = new();
                        List<ReplicationConfiguration> serverConfigs = new();
                        using (var context = new Context())
                        {
                            // The commit comes only after every configuration has been written, so
                            // the reads and the writes of one migration share a single
                            // transaction.
                            context.BeginTransaction();
                            foreach (Data.Tables.Feeds feed in context.Feeds_GetFeeds(false).ToList())
                            {
                                if (string.IsNullOrEmpty(feed.ReplicationConfiguration_Xml))
                                    continue;

                                // PersistFrom on the nested class matches the type name stored in
                                // the XML, which is what lets this cast succeed.
                                FeedReplicationConfiguration cfg = (FeedReplicationConfiguration)Persistence.DeserializeFromPersistedObjectXml(feed.ReplicationConfiguration_Xml);
                                // A feed contributes nothing unless at least one side has a mode
                                // other than None and the strings that side needs.
                                if (!cfg.Active)
                                    continue;

                                if (cfg.ActiveServer)
                                {
                                    // WriteOnly maps to pull only, ReadOnly to push only, and
                                    // ReadWrite to both. Content and deletes share each flag.
                                    bool pull = cfg.ServerMode is ServerReplicationMode.WriteOnly or ServerReplicationMode.ReadWrite;
                                    bool push = cfg.ServerMode is ServerReplicationMode.ReadOnly or ServerReplicationMode.ReadWrite;

                                    serverConfigs.Add(new ReplicationConfiguration
                                    {
                                        Direction = ReplicationDirection.Incoming,
                                        SyncToken = cfg.ServerToken,
                                        FeedIds = [feed.Feed_Id],

                                        PullContent = pull,
                                        PullDeletes = pull,
                                        PushContent = push,
                                        PushDeletes = push,
                                    });
                                }

                                if (cfg.ActiveClient)
                                {
                                    // PullOnly maps to pull only, PushOnly to push only, and
                                    // Mirror to both.
                                    bool pull = cfg.ClientMode is ClientReplicationMode.PullOnly or ClientReplicationMode.Mirror;
                                    bool push = cfg.ClientMode is ClientReplicationMode.PushOnly or ClientReplicationMode.Mirror;

                                    var (url, name) = ParseUrl(cfg.SourceUrl);

                                    clientConfigs.Add(new ReplicationConfiguration
                                    {
                                        Direction = ReplicationDirection.Outgoing,
                                        SyncToken = cfg.ClientToken,
                                        FeedIds = [feed.Feed_Id],
                                        RemoteFeedNames = feed.Feed_Name.Equals(name, StringComparison.OrdinalIgnoreCase) ? null : [name],
                                        RemoteUrl = url,

                                        PullContent = pull,
                                        PullDeletes = pull,
                                        PushContent = push,
                                        PushDeletes = push,
                                    });
                                }
                            }

                            foreach (var configuration in serverConfigs.Concat(clientConfigs))
                            {
                                // Each configuration is serialized back to persisted XML,
                                // producing one saved configuration per active side of each feed.
                                context.FeedReplications_CreateOrUpdateReplication(Persistence.SerializeToPersistedObjectXml(configuration), false, null);
                            }

                            context.CommitTransaction();
                            // Runs only after the commit succeeds, and closes the modal with a
                            // true result.
                            this.CloseModalWindow(true);
                        }
                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Maps the type name found in old feed XML onto this private class, so only the listed
        /// persistent properties are read.
        /// </summary>
        [PersistFrom("Privobex.ProGet.Feeds.FeedReplicationConfiguration,ProGetCoreEx")]
        private sealed class FeedReplicationConfiguration
        {
            [Persistent]
            public ClientReplicationMode ClientMode { get; set; }
            [Persistent]
            public ServerReplicationMode ServerMode { get; set; }
            /// <summary>
            /// Both tokens are persisted encrypted and are decrypted on deserialization.
            /// </summary>
            [Persistent(Encrypted = true)]
            public string ClientToken { get; set; }
            [Persistent(Encrypted = true)]
            public string ServerToken { get; set; }
            [Persistent]
            public string SourceUrl { get; set; }

            public bool Active => this.ActiveClient || this.ActiveServer;
            /// <summary>
            /// The client side needs a mode, a source URL and a token, and the server side needs a
            /// mode and a token. Active is true if either side qualifies.
            /// </summary>
            public bool ActiveClient => this.ClientMode != ClientReplicationMode.None
                && !string.IsNullOrEmpty(this.SourceUrl) && !string.IsNullOrEmpty(this.ClientToken);
            public bool ActiveServer => this.ServerMode != ServerReplicationMode.None 
                && !string.IsNullOrEmpty(this.ServerToken);
            
            /// <summary>
            /// Returns the first error message found, checking the client fields before the server
            /// token, or null when nothing fails.
            /// </summary>
            public string Validate()
            {
                if (this.ClientMode is not ClientReplicationMode.None)
                {
                    if (string.IsNullOrWhiteSpace(this.SourceUrl))
                    {
                        return "Replication source URL is required.";
                    }
                    else
                    {
                        try
                        {
                            // The Uri constructor rejects relative or malformed strings, and any
                            // exception it throws becomes the invalid-URL message.
                            _ = new Uri(this.SourceUrl);
                        }
                        catch
                        {
                            return "Replication source URL is invalid.";
                        }
                    }

                    if (string.IsNullOrWhiteSpace(this.ClientToken))
                    {
                        return "Client authentication token is required.";
                    }
                }

                if (this.ServerMode is not ServerReplicationMode.None && string.IsNullOrWhiteSpace(this.ServerToken))
                {
                    return "Server authentication is required.";
                }

                return null;
            }
        }
        private static (string, string) ParseUrl(string sourceUrl)
        {
            string trimmed = sourceUrl.TrimEnd('/');

            // Expects at least one slash; with none, index is -1 and the slice on the next step
            // throws.
            int index = trimmed.LastIndexOf('/');
            string name = Uri.UnescapeDataString(trimmed[(index + 1)..]);

            trimmed = trimmed[..index].TrimEnd('/');
            // This removes a fixed count of characters without checking that the text actually
            // ends with the suffix, so the input must be longer than the suffix.
            trimmed = trimmed[..^"/api/feed-replication".Length];

            return (trimmed, name);
        }
    }
}

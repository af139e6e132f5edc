/*
 * Copies each feed's stored replication XML into central replication records when an admin
 * confirms in this modal. Each feed whose configuration deserializes as active yields a server
 * record, a client record, or both. The replication mode is mapped to pull and push flags. Client
 * records also get the remote base URL and feed name, parsed from the source URL. All records are
 * written in one transaction after the scan, servers before clients, and the modal then closes and
 * refreshes its parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Replication
{
    [PageTitle("Enable Preview Replication Feature")]
    [CanonicalUrl("/replication/enable-preview")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageAdminSettings)]
    [ModalPage]
    internal sealed class Enable61ReplicationFeaturesPage : ProGetSimplePageBase
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<Enable61ReplicationFeaturesPage>();
        }

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new P("Enabling the new replication features will disable the current replication features. There is little risk to doing this, and you can easily revert."),
                    new P("The main difference is simply where the data is stored (feed-level vs centrally). The data will automatically be copied when you upgrade to v6.1, but you can copy the data now. If there is any centrally-stored configuration, then ProGet will only use the new configuration.")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Enable Preview Feature",
                        enable),
                    new CloseModalButtonLink()
                )
            );

            void enable()
            {
                // Records are gathered in memory first, so every write happens after the full feed
                // scan and in server-then-client order.
                var servers = new List<ReplicationConfiguration>();
                var clients = new List<ReplicationConfiguration>();

                using (var context = new Context())
                {
                    context.BeginTransaction();

                    // ToList reads every feed row before any replication record is written.
                    foreach (var f in context.Feeds_GetFeeds(false).ToList())
                    {
                        // Feeds with null or empty XML have nothing to convert and are skipped.
                        if (!string.IsNullOrEmpty(f.ReplicationConfiguration_Xml))
                        {
                            var config = Persistence.DeserializeFromPersistedObjectXml<FeedReplicationConfiguration>(f.ReplicationConfiguration_Xml, suppressErrors: true);
                            // Only an active configuration produces records; an inactive one is
                            // skipped even if its modes and tokens are set.
                            if (config.Active)
                            {
                                // A feed can be both server and client, so this check and the
                                // client check run independently and may add two records.
                                if (config.ActiveServer)
                                {
                                    // Server mode mapping: Mirror pulls and pushes, Sync only
                                    // pulls, ReadOnly only pushes, and any other mode leaves all
                                    // four flags false. The delete flags always match the content
                                    // flags.
                                    var pullContent = config.ServerMode == ServerReplicationMode.Mirror || config.ServerMode == ServerReplicationMode.Sync;
                                    var pushContent = config.ServerMode == ServerReplicationMode.Mirror || config.ServerMode == ServerReplicationMode.ReadOnly;

                                    servers.Add(new ReplicationConfiguration
                                    {
                                        Direction = ReplicationDirection.Server,
                                        SyncToken = config.ServerToken,
                                        FeedIds = new[] { f.Feed_Id },
                                        PullContent = pullContent,
                                        PullDeletes = pullContent,
                                        PushContent = pushContent,
                                        PushDeletes = pushContent,
                                    });
                                }
                                if (config.ActiveClient)
                                {
                                    // Client mode mapping: Mirror pulls and pushes, Sync only
                                    // pulls, WriteOnly only pushes, and any other mode sets
                                    // nothing.
                                    var pullContent = config.ClientMode == ClientReplicationMode.Mirror || config.ClientMode == ClientReplicationMode.Sync;
                                    var pushContent = config.ClientMode == ClientReplicationMode.Mirror || config.ClientMode == ClientReplicationMode.WriteOnly;

                                    // Splits SourceUrl into the remote base URL and the remote
                                    // feed name.
                                    var (remoteUrl, remoteFeed) = ParseUrl(config.SourceUrl);

                                    // RemoteFeedNames stays null when the remote name equals the
                                    // local feed name, ignoring case. For example, a local feed
                                    // Internal with a remote feed internal stores null, and only a
                                    // differing name is stored as a one-element array.
                                    clients.Add(new ReplicationConfiguration
                                    {
                                        Direction = ReplicationDirection.Client,
                                        SyncToken = config.ClientToken,
                                        FeedIds = new[] { f.Feed_Id },
                                        RemoteFeedNames = f.Feed_Name.Equals(remoteFeed, StringComparison.OrdinalIgnoreCase) ? (string[])null : new[] { remoteFeed },
                                        RemoteUrl = remoteUrl,
                                        PullContent = pullContent,
                                        PullDeletes = pullContent,
                                        PushContent = pushContent,
                                        PushDeletes = pushContent,
                                    });
                                }
                            }
                        }
                    }

                    // Concat writes servers before clients, and each record is serialized to
                    // persisted-object XML before it is saved.
                    foreach (var r in servers.Concat(clients))
                    {
                        context.FeedReplications_CreateOrUpdateReplication(Persistence.SerializeToPersistedObjectXml(r), false, null);
                    }

                    // Commits only after every collected record is written.
                    context.CommitTransaction();

                    this.CloseModalWindow(refreshParent: true);
                }
            }
        }

        /// <summary>
        /// Expects the form {base}/api/feed-replication/{feed}. For example,
        /// {base}/api/feed-replication/My%20Feed/ loses its trailing slash, its last segment is
        /// unescaped to My Feed, and {base} is what remains. The suffix is cut by its 21-character
        /// length, not matched as text.
        /// </summary>
        private static (string url, string feed) ParseUrl(string sourceUrl)
        {
            var url = sourceUrl.TrimEnd('/');
            var index = url.LastIndexOf('/');
            var feedName = Uri.UnescapeDataString(url.Substring(index + 1));
            // TrimEnd drops any extra slashes left before the feed-name segment, so the suffix
            // length lines up with the end.
            url = url.Substring(0, index).TrimEnd('/');
            url = url.Substring(0, url.Length - "/api/feed-replication".Length);

            return (url, feedName);
        }
    }
}

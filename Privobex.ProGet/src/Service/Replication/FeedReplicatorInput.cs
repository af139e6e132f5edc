/*
 * Captures one feed's replication settings when constructed: it builds the remote endpoint URL
 * from the configured base URL and feed name, copies the pull and push flags, and wraps the
 * include/exclude content filter. Callers then read the four flags as one combined client mode and
 * ask the wrapped filter whether a package is in scope. Only V3Config can be changed after
 * construction.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.Service.Replication
{
    internal sealed class FeedReplicatorInput
    {
        private readonly ReplicationContentFilter contentFilter;

        public FeedReplicatorInput(Feed feed, ReplicationConfiguration config, string remoteFeedName, int feedReplicationId)
        {
            Feed = feed;
            // TrimEnd removes every trailing slash, so the path appended below is joined with
            // exactly one separator.
            RemoteBaseUrl = config.RemoteUrl.TrimEnd('/');
            // With no remote name given, the local feed name is used; escaping keeps a name
            // containing slashes or spaces as a single path segment.
            RemoteUrl = RemoteBaseUrl + "/api/feed-replication/" + Uri.EscapeDataString(remoteFeedName ?? feed.FeedName);
            SyncToken = config.SyncToken;
            PullContent = config.PullContent;
            PullDeletes = config.PullDeletes;
            PushContent = config.PushContent;
            PushDeletes = config.PushDeletes;
            contentFilter = new ReplicationContentFilter(config.ContentFilter, config.ContentFilterExclude);
            FeedReplicationId = feedReplicationId;
            UseNewPackageReplication = config.UseNewPackageReplication;
            RemoteFeedName = remoteFeedName ?? feed.FeedName;
        }

        public Feed Feed { get; }
        public string SyncToken { get; }
        public string RemoteUrl { get; }
        public bool PullContent { get; }
        public bool PullDeletes { get; }
        public bool PushContent { get; }
        public bool PushDeletes { get; }
        public int FeedReplicationId { get; }
        public bool HasContentFilter => this.contentFilter.HasFilter;
        public bool UseNewPackageReplication { get; }
        public string RemoteBaseUrl { get; }
        public string RemoteFeedName { get; }
        public ReplicationV3Feed V3Config { get; set; }
        public ClientReplicationMode ClientMode
        {
            get
            {
                // Pull flags alone give PullOnly, push flags alone give PushOnly, and no flags
                // give Disabled. Any pull flag together with any push flag reaches Mirror, so
                // PullContent plus PushDeletes yields Mirror.
                if (PullContent || PullDeletes)
                {
                    if (!PushContent && !PushDeletes)
                        return ClientReplicationMode.PullOnly;
                }
                else if (PushContent || PushDeletes)
                {
                    if (!PullContent && !PullDeletes)
                        return ClientReplicationMode.PushOnly;
                }

                if (!PullContent && !PullDeletes && !PushContent && !PushDeletes)
                    return ClientReplicationMode.Disabled;

                return ClientReplicationMode.Mirror;
            }
        }

        /// <summary>
        /// A null string becomes an empty span here rather than throwing.
        /// </summary>
        public bool IncludedInContentFilter(string name) => this.contentFilter.IncludedInContentFilter(name.AsSpan());
        public bool IncludedInContentFilter(string group, string name) => this.contentFilter.IncludedInContentFilter(group.AsSpan(), name.AsSpan());
    }
}

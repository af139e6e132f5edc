/*
 * Replicates feeds that have both a sync token and a sync target URL, running one background task
 * per feed id. Each task first checks the license key. It stops if the license is Free, if it is
 * Enterprise without HighAvailability, or if the key cannot be read. It then reloads the feed,
 * rechecks its sync settings and replicates only when the replicator reports a usable sync state.
 * The run's start time is then saved as the feed's last sync date, even when no replication
 * happened.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Licensing;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.TimedExecuter;

namespace Privobex.ProGet.Service
{
    internal sealed class FeedReplicationExecuter : TimedExecuter
    {
        protected override int Throttle => ProGetConfig.Service.FeedReplicationExecuterThrottle;

        protected override async Task ExecuteAsync(System.Threading.CancellationToken cancellationToken, object triggeredArguments)
        {
            // A null token gives a null length, and null compared with 0 is false, so feeds
            // without token bytes are excluded.
            var feeds = (await new Context(false).Feeds_GetFeedsAsync(false))
                .Where(f => f.SyncToken_Bytes?.Length > 0 && !string.IsNullOrWhiteSpace(f.SyncTarget_Url))
                .ToArray();

            if (feeds.Length == 0)
                return;

            await ExtensionsManager.WaitForInitializationAsync().ConfigureAwait(false);

            foreach (var f in feeds)
            {
                if (this.IsTaskRunning(f.Feed_Id))
                    continue;

                // Only the feed id is handed over. ReplicateFeedAsync reads it back from
                // context.Id and reloads the feed itself.
                this.StartBackgroundTask(f.Feed_Id, this.ReplicateFeedAsync, $"Replicating {f.Feed_Name} feed...");
            }
        }

        private async Task ReplicateFeedAsync(BackgroundTaskContext<int> context)
        {
            try
            {
                var license = new ProGetLicenseKey(ProGetConfig.Licensing.Key);
                // Replication proceeds for any license type other than Free, except Enterprise
                // keys that lack HighAvailability.
                if (license.LicenseType == ProGetLicenseType.Free || (license.LicenseType == ProGetLicenseType.Enterprise && !license.HighAvailability))
                {
                    context.LogDebug("Feed replication is only supported in ProGet Enterprise or Enterprise trials.");
                    return;
                }
            }
            catch
            {
                // Any exception from reading the key ends the task here without writing a last
                // sync date.
                context.LogDebug("The ProGet license key is invalid. Feed replication will not run.");
                return;
            }

            // The time is taken before replication starts, so the stored last sync date marks when
            // this run began, not when it finished.
            var startTime = DateTime.UtcNow;

            // fetch feed lazily in case another instance is currently replicating
            using (var feed = Feed.GetFeed(context.Id))
            {
                // The null-conditional handles a feed that GetFeed did not return. A feed whose
                // settings were cleared since selection also returns here, without updating the
                // sync date.
                if (string.IsNullOrWhiteSpace(feed?.SyncTargetUrl) || string.IsNullOrWhiteSpace(feed?.SyncToken))
                    return;

                var replicator = new FeedReplicator(feed);

                var canReplicate = await replicator.GetSyncStateAsync().ConfigureAwait(false);
                if (canReplicate)
                    await replicator.ReplicateAsync().ConfigureAwait(false);
            }

            // This line is reached whether or not canReplicate was true.
            await new Context(false).Feeds_SetLastSyncDateAsync(context.Id, startTime).ConfigureAwait(false);
        }
    }
}

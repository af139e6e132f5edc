using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Docker.BlobScanner;
using Privobex.Serialization;

namespace Privobex.ProGet.Executions
{
    /// <summary>
    /// Scans image layers for their OS data and installed system packages: the one blob named by
    /// DockerBlobId, or every blob of the feed named by FeedId.
    /// </summary>
    public sealed class ScanDockerBlobsExecution : ManualExecution
    {
        [Persistent]
        public int? DockerBlobId { get; set; }
        [Persistent]
        public int? FeedId { get; set; }

        public override async Task ExecuteAsync(IManualExecutionContext context)
        {
            // This does not exclude FeedId below: with both set, the single blob is scanned and
            // then the whole feed.
            if (this.DockerBlobId is { } blobId)
            {
                var blob = await DB.DockerBlobs_GetBlobFromIdAsync(blobId).ConfigureAwait(false) ?? throw new ExecutionFailureException($"Blob (id={blobId}) not found.");
                // A blob in common storage belongs to no feed; any feed using common storage opens it.
                using var feed = (blob.Feed_Id is { } feedId ? DockerFeed.GetDockerFeed(feedId) : GetCommonStorageFeed())
                    ?? throw new ExecutionFailureException($"No feed found for blob (id={blobId}).");
                await ScanAsync(feed, blob, context.Log).ConfigureAwait(false);
            }

            if (this.FeedId is { } id)
            {
                using var feed = DockerFeed.GetDockerFeed(id) ?? throw new ExecutionFailureException($"Feed (id={id}) not found.");
                // This matches the common-storage case above: a feed on common storage lists blobs
                // with a null feed id rather than its own.
                var blobs = await DB.DockerBlobs_GetBlobsAsync(feed.UseCommonBlobStorage ? null : id).ConfigureAwait(false);
                LogSink.LogInformation(context.Log, $"Scanning {blobs.Count} blobs...");
                foreach (var blob in blobs)
                {
                    // Cancellation is checked only between blobs; a scan already in progress runs
                    // to the end.
                    context.CancellationToken.ThrowIfCancellationRequested();
                    await ScanAsync(feed, blob, context.Log).ConfigureAwait(false);
                }
            }
        }

        private static async Task ScanAsync(DockerFeed feed, Data.Tables.DockerBlobs blob, ILogSink log)
        {
            using var stream = await feed.OpenBlobAsync(blob.Digest!).ConfigureAwait(false);
            await DockerBlobScanner.ScanBlobAsync(blob, stream, log).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the first Docker feed using common storage, or null. Every other feed opened
        /// here is disposed; the one returned is the caller's to dispose.
        /// </summary>
        private static DockerFeed? GetCommonStorageFeed()
        {
            foreach (var f in DB.Feeds_GetFeeds(null).Where(f => f.FeedType_Name == Data.Domains.FeedTypes.Docker))
            {
                var feed = DockerFeed.GetDockerFeed(f.Feed_Id);
                if (feed?.UseCommonBlobStorage == true)
                    return feed;
                feed?.Dispose();
            }
            return null;
        }
    }
}

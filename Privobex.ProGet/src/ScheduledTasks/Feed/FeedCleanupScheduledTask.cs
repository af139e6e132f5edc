/*
 * Runs a feed's cleanup as a per-feed scheduled task. It loads the feed from the context's FeedId
 * and skips legacy feeds and feeds without retention support. It then deletes orphaned multipart
 * upload part files, purges old replication deletion records, runs a RetentionRunner and ends with
 * the feed's own post-retention hook. The task is set as the feed's logger before any of this
 * work, so messages from the feed land in this task's log. The feed is disposed in a finally block
 * however the method exits.
 */
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.ProGet.Extensions.FileSystems;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.ScheduledTasks;

namespace Privobex.ProGet.ScheduledTasks.Feed;

[ScheduledTaskProperties(
    "FeedCleanup",
    "Runs retention rules configured for the feed.",
    "0 0 0 * * ?",
    ScheduledTaskScope.Feed
)]
public sealed partial class FeedCleanupScheduledTask : ScheduledTaskBase
{
    public override async Task ExecuteAsync(ScheduledTaskContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The task is feed-scoped, so a missing FeedId fails before any feed is loaded.
        if (!context.FeedId.HasValue)
            throw new ArgumentException("FeedId required in context.");

        var feed = Feeds.Feed.GetFeed(context.FeedId.Value);
        try
        {
            if (feed is LegacyFeed)
            {
                this.LogWarning($"Legacy {feed.FeedType} feeds do not support feed cleanup.");
                return;
            }

            if (feed is not IRetentionFeed retFeed)
            {
                this.LogDebug($"No cleanup tasks are defined for the \"{feed.FeedType}\" feed type.");
                return;
            }

            this.LogDebug($"Beginning cleanup for {feed.FeedName} ({feed.FeedType}) feed.");

            // ensure logging is directed to this task (it should be)
            feed.SetLogger(this);

            await DeleteMultipartUploadTempFilesAsync(feed);

            // Purging runs only when replication is active and the period is at least one day; a
            // null or zero period skips it. For a period of 30, the cutoff is the current UTC time
            // minus 30 days.
            if (feed.HasActiveReplicationConfiguration && feed.FeedConfig.DeletionRecordRetentionPeriod is >= 1)
            {
                var cutoff = DateTime.UtcNow.Subtract(TimeSpan.FromDays(feed.FeedConfig.DeletionRecordRetentionPeriod.GetValueOrDefault()));

                this.LogInformation($"Purging replication deletion records created before {cutoff}...");

                // Feeds that are not IPackageFeed have their records purged from the old table.
                await Data.DB.Packages_PurgeDeleteRecordsAsync(
                    Feed_Id: feed.FeedId,
                    Before_Date: cutoff,
                    UseOldTable_Indicator: feed is not IPackageFeed
                );
            }

            // shouldDocker is true when the global RetentionDryRun setting is on or this feed's
            // retention rules are disabled, and it is handed to PerformRetentionAsync.
            var shouldDocker = ProGetConfig.Feeds.RetentionDryRun || !feed.FeedConfig.RetentionRulesEnabled;

            this.LogInformation("Starting feed retention check...");

            var runner = new RetentionRunner(retFeed, this, context.ExecutionId);
            // Copies the runner's status text onto the task each time it changes.
            runner.StatusMessageChanged += (s, e) => this.StatusMessage = runner.StatusMessage;

            await runner.PerformRetentionAsync(shouldDocker, context.CancellationToken);

            this.LogDebug("Feed retention check completed.");

            await retFeed.AfterRetentionCleanupAsync(context.CancellationToken);

            this.LogDebug("Cleanup complete.");
        }
        finally
        {
            // This also runs on the early returns above, so skipped feeds are disposed too.
            feed?.Dispose();
        }
    }

    private async Task DeleteMultipartUploadTempFilesAsync(Feeds.Feed feed)
    {
        // Only asset feeds stored in a local directory can hold part files.
        if (feed is not AssetFeed)
            return;

        if (feed.RawFileSystem is not DirectoryFileSystem dfs)
            return;

        var chunkedUploadsDirPath = Path.Combine(dfs.RootDirectory, ".proget-multipart-uploads");

        if (!Directory.Exists(chunkedUploadsDirPath))
            return;

        // Files are matched by name. For "abc.def.3.part", the greedy first group backtracks to
        // give upload ID "abc.def" and part 3; names that do not match are ignored.
        var uploadPartFilePaths = Directory.EnumerateFiles(chunkedUploadsDirPath, "*.part", SearchOption.TopDirectoryOnly)
            .Select(f => (FilePath: f, Match: UploadPartFileRegex().Match(Path.GetFileName(f))))
            .Where(a => a.Match.Success)
            .Select(a => (a.FilePath, UploadID: a.Match.Groups[1].Value, PartID: int.Parse(a.Match.Groups[2].ValueSpan, System.Globalization.NumberStyles.Integer)))
            .ToList();

        if (uploadPartFilePaths.Count == 0)
            return;

        this.LogInformation("Cleaning up unreferenced upload chunks...");

        var dbUploads = await Data.DB.ChunkedUploads_GetUploadsAsync(feed.FeedId).ConfigureAwait(false);

        // Upload IDs are compared without regard to case, and every part file whose ID is absent
        // from the database is deleted.
        var dbUploadIds = dbUploads.Select(p => p.Upload_Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var (filePath, _, _) in uploadPartFilePaths.Where(u => !dbUploadIds.Contains(u.UploadID)))
        {
            this.LogInformation("Deleting unreferenced partial download file " + Path.GetFileName(filePath) + "...");
            // A failed delete is logged, and the loop moves on to the next file.
            try
            {
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                this.LogError("Unable to delete: " + ex.Message);
            }
        }

        this.LogInformation("Completed cleaning up unreferenced upload chunks.");
    }

    [GeneratedRegex(@"\A(?<1>.+)\.(?<2>[0-9]+)\.part\z", RegexOptions.Singleline | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UploadPartFileRegex();
}

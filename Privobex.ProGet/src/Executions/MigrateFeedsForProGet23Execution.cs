/*
 * Imports legacy package data into the newer storage for every feed that supports it, optionally
 * limited to a named set of feeds. Progress is published through a shared config value that holds
 * "P" plus the execution id while running, then "S" or "E" plus the id when done. Each selected
 * feed is optionally deactivated, imported through its legacy-import interface, reactivated and
 * flagged as migrated in its persisted config. Feeds left out of the selection are flagged as
 * skipped instead. Errors on one feed are logged and recorded, and the loop carries on with the
 * next.
 */
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;

namespace Privobex.ProGet.Executions;

public sealed class MigrateFeedsForProGet23Execution : ManualExecution
{
    [Persistent]
    public string[]? FeedsToMigrate { get; set; }
    [Persistent]
    public bool IgnoreFailedPackages { get; set; }
    [Persistent]
    public bool VerboseLogging { get; set; }
    [Persistent]
    public bool DeactivateFeeds { get; set; } = true;

    public override async Task ExecuteAsync(IManualExecutionContext context)
    {
        var anyErrors = false;
        try
        {
            ProGetConfig.Feeds.ProGet23FeedMigrationState = $"P{context.ExecutionId}";

            // Inactive feeds are included, so feeds that are switched off are migrated too.
            var feeds = await DB.Feeds_GetFeedsAsync(IncludeInactive_Indicator: true);
            foreach (var feedRow in feeds)
            {
                using var feed = Feed.GetFeed(feedRow);
                if (feed is not ILegacyImportableFeed importable)
                {
                    context.Log.LogDebug($"Feed {feed.FeedName} has no legacy data to import; skipping...");
                    continue;
                }

                // A null or empty list selects every importable feed, and names are compared
                // without regard to case.
                if (this.FeedsToMigrate is { Length: > 0 } && !this.FeedsToMigrate.Contains(feedRow.Feed_Name, StringComparer.OrdinalIgnoreCase))
                {
                    context.Log.LogDebug($"Skipping feed {feedRow.Feed_Name}...");
                    feed.FeedConfig.Migration23Skipped = true;
                    // A skipped feed that was never migrated counts as an error, so the final
                    // state becomes "E" even though no import failed.
                    if (feed.FeedConfig.MigratedTo23 != true)
                    {
                        context.Log.LogError($"Feed {feedRow.Feed_Name} must be migrated later.");
                        anyErrors = true;
                    }

                    await DB.Feeds_SetFeedPropertyAsync(feed.FeedId, feedConfig: feed.FeedConfig.SerializeToPersistedObjectXml());

                    continue;
                }

                using var log = context.Log.CreateChildScope(feed.FeedName + " Feed");

                try
                {
                    if (feed.FeedConfig.MigratedTo23 == true)
                    {
                        context.Log.LogInformation($"Feed has already been migrated to ProGet 2023. Remigrating...");
                        // The flag is cleared and saved before importing, so if the import throws,
                        // the feed is not left marked as migrated.
                        feed.FeedConfig.MigratedTo23 = false;
                        await DB.Feeds_SetFeedPropertyAsync(feed.FeedId, feedConfig: feed.FeedConfig.SerializeToPersistedObjectXml());
                    }

                    if (this.DeactivateFeeds)
                    {
                        log.LogDebug("Deactivating feed...");
                        await DB.Feeds_SetFeedPropertyAsync(feed.FeedId, feed_Active: false);
                    }

                    log.LogInformation($"Importing legacy data for {feed.FeedName} ({feed.FeedType}) feed...");
                    feed.SetLogger(log);
                    await importable.ImportLegacyPackageDataAsync(
                        new ImportLegacyPackageDataContext(this.IgnoreFailedPackages, this.VerboseLogging),
                        context.CancellationToken
                    );

                    // This is reached only when the import returns normally; if it throws, control
                    // jumps to the catch and the feed stays inactive.
                    if (this.DeactivateFeeds)
                    {
                        log.LogDebug("Reactivating feed...");
                        await DB.Feeds_SetFeedPropertyAsync(feed.FeedId, feed_Active: true);
                    }

                    log.LogInformation($"Import complete for {feed.FeedName} feed.");
                    feed.FeedConfig.MigratedTo23 = true;
                    feed.FeedConfig.Migration23Skipped = false;
                    await DB.Feeds_SetFeedPropertyAsync(feed.FeedId, feedConfig: feed.FeedConfig.SerializeToPersistedObjectXml());
                }
                catch (Exception ex)
                {
                    anyErrors = true;
                    log.LogError($"Error importing data: {ex}", ex);
                }
            }
        }
        finally
        {
            // This runs even if listing feeds throws, so the state never stays at "P"; an
            // exception escaping the loop still yields "S" unless a per-feed error was recorded
            // first.
            ProGetConfig.Feeds.ProGet23FeedMigrationState = $"{(anyErrors ? "E" : "S")}{context.ExecutionId}";
        }
    }
}

/*
 * Checks one feed's health as a per-feed scheduled task and stores the result. The feed row must
 * exist for the context's FeedId, and the feed object must implement IReindexFeed. A feed whose
 * IntegrityCheck setting is 0 is skipped. Otherwise CheckHealthAsync runs with this task passed
 * in, and the serialized result with its error and warning flags is written back through
 * Feeds_RecordHealthAsync.
 */
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.HealthCheck;
using Privobex.ProGet.ScheduledTasks;
using Privobex.Serialization;

namespace Privobex.ProGet.ScheduledTasks.Feed;

[ScheduledTaskProperties(
    "FeedIntegrity",
    "Checks health of feeds and package compliance.",
    "0 45 1 * * ?",
    ScheduledTaskScope.Feed
)]
public sealed class FeedIntegrityScheduledTask : ScheduledTaskBase
{
    public override async Task ExecuteAsync(ScheduledTaskContext context)
    {
        var feedData = DB.Feeds_GetFeed(context.FeedId) ?? throw new InvalidOperationException($"Feed {context.FeedId} not found");

        // Any feed that does not implement IReindexFeed gets the legacy message and is skipped.
        if (Feeds.Feed.GetFeed(feedData) is not IReindexFeed feed)
        {
            this.LogInformation($"Feed \"{feedData.Feed_Name}\" is a Legacy {feedData.FeedType_Name} feed and does not support integrity checks.");

            return;
        }

        try
        {
            if (feed.FeedConfig.IntegrityCheck is 0)
            {
                this.LogInformation("Feed \"" + feedData.Feed_Name + "\" has disabled integrity checks.");
                return;
            }

            this.LogDebug("Performing integrity check for \"" + feedData.Feed_Name + "\" feed...");

            var result = await feed.CheckHealthAsync(this, context.CancellationToken);

            if (result.ErrorsDetected || result.WarningsDetected)
                this.LogDebug("Issues were reported during integrity check for \"" + feedData.Feed_Name + "\" feed. Logging results...");

            // Health is recorded even when no issues were found, so the stored result always
            // reflects the latest completed check.
            await DB.Feeds_RecordHealthAsync(
                Feed_Id: feed.FeedId,
                LastFeedHealthCheck_Data: Persistence.SerializeToPersistedObjectXml(result),
                LastFeedHealthCheck_ErrorsDetected_Indicator: result.ErrorsDetected,
                LastFeedHealthCheck_WarningsDetected_Indicator: result.WarningsDetected
            );

            this.LogInformation("Feed \"" + feedData.Feed_Name + "\" integrity check complete");
        }
        finally
        {
            feed?.Dispose();
        }
    }
}

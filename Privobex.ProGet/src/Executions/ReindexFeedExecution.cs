/*
 * Reindexes one feed whose type implements IReindexFeed. The persisted DeleteMissing,
 * DeletedCorrupt and Deduplicate options and the log reach the feed through a nested context
 * object. An active feed is switched inactive for the reindex and switched back in finally, even
 * on failure or cancellation. The feed reports its total and current item through the context,
 * which writes the volatile fields that GetProgress reads.
 */
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Executions
{
    public sealed class ReindexFeedExecution : ManualExecution
    {
        /// <summary>
        /// These three fields are written by the context callbacks and read by GetProgress.
        /// </summary>
        private volatile int currentItemIndex;
        private volatile string currentItemName;
        private volatile int totalItems;

        [Persistent]
        public int FeedId { get; set; }
        [Persistent]
        public bool DeleteMissing { get; set; }
        [Persistent]
        public bool DeletedCorrupt { get; set; }
        [Persistent]
        public bool Deduplicate { get; set; }

        public override ActiveExecutionStatus GetProgress()
        {
            var totalItems = this.totalItems;
            // Until the feed reports a positive total, only the starting message is shown.
            if (totalItems <= 0)
                return new ActiveExecutionStatus("Beginning reindex...");

            return new ActiveExecutionStatus(
                status: new OperationStatus(this.currentItemName),
                percentage: 100 * this.currentItemIndex / totalItems
            );
        }

        public override async Task ExecuteAsync(IManualExecutionContext context)
        {
            using var baseFeed = Feeds.Feed.GetFeed(DB.Feeds_GetFeed(feedId: this.FeedId));
            // A null feed also fails this pattern, so the warning then prints with an empty feed
            // type.
            if (baseFeed is not IReindexFeed feed)
            {
                LogSink.LogWarning(context.Log, $"{baseFeed?.FeedType} feeds do not support verification.");
                return;
            }

            feed.SetLogger(context.Log);

            LogSink.LogInformation(context.Log, $"Performing reindex for {feed.FeedType} feed {feed.FeedId}: {feed.FeedName}");

            // The original state is recorded so that only a feed that was active gets reactivated
            // afterwards.
            bool wasActive = (bool)feed.Data.Active_Indicator;
            if (wasActive)
            {
                LogSink.LogInformation(context.Log, "Deactivating feed.");
                await DB.Feeds_SetFeedPropertyAsync(feedId: this.FeedId, feed_Active: false).ConfigureAwait(false);
            }

            try
            {
                await feed.ReindexFeedAsync(new ReindexFeedExecutionContext(this, context.Log), context.CancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if (wasActive)
                {
                    LogSink.LogInformation(context.Log, "Re-activating feed.");
                    await DB.Feeds_SetFeedPropertyAsync(feedId: this.FeedId, feed_Active: true).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The context also implements ILogSink by forwarding to the execution log. Its
        /// DeleteCorrupt property reads the DeletedCorrupt option.
        /// </summary>
        private sealed class ReindexFeedExecutionContext(ReindexFeedExecution execution, ILogSink log) : IReindexFeedExecutionContext, ILogSink
        {
            public bool DeleteMissing => execution.DeleteMissing;
            public bool DeleteCorrupt => execution.DeletedCorrupt;
            public bool Deduplicate => execution.Deduplicate;

            public void ReportTotalItemCount(int packageCount) => execution.totalItems = packageCount;
            public void ReportCurrentItem(int packageIndex, string packageName)
            {
                execution.currentItemIndex = packageIndex;
                execution.currentItemName = packageName;
            }

            public void Log(IMessage message) => log.Log(message);
        }
    }
}

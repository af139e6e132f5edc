using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;

namespace Privobex.ProGet.Executions
{
    public sealed class RunRetentionRulesExecution : ManualExecution
    {
        [Persistent]
        public int FeedId { get; set; }
        [Persistent]
        public bool DryRun { get; set; }

        public override async Task ExecuteAsync(IManualExecutionContext context)
        {
            using var feed = Feed.GetFeed(this.FeedId);
            // A feed without retention support fails the execution rather than ending quietly.
            if (feed is not IRetentionFeed retentionFeed)
                throw new ExecutionFailureException($"Feed {feed.FeedName} does not support retention rules.");

            // Any one of these three forces a dry run: a requested dry run, the global setting, or
            // retention rules not activated on the feed.
            var dryRun = this.DryRun || ProGetConfig.Feeds.RetentionDryRun || !feed.FeedConfig.RetentionRulesEnabled;

            var retentionRunner = new RetentionRunner(retentionFeed, context.Log, context.ExecutionId);
            await retentionRunner.PerformRetentionAsync(dryRun, context.CancellationToken);
        }
    }
}

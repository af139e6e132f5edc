/*
 * Each interval, reads all feed replications and keeps the valid pull configurations, optionally
 * only the one whose id is passed as an int argument. It stamps the last run date and starts one
 * subtask per configured feed. Each subtask builds a replicator and checks the licence and dry-run
 * settings. When GetSyncStateAsync returns true, it records an execution and log scope and hands
 * an ActiveFeedSyncExecution to ExecutionDispatcherRunner.StartDirect. It then waits for that
 * execution's completion event.
 */
using System.ComponentModel;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Service.Executions;
using Privobex.ProGet.Service.Replication;

namespace Privobex.ProGet.Service;

[DisplayName("Feed Replication")]
[Description("Fetches the state of feed replication sources and determines if there have been any updates. If updates are found, a feed replication execution is started.")]
internal sealed class FeedReplicationRunner : ProGetTaskRunner
{
    public override TimeSpan? TimedInterval => new TimeSpan(0, 0, ProGetConfig.Service.FeedReplicationExecuterThrottle);

    protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
        {
            return;
        }

        var replications = await DB.FeedReplications_GetReplicationsAsync();

        foreach (var replication in replications)
        {
            if (replication.Configuration == null)
            {
                this.LogError($"Invalid replication configuration (ID={replication.FeedReplication_Id}).  Cannot deserialize replication configuration.");
                continue;
            }

            if (replication.Configuration.Direction != ReplicationDirection.Pull)
            {
                continue;
            }

            // An int argument limits the run to that replication id; any other argument runs every
            // replication.
            if (arguments is int d && replication.FeedReplication_Id != d)
            {
                continue;
            }

            if (!replication.Configuration.Validate())
            {
                // Validate is called again only to get its message.
                this.LogError($"Invalid replication configuration (ID={replication.FeedReplication_Id}): {replication.Configuration.Validate().Message}");
                continue;
            }

            DB.FeedReplications_SetLastRunDate(replication.FeedReplication_Id);

            // FeedIds and RemoteFeedNames are parallel by index; a null RemoteFeedNames gives
            // every feed a null remoteName. The subtask id is the feed id, which
            // ReplicateFeedAsync reads back through context.Id.
            for (int i = 0; i < replication.Configuration.FeedIds.Length; i++)
            {
                var feed = Feed.GetFeed(replication.Configuration.FeedIds[i])!;
                var remoteName = replication.Configuration.RemoteFeedNames?[i];

                this.StartSubtask(
                    replication.Configuration.FeedIds[i],
                    s => this.ReplicateFeedAsync(s, replication.Configuration, remoteName, replication.FeedReplication_Id),
                    $"Replicating {feed.FeedName} feed...",
                    feed
                );
            }
        }
    }

    private async Task ReplicateFeedAsync(TaskRunnerSubtask<int> context, ReplicationConfiguration config, string? remoteName, int feedReplicationId)
    {
        // Captured first so the execution row and its log scope share one start time.
        var startTime = DateTime.UtcNow;
        using var feed = Feed.GetFeed(context.Id);

        try
        {
            var replicator = FeedReplicator.Create(new FeedReplicatorInput(feed, config, remoteName, feedReplicationId));
            replicator.Verbose = ProGetConfig.Service.FeedReplicationVerboseLogging;

            // Both this check and the dry-run check return after the replicator is built but
            // before any sync call.
            if (!LicensingInformation.IsReplicationInclused)
            {
                context.LogInformation("Feed replication is only supported in ProGet Enterprise or Enterprise trials, so this replication will run in dry run mode.");
                return;
            }

            if (ProGetConfig.Service.FeedReplicationDryRun)
            {
                context.LogInformation("Feed replication is configured in dry run mode, and no content will be pulled or deleted.");
                return;
            }

            // Timeout is in minutes, so a value of 30 cancels the linked token after 30 minutes or
            // when the subtask is cancelled, whichever comes first.
            using var timeout = new CancellationTokenSource(new TimeSpan(0, ProGetConfig.Service.FeedReplicationExecuterTimeout, 0));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, context.CancellationToken);

            if (await replicator.GetSyncStateAsync(linkedCts.Token))
            {
                var execId = (int)(await DB.Executions_CreateExecutionAsync(startTime, "S", "X", null, null, null, feed.FeedId, null, feedReplicationId, null))!;
                var logScopeId = (int)(await DB.Executions_CreateLogScopeAsync(execId, (VarBinaryInput)Array.Empty<byte>(), null, startTime, null))!;
                // Completed by the dispatcher's ExecutionCompleted event; SetResult is queued with
                // Task.Factory.StartNew so this continuation does not run inline on the
                // dispatcher's thread.
                var tcs = new TaskCompletionSource<object?>();
                var exec = new ActiveFeedSyncExecution(
                    execId,
                    logScopeId,
                    replicator,
                    startTime
                );
                exec.ExecutionCompleted += (s, e) =>
                {
                    Task.Factory.StartNew(() => tcs.SetResult(null));
                };
                // First throws when no ExecutionDispatcherRunner is registered, and the catch
                // below logs it; awaiting tcs keeps this subtask alive until the dispatched
                // execution finishes.
                this.Manager.TaskRunners.OfType<ExecutionDispatcherRunner>().First().StartDirect(execId, exec);
                await tcs.Task;
            }
        }
        catch (Exception ex)
        {
            context.LogError("Feed replication failed: " + ex.Message, ex);
        }
    }
}

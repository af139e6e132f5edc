/*
 * Runs every 60 seconds to check outgoing feed replications and start one subtask per replicated
 * feed, recording in a shared static set which feeds last failed. RunAsync reads all replication
 * rows and first builds replicators for the newer package path through GetV3ReplicationsAsync. It
 * then walks each valid outgoing config and starts ReplicatePackageFeedV2Async for non-Docker,
 * non-asset feeds when UseNewPackageReplication is set, or ReplicateFeedAsync for the other feeds.
 * Both subtask methods check licensing and dry-run settings and ask the replicator whether a sync
 * is needed; if so, they create an execution record, hand it to the ExecutionDispatcherRunner and
 * wait for it to finish. The outcome adds the feed to or removes it from the error set, which
 * HasReplicationError reads.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Service.Executions;
using Privobex.ProGet.Service.Replication;

namespace Privobex.ProGet.Service.TaskRunners;

#nullable enable

[DisplayName("Feed Replication")]
[Description("Fetches the state of feed replication sources and determines if there have been any updates. If updates are found, a feed replication execution is started.")]
internal sealed class FeedReplicationRunner : TaskRunnerWithSubtasks<int>
{
    public override TimeSpan TimedInterval => TimeSpan.FromSeconds(60);

    /// <summary>
    /// Feed IDs whose most recent replication attempt failed; the immutable set is swapped
    /// atomically through ImmutableInterlocked, so concurrent subtasks can add and remove IDs
    /// without a lock.
    /// </summary>
    private static ImmutableHashSet<int> feedsWithReplicationErrors = ImmutableHashSet.Create<int>();

    /// <summary>
    /// Volatile.Read picks up the latest set published by another thread; true while any feed is
    /// marked as failed.
    /// </summary>
    public static bool HasReplicationError => !Volatile.Read(in feedsWithReplicationErrors).IsEmpty;

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
            return;

        var configs = await DB.FeedReplications_GetReplicationsAsync();

        // Built before the job filter and validation below, so remote state is checked for every
        // new-style outgoing config even when arguments names a single job.
        var replicationsLookup = await GetV3ReplicationsAsync(configs, cancellationToken);

        var feedsWithReplications = new HashSet<int>();

        foreach (var r in configs)
        {
            if (r.Configuration == null)
            {
                this.LogError($"Invalid replication configuration (ID={r.FeedReplication_Id}). Cannot deserialize replication configuration.");
                continue;
            }

            if (r.Configuration.Direction != ReplicationDirection.Outgoing)
                continue;

            // if a specific job was requested, run that one and ignore all others
            if (arguments is int jobId)
            {
                if (r.FeedReplication_Id != jobId)
                    continue;
            }

            if (!r.Configuration.Validate())
            {
                this.LogError($"Invalid replication configuration (ID={r.FeedReplication_Id}): {r.Configuration.Validate().Message}");
                continue;
            }

            // The last run date is recorded before any subtask starts, whether or not a sync later
            // turns out to be needed.
            DB.FeedReplications_SetLastRunDate(r.FeedReplication_Id);

            // ILookup returns an empty sequence for a missing key, so a config without new-style
            // replicators starts nothing here. The subtask ID is the feed ID, which the subtask
            // reads back as context.Id.
            foreach (var replicator in replicationsLookup[r.FeedReplication_Id])
            {
                this.StartSubtask(replicator.FeedId, subtaskContext => this.ReplicatePackageFeedV2Async(subtaskContext, replicator), "Replicating " + replicator.FeedName + " feed...", replicator.Feed);
                feedsWithReplications.Add(replicator.FeedId);
            }

            for (int i = 0; i < r.Configuration.FeedIds.Length; i++)
            {
                var fid = r.Configuration.FeedIds[i];
                var feed = Privobex.ProGet.Feeds.Feed.GetFeed(fid);

                // With UseNewPackageReplication, only asset and Docker feeds stay on this older
                // path. Example: FeedIds [4, 9] where 9 is a Docker feed starts feed 4 through the
                // lookup above (if the remote has it) and feed 9 here.
                if (r.Configuration.UseNewPackageReplication && feed is not Privobex.ProGet.Feeds.Assets.AssetFeed && feed is not Privobex.ProGet.Feeds.Docker.DockerFeed)
                    continue;

                // RemoteFeedNames is read by the same index as FeedIds; when the array is null,
                // remoteName is null.
                string? remoteName = r.Configuration.RemoteFeedNames?[i];

                feedsWithReplications.Add(fid);

                this.StartSubtask(
                    r.Configuration.FeedIds[i],
                    subtaskContext => this.ReplicateFeedAsync(subtaskContext, r.Configuration, remoteName, r.FeedReplication_Id),
                    "Replicating " + feed.FeedName + " feed...",
                    feed
                );
            }
        }

        // Keeps only errors for feeds a subtask was started for in this run; errors {3, 7} and
        // started feeds {3, 5} leave {3}. After a run limited to one job, only that job's feeds
        // can keep an error.
        ImmutableInterlocked.Update(
            ref feedsWithReplicationErrors,
            errors => errors.Intersect(feedsWithReplications)
        );
    }

    /// <summary>
    /// Builds a replicator for the older path and, when a sync is needed, runs it as a dispatched
    /// execution, then records success or failure for the feed.
    /// </summary>
    private async Task ReplicateFeedAsync(SubtaskContext context, ReplicationConfiguration config, string? remoteName, int feedReplicationId)
    {
        var startTime = DateTime.UtcNow;
        using var feed = Feed.GetFeed(context.Id);

        try
        {
            var replicator = FeedReplicator.Create(
                new FeedReplicatorInput(
                    feed: feed,
                    config: config,
                    remoteFeedName: remoteName,
                    feedReplicationId: feedReplicationId
                )
            );

            replicator.Verbose = ProGetConfig.Service.FeedReplicationVerboseLogging;

            // Returns before the sync-state check, so the feed's entry in the error set is left as
            // it was.
            if (!Privobex.ProGet.Licensing.LicensingInformation.IsReplicationInclused)
            {
                context.LogInformation("Feed replication is only supported in ProGet Enterprise or Enterprise trials, so this replication will run in dry run mode.");
                return;
            }

            if (ProGetConfig.Service.FeedReplicationDryRun)
            {
                context.LogInformation("Feed replication is configured in dry run mode, and no content will be pulled or deleted.");
                return;
            }

            // FeedReplicationExecuterTimeout is in minutes; the linked token cancels on that
            // timeout or when the subtask is cancelled, and is passed only to the sync-state
            // check.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(ProGetConfig.Service.FeedReplicationExecuterTimeout));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, context.CancellationToken);

            bool error = false;
            // When this returns false no execution is created and error stays false, so the feed
            // is cleared from the error set.
            if (await replicator.GetSyncStateAsync(linkedCts.Token))
            {
                // The execution row and its log scope must exist before dispatching, since
                // ActiveFeedSyncExecution is built from both IDs.
                var execId = (int)await DB.Executions_CreateExecutionAsync(
                    started: startTime,
                    ExecutionMode: "S",
                    plan: "X",
                    feedId: feed.FeedId,
                    feedReplicationId: feedReplicationId
                );

                var logScopeId = (int)await DB.Executions_CreateLogScopeAsync(
                    executionId: execId,
                    scopeConfiguration: Array.Empty<byte>(),
                    completed: startTime
                );

                var tcs = new TaskCompletionSource();

                var execution = new ActiveFeedSyncExecution(execId, logScopeId, replicator, startTime);
                // SetResult is pushed onto the thread pool, so the code awaiting tcs.Task resumes
                // there instead of inside the handler that raised ExecutionCompleted.
                execution.ExecutionCompleted += (s, e) => _ = Task.Factory.StartNew(() => tcs.SetResult());

                // First throws if no ExecutionDispatcherRunner is registered; the catch below then
                // marks the feed as failed.
                this.Manager.TaskRunners.OfType<ExecutionDispatcherRunner>().First().StartDirect(execId, execution);
                await tcs.Task;

                // The outcome is read back from the database after completion; only status code E
                // counts as a failure.
                var dbExec = await DB.Executions_GetExecutionAsync(execId);
                if (dbExec.ExecutionStatus_Code == "E")
                    error = true;
            }

            if (error)
                ImmutableInterlocked.Update(ref feedsWithReplicationErrors, errors => errors.Add(context.Id));
            else
                ImmutableInterlocked.Update(ref feedsWithReplicationErrors, errors => errors.Remove(context.Id));
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation from the timeout, marks the feed as failed.
            ImmutableInterlocked.Update(ref feedsWithReplicationErrors, errors => errors.Add(context.Id));

            context.LogError("Feed replication failed: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Same flow as ReplicateFeedAsync, but with a replicator prebuilt by GetV3ReplicationsAsync
    /// that already holds the remote feed's configuration.
    /// </summary>
    private async Task ReplicatePackageFeedV2Async(SubtaskContext context, PackageFeedReplicatorV2 replicator)
    {
        var startTime = DateTime.UtcNow;
        using var feed = Feed.GetFeed(context.Id);

        try
        {
            replicator.Verbose = ProGetConfig.Service.FeedReplicationVerboseLogging;

            if (!Privobex.ProGet.Licensing.LicensingInformation.IsReplicationInclused)
            {
                context.LogInformation("Feed replication is only supported in ProGet Enterprise or Enterprise trials, so this replication will run in dry run mode.");
                return;
            }

            if (ProGetConfig.Service.FeedReplicationDryRun)
            {
                context.LogInformation("Feed replication is configured in dry run mode, and no content will be pulled or deleted.");
                return;
            }

            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(ProGetConfig.Service.FeedReplicationExecuterTimeout));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, context.CancellationToken);

            // With nothing to sync, the remote status is set to true and the method returns before
            // updating the error set, so an earlier failure for this feed stays recorded.
            if (!await replicator.GetSyncStateAsync(linkedCts.Token))
            {
                await replicator.SetRemoteStatusAsync(true, linkedCts.Token);
                return;
            }

            bool error = false;

            var execId = (int)await DB.Executions_CreateExecutionAsync(
                started: startTime,
                ExecutionMode: "S",
                plan: "X",
                feedId: feed.FeedId,
                feedReplicationId: replicator.Config.FeedReplicationId
            );

            var logScopeId = (int)await DB.Executions_CreateLogScopeAsync(
                executionId: execId,
                scopeConfiguration: Array.Empty<byte>(),
                completed: startTime
            );

            var tcs = new TaskCompletionSource();

            var execution = new ActiveFeedSyncExecution(execId, logScopeId, replicator, startTime);
            execution.ExecutionCompleted += (s, e) => _ = Task.Factory.StartNew(() => tcs.SetResult());

            this.Manager.TaskRunners.OfType<ExecutionDispatcherRunner>().First().StartDirect(execId, execution);
            await tcs.Task;

            var dbExec = await DB.Executions_GetExecutionAsync(execId);
            if (dbExec.ExecutionStatus_Code == "E")
                error = true;


            if (error)
                ImmutableInterlocked.Update(ref feedsWithReplicationErrors, errors => errors.Add(context.Id));
            else
                ImmutableInterlocked.Update(ref feedsWithReplicationErrors, errors => errors.Remove(context.Id));
        }
        catch (Exception ex)
        {
            ImmutableInterlocked.Update(ref feedsWithReplicationErrors, errors => errors.Add(context.Id));
            context.LogError("Feed replication failed: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Builds new-style replicators for outgoing configs with UseNewPackageReplication, keyed by
    /// FeedReplicationId so RunAsync can fetch each config's replicators.
    /// </summary>
    private async Task<ILookup<int, PackageFeedReplicatorV2>> GetV3ReplicationsAsync(IList<FeedReplications> configs, CancellationToken cancellationToken)
    {
        var replications = GetCoreAsync(cancellationToken);
        return await replications.ToLookupAsync(r => r.Config.FeedReplicationId, cancellationToken: cancellationToken);

        async IAsyncEnumerable<PackageFeedReplicatorV2> GetCoreAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Configs sharing both RemoteUrl and SyncToken form one group, so two configs pointing
            // at the same server with the same token cost a single CheckRemoteFeedStateAsync call.
            var replicationGroups = configs
                .Where(c => c.Configuration != null && c.Configuration.UseNewPackageReplication && c.Configuration.Direction == ReplicationDirection.Outgoing)
                .GroupBy(c => (c.Configuration.RemoteUrl, c.Configuration.SyncToken));

            foreach (var group in replicationGroups)
            {
                var remoteFeeds = await PackageFeedReplicatorV2.CheckRemoteFeedStateAsync(group.Key.RemoteUrl, group.Key.SyncToken, cancellationToken);

                foreach (var replication in group)
                {
                    // HACK: Don't replicate asset feeds since they already have an existing mechanism that works for auto-creating
                    for (int i = 0; i < replication.Configuration.FeedIds.Length; i++)
                    {
                        var feed = Feed.GetFeed(replication.Configuration.FeedIds[i]);
                        if (feed is Feeds.Docker.DockerFeed or Feeds.Assets.AssetFeed)
                            continue;

                        var replicatorInput = new FeedReplicatorInput(
                            feed: feed,
                            config: replication.Configuration,
                            remoteFeedName: replication.Configuration.RemoteFeedNames?[i],
                            feedReplicationId: replication.FeedReplication_Id
                        );

                        // A local feed with no matching feed on the remote is logged and skipped,
                        // and its feed object is disposed since no replicator will take it.
                        if (!remoteFeeds.TryGetValue(replicatorInput.RemoteFeedName, out var v3Config))
                        {
                            this.LogError($"Feed replication (id={replication.FeedReplication_Id}, feed={feed.FeedName}) does not have a configured feed on remote server.");
                            feed.Dispose();
                            continue;
                        }
                        // The remote configuration is attached before construction, so each
                        // yielded replicator carries it.
                        replicatorInput.V3Config = v3Config;

                        yield return new PackageFeedReplicatorV2(replicatorInput);
                    }
                }
            }
        }
    }
}

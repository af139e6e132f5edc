/*
 * Runs one feed replication through a FeedReplicator and writes results to a log scope the caller
 * created. A background watchdog started by ExecuteAsync polls the replicator's heartbeat; when it
 * goes stale, the watchdog cancels the shared token source and can end the process. On success the
 * feed's last sync date is set to the start time. Exceptions go to the log as errors, and the
 * execution record is always completed, which also stops the watchdog.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Service.Replication;
#nullable enable
namespace Privobex.ProGet.Service.Executions
{
    internal sealed class ActiveFeedSyncExecution : ActiveExecution
    {
        private readonly FeedReplicator? feedReplicator;
        private readonly int executionId;
        private readonly int rootLogScope;
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private readonly DateTime startTime;

        /// <summary>
        /// Volatile because the watchdog loop reads it on another thread while ExecuteAsync sets
        /// it.
        /// </summary>
        private volatile bool completed;

        public ActiveFeedSyncExecution(int executionId, int rootLogScope, FeedReplicator? feedReplicator, DateTime startTime)
        {
            this.feedReplicator = feedReplicator;
            this.executionId = executionId;
            this.rootLogScope = rootLogScope;
            this.startTime = startTime;
        }
        /// <summary>
        /// Throws if the replicator is null.
        /// </summary>
        public override string Description => "Replicating " + this.feedReplicator!.FeedName + " feed...";

        public override async Task ExecuteAsync()
        {
            // The watchdog is not awaited; it ends by itself once completed is set or after it
            // cancels.
            _ = Task.Run(this.CheckTimeoutAsync);

            try
            {
                await this.feedReplicator!.ReplicateAsync(this.executionId, this.rootLogScope, this.cancellationTokenSource.Token);
                // Runs only when replication returns without throwing, and records startTime, not
                // the finish time.
                await DB.Feeds_SetLastSyncDateAsync(this.feedReplicator.FeedId, this.startTime);
            }
            catch (Exception ex)
            {
                // Any exception is written as an error entry in the root scope and not rethrown.
                await DB.Executions_AddLogEntryAsync(this.executionId, this.rootLogScope, (int)MessageLevel.Error, Encoding.UTF8.GetBytes("Unhandled exception: " + ex), DateTime.UtcNow);
            }
            finally
            {
                // Set before the database call, so the watchdog stops polling even if completing
                // the record is slow.
                this.completed = true;
                await DB.Executions_CompleteExecutionAsync(this.executionId, null);
            }
        }

        public override void Cancel() => this.cancellationTokenSource.Cancel();

        public override ActiveExecutionStatus GetStatus() => this.feedReplicator?.GetStatus() ?? new ActiveExecutionStatus();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.feedReplicator?.Dispose();
                this.cancellationTokenSource.Dispose();
            }

            base.Dispose(disposing);
        }

        private async Task CheckTimeoutAsync()
        {
            // A zero or negative timeout turns the watchdog off.
            int timerOutMinutes = ProGetConfig.Service.FeedReplicationTransferTimeout;
            if (timerOutMinutes <= 0)
                return;

            while (!this.completed)
            {
                var lastHeartbeat = this.feedReplicator!.LastHeartBeat;
                // With a timeout of 10 minutes and a last heartbeat 11 minutes ago, the age
                // exceeds the limit and the token is canceled; an already canceled token skips
                // this branch.
                if (DateTime.UtcNow.Subtract(lastHeartbeat) > TimeSpan.FromMinutes(ProGetConfig.Service.FeedReplicationTransferTimeout) && !this.cancellationTokenSource.IsCancellationRequested)
                {
                    this.Cancel();

                    // Waits 10 seconds so the replicator can react to cancellation, then ends the
                    // process at once if the run still has not completed.
                    if (ProGetConfig.Service.CrashServiceOnReplicationTimeout)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(10));
                        if (!this.completed)
                            Environment.FailFast($"Feed replication job (ID={this.executionId}) was stuck and Service.CrashServiceOnReplicationTimeout was set to true.");
                    }

                    return;
                }
                else
                {
                    // Checks the heartbeat every 5 seconds.
                    await Task.Delay(5000);
                }
            }
        }
    }
}

/*
 * Polls the database on a throttled interval, starting pending executions whose start date has
 * passed and cancelling in-memory ones that the database marks as cancelled. currentExecutions
 * maps each execution id to its running ActiveExecution. It is shared by the dispatch loop,
 * StartDirect, status queries and the finishing subtasks, and every access takes a lock on it.
 * Each started execution runs as a subtask through ExecuteAsync, which removes its entry and then
 * raises completion. InitializeAsync prepares the database state before any dispatching.
 */
using System.ComponentModel;
using System.Data;
using Privobex.DbUpdater;
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Service.Executions;
using Privobex.Serialization;

namespace Privobex.ProGet.Service;

[DisplayName("Execution Dispatcher")]
[Description("Monitors the database for pending executions that are ready to run.")]
internal sealed class ExecutionDispatcherRunner : ProGetTaskRunner
{
    /// <summary>
    /// An entry exists only while the execution runs in this process; the dispatch loop uses it to
    /// skip duplicates and to find cancel targets, and subtasks remove entries concurrently, hence
    /// the locking.
    /// </summary>
    private readonly SortedList<int, ActiveExecution> currentExecutions = [];

    /// <summary>
    /// Seconds come from config, so a throttle value of 5 polls every 5 seconds.
    /// </summary>
    public override TimeSpan? TimedInterval => new TimeSpan(0, 0, ProGetConfig.Service.ExecutionDispatcherThrottle);

    /// <summary>
    /// Returns null when the id is not in the map, for example when the execution finished or never
    /// started here; GetStatus is called after the lock is released.
    /// </summary>
    public ActiveExecutionStatus GetExecutionStatus(int executionId)
    {
        ActiveExecution exec;
        lock (this.currentExecutions)
        {
            exec = this.currentExecutions.GetValueOrDefault(executionId);
        }

        return exec?.GetStatus();
    }

    /// <summary>
    /// Lets callers that build their own ActiveExecution skip the database lookup; SortedList.Add
    /// throws if the id is already registered, and the subtask is not started in that case.
    /// </summary>
    public void StartDirect(int executionId, ActiveExecution activeExecution)
    {
        lock (this.currentExecutions)
        {
            this.currentExecutions.Add(executionId, activeExecution);
        }

        this.StartSubtask(
            executionId,
            c => this.ExecuteAsync(executionId, activeExecution, c),
            activeExecution.Description
        );
    }

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Runs only when a Postgres connection string and a migration execution id are both
        // configured; if that execution has state code "X" it is completed and jobs are
        // re-enabled, inside one read-committed transaction.
        if (!string.IsNullOrEmpty(SharedConfig.PostgresConnectionString) && ProGetConfig.Web.PostgresMigrationExecutionId != null)
        {
            using var db = new DB.Context();
            await db.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);
            var exec = await db.Executions_GetExecutionAsync(ProGetConfig.Web.PostgresMigrationExecutionId);

            if (exec?.ExecutionRunState_Code == "X")
            {
                await db.Executions_CompleteExecutionAsync(exec.Execution_Id, null);

                ProGetConfig.Service.DisableApiAndJobs = false;
            }

            await db.CommitTransactionAsync(cancellationToken);
        }

        LogDebug("Checking for orphaned executions...");

        // mark any running executions as failed
        await DB.Executions_FailRunningExecutionsAsync();
    }

    protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
    {
        // Returning here skips both the rebuild triggers and dispatching while jobs are disabled.
        if (ProGetConfig.Service.DisableApiAndJobs)
        {
            return;
        }

        await ExtensionsManager.WaitForInitializationAsync();

        // Each trigger flag queues exactly one execution and is then cleared, so the request is
        // not repeated on later polls.
        if (ProGetConfig.Feeds.TriggerDockerMetadataRebuild)
        {
            await DB.Executions_CreateExecutionAsync(DateTime.UtcNow, "O", null!, "Rebuild Docker Metadata", new RebuildDockerMetadataExecution().SerializeToPersistedObjectXml());
            ProGetConfig.Feeds.TriggerDockerMetadataRebuild = false;
        }

        // Without a base URL the Helm flag stays set and is retried on the next poll.
        if (ProGetConfig.Feeds.TriggerHelmChartMetadataRebuild && !string.IsNullOrEmpty(ProGetConfig.Web.BaseUrl))
        {
            await DB.Executions_CreateExecutionAsync(DateTime.UtcNow, "O", null!, "Rebuild Helm Chart Metadata", new RebuildHelmChartMetadataExecution().SerializeToPersistedObjectXml());
            ProGetConfig.Feeds.TriggerHelmChartMetadataRebuild = false;
        }

        if (ProGetConfig.Feeds.TriggerApkChecksumRebuild)
        {
            await DB.Executions_CreateExecutionAsync(DateTime.UtcNow, "O", null!, "Rebuild APK Checksums", new GenerateApkChecksumsExecution().SerializeToPersistedObjectXml());
            ProGetConfig.Feeds.TriggerApkChecksumRebuild = false;
        }

        this.LogDebug("Checking for executions to dispatch...");

        var executions = await DB.Executions_GetExecutionsForDispatcherAsync();

        foreach (var execInfo in executions)
        {
            // Cancellation reaches only executions held in this instance's map; a failing Cancel
            // is logged so the rest of the list is still processed.
            if (execInfo.ExecutionRunState_Code == "X" && execInfo.CanceledOn_Date != null)
            {
                ActiveExecution? exec;
                lock (this.currentExecutions)
                {
                    exec = this.currentExecutions.GetValueOrDefault(execInfo.Execution_Id);
                }

                try
                {
                    exec?.Cancel();
                }
                catch (Exception ex)
                {
                    LogError($"Could not cancel execution {execInfo.Execution_Id}: {ex.Message}", ex.ToString());
                }

                continue;
            }

            // A due row that is already in the map is skipped, so a row still returned on the next
            // poll is not started twice.
            if (execInfo.ExecutionRunState_Code == "P" && execInfo.Start_Date <= DateTime.UtcNow)
            {
                lock (this.currentExecutions)
                {
                    if (this.currentExecutions.ContainsKey(execInfo.Execution_Id))
                        continue;
                }


                // The execution is marked begun before the instance is built; if building throws,
                // it is completed with "E" rather than left begun.
                await DB.Executions_BeginExecutionAsync(execInfo.Execution_Id);
                ActiveExecution? instance;
                try
                {
                    instance = await ActiveExecution.CreateAsync(execInfo);
                }
                catch (Exception exCreate)
                {
                    this.LogError("Could not initiate execution #" + execInfo.Execution_Id, exCreate.ToString());
                    await DB.Executions_CompleteExecutionAsync(execInfo.Execution_Id, "E");
                    continue;
                }
                // The entry is added before the subtask starts, so the subtask's Remove always
                // finds it.
                lock (this.currentExecutions)
                {
                    this.currentExecutions.Add(execInfo.Execution_Id, instance);
                }

                this.StartSubtask(
                    execInfo.Execution_Id,
                    c => this.ExecuteAsync(execInfo.Execution_Id, instance, c),
                    instance.Description
                );
            }
        }
    }

    /// <summary>
    /// Failures are logged to the subtask and the execution is completed with "E". Dispose and the
    /// completion event swallow their own exceptions, so the map entry is always removed. Removal
    /// happens before RaiseExecutionCompleted, so handlers such as FeedReplicationRunner's run
    /// after the id is gone.
    /// </summary>
    private async Task ExecuteAsync(int id, ActiveExecution exec, TaskRunnerSubtask<int> context)
    {
        try
        {
            await exec.ExecuteAsync();
        }
        catch (Exception ex)
        {
            context.LogError("Unhandled exception: " + ex.Message, ex.ToString());
            await DB.Executions_CompleteExecutionAsync(id, "E");
        }
        finally
        {
            try { exec.Dispose(); } catch { }
            lock (this.currentExecutions)
            {
                this.currentExecutions.Remove(id);
            }
            try { exec.RaiseExecutionCompleted(); } catch { }
        }
    }
}

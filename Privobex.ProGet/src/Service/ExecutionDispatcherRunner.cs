/*
 * Polls the database on a timed interval for executions that are ready, starts each one as a
 * subtask, and tracks the running ones in a shared list keyed by execution id. InitializeAsync may
 * complete a configured Postgres migration execution and turn jobs back on, then fails executions
 * the database still records as running. Each RunAsync pass only cancels executions marked X when
 * API and jobs are disabled. Otherwise it also queues the rebuild executions requested by feed
 * flags and starts pending executions whose start date has passed. ExecuteAsync runs one
 * execution, and its finally block disposes it, drops it from the list and raises its completion
 * event.
 */
using System.ComponentModel;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Configurations;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Service.Executions;
using Privobex.Serialization;
using Privobex.TaskRunners;

namespace Privobex.ProGet.Service;

[DisplayName("Execution Dispatcher")]
[Description("Monitors the database for pending executions that are ready to run.")]
internal sealed class ExecutionDispatcherRunner : ProGetTaskRunner
{
    /// <summary>
    /// Every read and write of this list takes a lock on it, because dispatch passes, StartDirect,
    /// status queries and finishing subtasks may touch it concurrently.
    /// </summary>
    private readonly SortedList<int, ActiveExecution> currentExecutions = [];

    /// <summary>
    /// The throttle setting is in seconds, so a value of 5 gives one dispatch pass every 5 seconds.
    /// </summary>
    public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(ProGetConfig.Service.ExecutionDispatcherThrottle);

    public bool HasStuckExecution()
    {
        lock (this.currentExecutions)
        {
            foreach (var exec in this.currentExecutions.Values)
            {
                // An execution that has never logged (null time) is never counted as stuck.
                // Example: a last message at 10:00 checked at 14:30 is 4.5 hours old, which is
                // over 4, so this returns true.
                if (exec.LastLogMessageTime != null && (DateTime.UtcNow - exec.LastLogMessageTime.GetValueOrDefault()) > TimeSpan.FromHours(4))
                    return true;
            }

            return false;
        }
    }

    public ActiveExecutionStatus? GetExecutionStatus(int executionId)
    {
        ActiveExecution exec;
        lock (currentExecutions)
        {
            exec = this.currentExecutions.GetValueOrDefault(executionId);
        }
        // GetStatus is called outside the lock, so the execution may finish meanwhile. An id that
        // is not tracked gives null.
        return exec?.GetStatus();
    }

    public void StartDirect(int executionId, ActiveExecution activeExecution)
    {
        lock (currentExecutions)
        {
            // SortedList.Add throws on a duplicate id, so in that case the subtask below is never
            // started.
            currentExecutions.Add(executionId, activeExecution);
        }
        this.StartSubtask(executionId, c => this.ExecuteAsync(executionId, activeExecution, c), activeExecution.Description);
    }

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(SharedConfig.PostgresConnectionString))
        {
            if (ProGetConfig.Web.PostgresMigrationExecutionId != null)
            {
                using var context = new DB.Context();

                await context.BeginTransactionAsync(cancellationToken: cancellationToken);

                var execInfo = await context.Executions_GetExecutionAsync(ProGetConfig.Web.PostgresMigrationExecutionId);
                // When the execution is not found, execInfo is null and nothing changes, but the
                // transaction is still committed.
                if (execInfo?.ExecutionRunState_Code == "X")
                {
                    // jobs engine isn't running at this point, so we need to finalize this execution, and enable jobs
                    await context.Executions_CompleteExecutionAsync(execInfo.Execution_Id);
                    ProGetConfig.Service.DisableApiAndJobs = false;
                }

                await context.CommitTransactionAsync(cancellationToken);
            }
        }

        this.LogDebug("Checking for orphaned executions...");
        await DB.Executions_FailRunningExecutionsAsync();
    }

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        // While disabled, no new executions are queued or started. Tracked executions whose state
        // was set to X are only cancelled, and the pass ends.
        if (ProGetConfig.Service.DisableApiAndJobs)
        {
            // cancel pending or running exec if someone set its status to X
            foreach (var execInfo in DB.Executions_GetExecutionsForDispatcher())
            {
                if (execInfo.ExecutionRunState_Code == "X" && execInfo.CanceledOn_Date != null)
                {
                    ActiveExecution? exec;

                    lock (currentExecutions)
                    {
                        exec = this.currentExecutions.GetValueOrDefault(execInfo.Execution_Id);
                    }

                    try
                    {
                        // Ids not running in this process give null and are skipped. A failed
                        // cancel is logged so the loop goes on to the other executions.
                        exec?.Cancel();
                    }
                    catch (Exception ex)
                    {
                        this.LogError("Could not cancel execution " + execInfo.Execution_Id + ": " + ex.Message, ex.ToString());
                    }
                }
            }

            return;
        }

        await ExtensionsManager.WaitForInitializationAsync();

        if (ProGetConfig.Feeds.TriggerDockerMetadataRebuild)
        {
            // Each trigger flag queues one execution, starting now, and is cleared so later passes
            // don't queue it again.
            _ = await DB.Executions_CreateExecutionAsync(DateTime.UtcNow, "O", null, "Rebuild Docker Metadata", new RebuildDockerMetadataExecution().SerializeToPersistedObjectXml());
            ProGetConfig.Feeds.TriggerDockerMetadataRebuild = false;
        }

        // Without a base URL the Helm flag stays set, and the check is repeated on every pass.
        if (ProGetConfig.Feeds.TriggerHelmChartMetadataRebuild && !String.IsNullOrEmpty(ProGetConfig.Web.BaseUrl))
        {
            _ = await DB.Executions_CreateExecutionAsync(DateTime.UtcNow, "O", null, "Rebuild Helm Chart Metadata", new RebuildHelmChartMetadataExecution().SerializeToPersistedObjectXml());
            ProGetConfig.Feeds.TriggerHelmChartMetadataRebuild = false;
        }

        if (ProGetConfig.Feeds.TriggerApkChecksumRebuild)
        {
            _ = await DB.Executions_CreateExecutionAsync(DateTime.UtcNow, "O", null, "Rebuild APK Checksums", new GenerateApkChecksumsExecution().SerializeToPersistedObjectXml());
            ProGetConfig.Feeds.TriggerApkChecksumRebuild = false;
        }

        this.LogDebug("Checking for executions to dispatch...");
        foreach (var execInfo in await DB.Executions_GetExecutionsForDispatcherAsync())
        {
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
                    this.LogError("Could not cancel execution " + execInfo.Execution_Id + ": " + ex.Message, ex.ToString());
                }
            }

            // Pending executions whose start date is still in the future are left for a later
            // pass.
            if (execInfo.ExecutionRunState_Code == "P" && execInfo.Start_Date <= DateTime.UtcNow)
            {
                lock (this.currentExecutions)
                {
                    // The execution is skipped if it is already running, or if a scheduled task
                    // execution of the same type code is running, so only one per type runs at a
                    // time.
                    if (this.currentExecutions.ContainsKey(execInfo.Execution_Id))
                        continue;
                    else if (execInfo.ScheduledTaskType_Code != null && this.currentExecutions.Values.OfType<ActiveScheduledTaskExecution>().Any(a => a.ScheduledTaskTypeCode == execInfo.ScheduledTaskType_Code))
                        continue;
                }

                // The execution is marked begun before the instance is built. If building fails,
                // it is completed with E so it does not stay begun.
                await DB.Executions_BeginExecutionAsync(execInfo.Execution_Id);

                ActiveExecution instance;
                try
                {
                    instance = await ActiveExecution.CreateAsync(execInfo);
                }
                catch (Exception ex)
                {
                    this.LogError("Could not initiate execution #" + execInfo.Execution_Id, ex.ToString());
                    await DB.Executions_CompleteExecutionAsync(execInfo.Execution_Id, "E");
                    continue;
                }

                // The entry is added before the subtask starts, so ExecuteAsync's removal finds it
                // and later passes see it as running.
                lock (this.currentExecutions)
                {
                    this.currentExecutions.Add(execInfo.Execution_Id, instance);
                }

                this.StartSubtask(execInfo.Execution_Id, c => this.ExecuteAsync(execInfo.Execution_Id, instance, c), instance.Description);
            }
        }
    }

    /// <summary>
    /// Only a thrown exception makes this method complete the execution, with E. A normal return
    /// makes no completion call here.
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
            try
            {
                // Exceptions from Dispose and RaiseExecutionCompleted are swallowed so the removal
                // still runs and the finally block never throws.
                exec.Dispose();
            }
            catch
            {
            }

            lock (this.currentExecutions)
            {
                this.currentExecutions.Remove(id);
            }

            try
            {
                // The event is raised after removal, so handlers already get null from
                // GetExecutionStatus for this id.
                exec.RaiseExecutionCompleted();
            }
            catch
            {
            }
        }
    }
}

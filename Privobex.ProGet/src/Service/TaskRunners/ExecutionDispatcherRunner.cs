/*
 * Polls the database every 15 seconds, starting each pending execution whose start time has passed
 * as a subtask keyed by its execution id, and cancelling tracked ones that the database marks with
 * run state X and a cancel date. currentExecutions, guarded by currentExecLock, holds each started
 * instance from just before its subtask starts until ExecuteAsync's finally block removes it.
 * Status lookups, the stuck check and the duplicate-start checks all read that list.
 * InitializeAsync runs before polling to close a recorded Postgres migration execution and to fail
 * orphaned runs. While DisableApiAndJobs is set, a run only cancels executions and starts none.
 */
using System.ComponentModel;
using System.Data;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Service.Executions;
using Privobex.TaskRunners;
using Privobex.Serialization;
using Privobex.Web;
#nullable enable

namespace Privobex.ProGet.Service.TaskRunners;

[DisplayName(Name)]
[Description("Monitors the database for pending executions that are ready to run.")]
internal sealed class ExecutionDispatcherRunner : TaskRunnerWithSubtasks<int>
{
    public const string Name = "Execution Dispatch";

    /// <summary>
    /// Keyed by execution id and touched by the polling loop, StartDirect and finishing subtasks,
    /// so every read and write takes currentExecLock.
    /// </summary>
    private readonly SortedList<int, ActiveExecution> currentExecutions = [];

    private readonly Lock currentExecLock = new();

    public override TimeSpan TimedInterval => new(0, 0, 15);

    public bool HasStuckExecution()
    {
        using (currentExecLock.EnterScope())
        {
            foreach (var e in currentExecutions.Values)
            {
                // An execution that has never logged has no LastLogMessageTime and is never
                // counted as stuck; for example, a last log at 08:00 makes it stuck after 12:00
                // UTC.
                if (e.LastLogMessageTime.HasValue && DateTime.UtcNow.Subtract(e.LastLogMessageTime.Value) > new TimeSpan(4, 0, 0))
                    return true;
            }
        }

        return false;
    }

    public ActiveExecutionStatus? GetExecutionStatus(int executionId)
    {
        ActiveExecution? instance;
        using (currentExecLock.EnterScope())
        {
            instance = currentExecutions.GetValueOrDefault(executionId);
        }

        // GetStatus runs outside the lock, and the result is null once the execution has finished
        // and been removed or was never tracked here.
        return instance?.GetStatus();
    }

    public void StartDirect(int executionId, ActiveExecution activeExecution)
    {
        using (currentExecLock.EnterScope())
        {
            // SortedList.Add throws on a duplicate key, so an id that is already running fails
            // here before a second subtask can start.
            currentExecutions.Add(executionId, activeExecution);
        }

        this.StartSubtask(executionId, c => this.ExecuteAsync(executionId, activeExecution, c), activeExecution.Description, null);
    }

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Handle migration
        if (!string.IsNullOrEmpty(SharedConfig.PostgresConnectionString) && ProGetConfig.Web.PostgresMigrationExecutionId is not null)
        {
            using var context = new Data.DB.Context();
            await context.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);

            if (await context.Executions_GetExecutionAsync(ProGetConfig.Web.PostgresMigrationExecutionId) is { ExecutionRunState_Code: "X" } execInfo)
            {
                await context.Executions_CompleteExecutionAsync(execInfo.Execution_Id, null);
                ProGetConfig.Service.DisableApiAndJobs = false;
            }

            await context.CommitTransactionAsync(cancellationToken);
        }

        this.LogDebug("Checking for orphaned executions...");
        // This runs once before any polling, while currentExecutions is still empty, so no
        // execution the database still shows as running has an instance here to finish it.
        await DB.Executions_FailRunningExecutionsAsync();
    }
    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
        {
            // check for executions to cancel
            foreach (var execInfo in DB.Executions_GetExecutionsForDispatcher())
            {
                if (execInfo.ExecutionRunState_Code == "X" && execInfo.CanceledOn_Date != null)
                {
                    ActiveExecution? instance;

                    using (currentExecLock.EnterScope())
                    {
                        instance = currentExecutions.GetValueOrDefault(execInfo.Execution_Id);
                    }

                    try
                    {
                        if (instance != null)
                        {
                            instance.Cancel();
                        }

                    }
                    catch (Exception ex)
                    {
                        this.LogError($"Could not cancel execution {execInfo.Execution_Id}: {ex.Message}", ex.ToString());
                    }
                }
            }

            return;
        }

        await ExtensionsManager.WaitForInitializationAsync();

        // check Docker metadata
        if (ProGetConfig.Feeds.TriggerDockerMetadataRebuild)
        {
            // The trigger flag is cleared only after the execution row is created, so if creation
            // throws, the flag stays set and the next run tries again.
            await Data.DB.Executions_CreateExecutionAsync(DateTime.UtcNow, "O", null, "Rebuild Docker Metadata", Persistence.SerializeToPersistedObjectXml(new RebuildDockerMetadataExecution()));
            ProGetConfig.Feeds.TriggerDockerMetadataRebuild = false;
        }

        // check Helm metadata
        if (ProGetConfig.Feeds.TriggerHelmChartMetadataRebuild && !string.IsNullOrEmpty(ProGetConfig.Web.BaseUrl))
        {
            // With no BaseUrl the flag stays set and is checked again on every run until one is
            // configured.
            await Data.DB.Executions_CreateExecutionAsync(DateTime.UtcNow, "O", null, "Rebuild Helm Chart Metadata", Persistence.SerializeToPersistedObjectXml(new RebuildHelmChartMetadataExecution()));
            ProGetConfig.Feeds.TriggerHelmChartMetadataRebuild = false;
        }

        // check APK checksums
        if (ProGetConfig.Feeds.TriggerApkChecksumRebuild)
        {
            await DB.Executions_CreateExecutionAsync(DateTime.UtcNow, "O", null, "Rebuild APK Checksums", Persistence.SerializeToPersistedObjectXml(new GenerateApkChecksumsExecution()));
            ProGetConfig.Feeds.TriggerApkChecksumRebuild = false;
        }

        this.LogDebug("Checking for executions to dispatch...");

        var executions = await Data.DB.Executions_GetExecutionsForDispatcherAsync();
        foreach (var execInfo in executions)
        {
            // check to cancel
            if (execInfo.ExecutionRunState_Code == "X" && execInfo.CanceledOn_Date != null)
            {
                ActiveExecution? runningInstance;
                using (currentExecLock.EnterScope())
                {
                    runningInstance = currentExecutions.GetValueOrDefault(execInfo.Execution_Id);
                }
                try
                {
                    runningInstance?.Cancel();
                }
                catch (Exception ex)
                {
                    this.LogError($"Could not cancel execution {execInfo.Execution_Id}: {ex.Message}", ex.ToString());
                }
                continue; //continue to next execution
            }

            // check if need to start
            if (execInfo.ExecutionRunState_Code != "P" || !(execInfo.Start_Date <= DateTime.UtcNow))
                continue;

            using (currentExecLock.EnterScope())
            {
                // An id that is already tracked is still running from an earlier run, so starting
                // it again would duplicate it.
                if (currentExecutions.ContainsKey(execInfo.Execution_Id))
                    continue;

                // At most one scheduled-task execution per task type runs at a time; a second
                // pending one keeps state P and is retried on a later 15-second run.
                if (execInfo.ScheduledTaskType_Code != null && currentExecutions.Values.OfType<ActiveScheduledTaskExecution>().Any(e => e.ScheduledTaskTypeCode == execInfo.ScheduledTaskType_Code))
                    continue;
            }

            // The execution is begun before its instance is built, so a failed CreateAsync must
            // complete it with code E below or it would stay begun with nothing running it.
            await Data.DB.Executions_BeginExecutionAsync(execInfo.Execution_Id);

            ActiveExecution instance;
            try
            {
                instance = await ActiveExecution.CreateAsync(execInfo);
            }
            catch (Exception ex)
            {
                this.LogError("Could not initiate execution #" + execInfo.Execution_Id, ex.ToString());
                await Data.DB.Executions_CompleteExecutionAsync(execInfo.Execution_Id, "E");
                continue;
            }

            using (currentExecLock.EnterScope())
            {
                currentExecutions.Add(execInfo.Execution_Id, instance);
            }

            // The foreach variable is fresh on each iteration, so each lambda keeps its own
            // execInfo and instance.
            this.StartSubtask(execInfo.Execution_Id, c => this.ExecuteAsync(execInfo.Execution_Id, instance, c), instance.Description, null);
        }
    }

    private async Task ExecuteAsync(int id, ActiveExecution exec, SubtaskContext context)
    {
        try
        {
            await exec.ExecuteAsync();
        }
        catch (Exception ex)
        {
            context.LogError("Unhandled exception: " + ex.Message, ex.ToString());
            await Data.DB.Executions_CompleteExecutionAsync(id, "E");
        }
        finally
        {
            try { exec.Dispose(); } catch { }

            using (currentExecLock.EnterScope())
            {
                this.currentExecutions.Remove(id);
            }

            try
            {
                // Completion is raised only after removal, so handlers that call
                // GetExecutionStatus already get null.
                exec.RaiseExecutionCompleted();
            }
            catch { }
        }
    }
}

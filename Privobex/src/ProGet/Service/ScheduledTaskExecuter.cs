/*
 * Runs as a timed executer that, on each tick, makes sure the default scheduled task rows exist in
 * the database, picks the tasks that are due, and runs them one at a time. Each task's class is
 * chosen by its type code. The type map is built once by scanning loaded assemblies. A run opens
 * an execution record and copies the task's log messages into it. While the task runs, its live
 * instance sits in a static map keyed by execution ID, where GetRunningTask can find it. The
 * record is ended in a finally block. On startup, executions still marked running are failed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.ScheduledTasks;

namespace Privobex.ProGet.Service
{
    internal sealed class ScheduledTaskExecuter : TimedExecuter
    {
        /// <summary>
        /// Built on the first read of Value, which happens in the first RunTaskAsync call, not at
        /// type load. Lookups are case-insensitive because of the comparer set in
        /// GetScheduledTasks.
        /// </summary>
        private static readonly Lazy<Dictionary<string, Type>> ScheduledTaskTypes = new Lazy<Dictionary<string, Type>>(GetScheduledTasks);
        /// <summary>
        /// Static, so it is shared by every instance. An entry exists only from just before the
        /// task's ExecuteAsync until its finally block removes it.
        /// </summary>
        private static readonly ConcurrentDictionary<int, ScheduledTaskBase> RunningTasks = new ConcurrentDictionary<int, ScheduledTaskBase>();

        protected override int Throttle => 1000;

        /// <summary>
        /// Returns null when nothing with that execution ID is running, since TryGetValue leaves
        /// the out value at its default.
        /// </summary>
        public static ScheduledTaskBase GetRunningTask(int executionId)
        {
            ScheduledTaskBase value;
            RunningTasks.TryGetValue(executionId, out value);
            return value;
        }

        protected override void OnStarting(EventArgs e)
        {
            // Done before calling the base, so stale running executions are failed before this
            // executer's own startup continues.
            DB.Executions_FailRunningExecutions();
            base.OnStarting(e);
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken, object triggeredArguments)
        {
            this.LogDebug("Checking for scheduled tasks...");

            // Captured once so every task in this tick is judged against the same instant. The
            // frequency check uses UTC, while the time-of-day window uses local time.
            var now = DateTime.UtcNow;
            var localTimeOfDay = now.ToLocalTime().TimeOfDay;

            // Returns the list re-read after any default rows were created, so new tasks can run
            // in this same tick.
            var tasks = await this.EnsureCorrectTasksAsync().ConfigureAwait(false);

            var tasksToRun = tasks
                .Where(t => IsTaskReadyToRun(t, now, localTimeOfDay) && !RunningTasks.ContainsKey(t.ScheduledTask_Id))
                .ToList();

            if (tasksToRun.Count == 0)
            {
                this.LogDebug("No scheduled tasks are ready to run.");
                return;
            }

            if (tasksToRun.Count == 1)
                this.LogDebug("1 scheduled task is ready to run.");
            else
                this.LogDebug(tasksToRun.Count + " scheduled tasks are ready to run.");

            // Task classes are found by scanning loaded assemblies, so extensions are awaited
            // before the first run builds that lazy map.
            await ExtensionsManager.WaitForInitializationAsync().ConfigureAwait(false);

            // Tasks run in sequence, and each await lasts the whole task, so a long task delays
            // the rest of the tick. The catch keeps one failure from stopping the others.
            foreach (var task in tasksToRun)
            {
                try
                {
                    await this.RunScheduledTaskAsync(task).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    this.LogWithDetails(MessageLevel.Error, "Unhandled exception starting execution", ex.ToString());
                }
            }
        }

        internal async Task RunScheduledTaskAsync(ScheduledTasks_Extended task)
        {
            // Creates the execution record and takes its ID from the nullable result.
            // RunImmediately_User is passed through with the start.
            var executionId = (await new DB.Context(false).ScheduledTasks_StartExecutionAsync(task.ScheduledTask_Id, task.RunImmediately_User, null)).Value;
            this.LogInformation("Starting task " + task.ScheduledTaskType_Code + (task.Feed_Id != null ? " (" + task.Feed_Name + ")" : string.Empty) + " exec ID=" + executionId);

            await RunTaskAsync(task, executionId).ConfigureAwait(false);
        }

        /// <summary>
        /// Errors are handled in layers. Exceptions from the task itself are logged through the
        /// task, so they reach the execution log. Failures in lookup or instantiation are written
        /// straight to the database, and if that also fails, both exceptions go to the service log.
        /// The outer finally ends the execution even after the unknown-type early return.
        /// </summary>
        private async Task RunTaskAsync(ScheduledTasks_Extended task, int executionId)
        {
            try
            {
                try
                {
                    Type scheduledTaskType;
                    if (!ScheduledTaskTypes.Value.TryGetValue(task.ScheduledTaskType_Code, out scheduledTaskType))
                    {
                        this.LogWarning("Unknown scheduled task type: " + task.ScheduledTaskType_Code);
                        return;
                    }

                    // Each message becomes an execution log row as UTF-8 bytes; a null message is
                    // stored as an empty string.
                    EventHandler<LogMessageEventArgs> logMessageHandler = (s, e) => DB.Executions_AddLogMessage(executionId, (int)e.Level, PrivobexLib.UTF8Encoding.GetBytes(e.Message ?? string.Empty));
                    // Activator needs a public parameterless constructor. The instance is disposed
                    // after the finally below runs.
                    using (var scheduledTask = (ScheduledTaskBase)Activator.CreateInstance(scheduledTaskType))
                    {
                        scheduledTask.MessageLogged += logMessageHandler;

                        // Registered before execution starts so GetRunningTask can see the task
                        // for its whole run.
                        RunningTasks[executionId] = scheduledTask;

                        try
                        {
                            await scheduledTask.ExecuteAsync(new ScheduledTaskContext(task)).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // Logged while the handler is still attached, so the exception text
                            // lands in the execution log.
                            scheduledTask.Log(MessageLevel.Error, "Unhandled exception: " + ex.ToString());
                        }
                        finally
                        {
                            // Detached before the instance is disposed, so no later messages are
                            // written for this execution.
                            scheduledTask.MessageLogged -= logMessageHandler;

                            ScheduledTaskBase removedTask;
                            RunningTasks.TryRemove(executionId, out removedTask);
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        await new DB.Context(false).Executions_AddLogMessageAsync(executionId, (int)MessageLevel.Error, PrivobexLib.UTF8Encoding.GetBytes("Unhandled exception: " + ex.ToString())).ConfigureAwait(false);
                    }
                    catch (Exception ex2)
                    {
                        this.LogWithDetails(MessageLevel.Error, "Unhandled exception: " + ex.Message, ex + Environment.NewLine + ex2);
                    }
                }
            }
            finally
            {
                try
                {
                    await new DB.Context(false).Executions_EndExecutionAsync(executionId).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    this.LogWithDetails(MessageLevel.Error, "Unhandled exception ending execution " + executionId, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Reads the saved tasks, feeds and connectors in one context and creates any default task
        /// row that is missing. A match is a case-insensitive type code plus the same feed or
        /// connector ID where one applies. The list is re-read only when something was created.
        /// </summary>
        private async Task<IList<ScheduledTasks_Extended>> EnsureCorrectTasksAsync()
        {
            this.LogDebug("Ensuring that all required scheduled tasks are configured...");

            using (var context = new DB.Context())
            {
                // Get current tasks
                var savedTasks = await context.ScheduledTasks_GetScheduledTasksAsync().ConfigureAwait(false);

                var feeds = await context.Feeds_GetFeedsAsync(true).ConfigureAwait(false);
                var connectors = await context.Connectors_GetConnectorsAsync().ConfigureAwait(false);

                bool anyTaskCreated = false;

                // Create missing ExecutionLogRetention
                if (!savedTasks.Any(t => string.Equals(t.ScheduledTaskType_Code, "ExecutionLogRetention", StringComparison.OrdinalIgnoreCase)))
                {
                    this.LogDebug($"Creating missing {"ExecutionLogRetention"} task...");
                    // TimeSpan.FromHours(7).TotalMinutes is 420.0, passed as the int 420.
                    await context.ScheduledTasks_CreateScheduledTaskAsync("ExecutionLogRetention", 24, 60, ((int)TimeSpan.FromHours(7).TotalMinutes), true, null, null, null).ConfigureAwait(false);
                    anyTaskCreated = true;
                }

                // Create missing VulnerabilityDownloader
                if (!savedTasks.Any(t => string.Equals(t.ScheduledTaskType_Code, "VulnerabilityDownloader", StringComparison.OrdinalIgnoreCase)))
                {
                    this.LogDebug($"Creating missing {"VulnerabilityDownloader"} task...");
                    await context.ScheduledTasks_CreateScheduledTaskAsync("VulnerabilityDownloader", 24, 120, ((int)TimeSpan.FromHours(7).TotalMinutes), true, null, null, null).ConfigureAwait(false);
                    anyTaskCreated = true;
                }

                // Every feed gets a FeedCleanup task. Maven feeds also get BuildMavenFeedIndex.
                foreach (var feed in feeds)
                {
                    // Create missing FeedCleanup
                    if (!savedTasks.Any(t => t.Feed_Id == feed.Feed_Id && string.Equals(t.ScheduledTaskType_Code, "FeedCleanup", StringComparison.OrdinalIgnoreCase)))
                    {
                        this.LogDebug($"Creating missing {"FeedCleanup"} task for {feed.Feed_Name} feed...");
                        await context.ScheduledTasks_CreateScheduledTaskAsync("FeedCleanup", 24, 120, ((int)TimeSpan.FromHours(7).TotalMinutes), true, feed.Feed_Id, null, null).ConfigureAwait(false);
                        anyTaskCreated = true;
                    }

                    // Create missing BuildMavenFeedIndex
                    if (string.Equals(feed.FeedType_Name, FeedTypes.Maven, StringComparison.OrdinalIgnoreCase) && !savedTasks.Any(t => t.Feed_Id == feed.Feed_Id && string.Equals(t.ScheduledTaskType_Code, "BuildMavenFeedIndex", StringComparison.OrdinalIgnoreCase)))
                    {
                        this.LogDebug($"Creating missing {"BuildMavenFeedIndex"} task for {feed.Feed_Name} feed...");
                        await context.ScheduledTasks_CreateScheduledTaskAsync("BuildMavenFeedIndex", 24, 120, ((int)TimeSpan.FromHours(7).TotalMinutes), true, feed.Feed_Id, null, null).ConfigureAwait(false);
                        anyTaskCreated = true;
                    }
                }

                // npm connectors get both a full and an incremental index task; Maven connectors
                // get only a full one.
                foreach (var connector in connectors)
                {
                    if (string.Equals(connector.FeedType_Name, FeedTypes.Npm, StringComparison.OrdinalIgnoreCase))
                    {
                        // Create missing FullNpmConnectorIndex
                        if (!savedTasks.Any(t => t.Connector_Id == connector.Connector_Id && string.Equals(t.ScheduledTaskType_Code, "FullNpmConnectorIndex", StringComparison.OrdinalIgnoreCase)))
                        {
                            this.LogDebug($"Creating missing {"FullNpmConnectorIndex"} task for {connector.Connector_Url} connector...");
                            // 24 * 7 gives 168, a weekly frequency, against 24 for the incremental
                            // task.
                            await context.ScheduledTasks_CreateScheduledTaskAsync("FullNpmConnectorIndex", 24 * 7, 0, ((int)TimeSpan.FromHours(7).TotalMinutes), true, null, connector.Connector_Id, null).ConfigureAwait(false);
                            anyTaskCreated = true;
                        }

                        // Create missing IncrementalNpmConnectorIndex
                        if (!savedTasks.Any(t => t.Connector_Id == connector.Connector_Id && string.Equals(t.ScheduledTaskType_Code, "IncrementalNpmConnectorIndex", StringComparison.OrdinalIgnoreCase)))
                        {
                            this.LogDebug($"Creating missing {"IncrementalNpmConnectorIndex"} task for {connector.Connector_Url} connector...");
                            await context.ScheduledTasks_CreateScheduledTaskAsync("IncrementalNpmConnectorIndex", 24, 0, ((int)TimeSpan.FromHours(7).TotalMinutes), true, null, connector.Connector_Id, null).ConfigureAwait(false);
                            anyTaskCreated = true;
                        }
                    }

                    // Create missing FullMavenConnectorIndex
                    if (string.Equals(connector.FeedType_Name, FeedTypes.Maven, StringComparison.OrdinalIgnoreCase) && !savedTasks.Any(t => t.Connector_Id == connector.Connector_Id && string.Equals(t.ScheduledTaskType_Code, "FullMavenConnectorIndex", StringComparison.OrdinalIgnoreCase)))
                    {
                        this.LogDebug($"Creating missing {"FullMavenConnectorIndex"} task for {connector.Connector_Url} connector...");
                        await context.ScheduledTasks_CreateScheduledTaskAsync("FullMavenConnectorIndex", 24 * 7, 0, ((int)TimeSpan.FromHours(7).TotalMinutes), true, null, connector.Connector_Id, null).ConfigureAwait(false);
                        anyTaskCreated = true;
                    }
                }

                // Re-reading gives the new rows with their database values, such as IDs, rather
                // than only the list read earlier.
                if (anyTaskCreated)
                {
                    this.LogDebug("Scheduled tasks updated.");
                    return await context.ScheduledTasks_GetScheduledTasksAsync().ConfigureAwait(false);
                }
                else
                {
                    this.LogDebug("Scheduled task configuration is correct.");
                    return savedTasks;
                }
            }
        }

        /// <summary>
        /// The checks run in order: flags, then the run-now request, then frequency, then the time
        /// window. Active_Indicator must be exactly true, so null counts as inactive.
        /// Feed_Active_Indicator blocks only when it is false, so a task with no feed (null)
        /// passes.
        /// </summary>
        private static bool IsTaskReadyToRun(ScheduledTasks_Extended task, DateTime utcNow, TimeSpan localTimeOfDay)
        {
            if (task.Active_Indicator != true)
                return false;
            if (task.Feed_Active_Indicator == false)
                return false;
            if (task.Running_Indicator == true)
                return false;

            // A run-now request skips both the frequency check and the time window.
            if (!string.IsNullOrWhiteSpace(task.RunImmediately_User))
                return true;

            if (task.LastStart_Date != null)
            {
                // Example: Frequency_Hours 24 and a last start 20 hours ago gives 20 < 24, so the
                // task is not ready. A task that has never run skips this check.
                if ((utcNow - task.LastStart_Date.Value).TotalHours < task.Frequency_Hours)
                    return false;
            }

            // Equal start and end minutes mean there is no window, so the task can run at any time
            // of day.
            if (task.StartTimeOfDay_Minutes == task.EndTimeOfDay_Minutes)
                return true;

            int time = (int)localTimeOfDay.TotalMinutes;
            if (task.StartTimeOfDay_Minutes < task.EndTimeOfDay_Minutes)
            {
                // Example: start 60 and end 420 allow local times from 01:00 up to but not
                // including 07:00.
                return time >= task.StartTimeOfDay_Minutes && time < task.EndTimeOfDay_Minutes;
            }
            else
            {
                // A start after the end wraps past midnight. Example: start 1320 and end 120 allow
                // 22:00 through 01:59.
                return time >= task.StartTimeOfDay_Minutes || time < task.EndTimeOfDay_Minutes;
            }
        }
        /// <summary>
        /// Dynamic assemblies are skipped because GetExportedTypes does not support them. Only
        /// public, concrete ScheduledTaskBase subclasses with the attribute and a non-blank code
        /// are kept.
        /// </summary>
        private static Dictionary<string, Type> GetScheduledTasks()
        {
            var tasks = AppDomain.CurrentDomain.GetAssemblies()
                .Where(asm => !asm.IsDynamic)
                .SelectMany(asm => asm.GetExportedTypes())
                .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(ScheduledTaskBase)))
                .Select(t => new { Type = t, Props = t.GetCustomAttribute<ScheduledTaskPropertiesAttribute>() })
                .Where(a => a.Props != null && !string.IsNullOrWhiteSpace(a.Props.ScheduledTaskTypeCode))
                .Select(a => new KeyValuePair<string, Type>(a.Props.ScheduledTaskTypeCode, a.Type))
                .ToList();

            var dictionary = new Dictionary<string, Type>(tasks.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var task in tasks)
            {
                // The indexer overwrites instead of throwing, so when two types share a code
                // (ignoring case), the last one scanned wins.
                dictionary[task.Key] = task.Value;
            }

            return dictionary;
        }
    }
}

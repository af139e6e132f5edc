/*
 * Runs as a periodic service task that turns configured scheduled jobs into concrete executions.
 * Each pass first calls EnsureCorrectTasksAsync, which adds any missing default rows inside one
 * database transaction: global maintenance jobs, per-feed jobs and per-connector jobs. It then
 * checks every task whose type code is recognised with GetNextRunTime and records an execution for
 * each task that is due. TimedInterval sets how often the runner runs and is also the look-ahead
 * window in GetNextRunTime, so each fire time falls within the pass just before it.
 */
using System.ComponentModel;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.ScheduledTasks.Maven;
using Quartz;
using Quartz.Spi;

namespace Privobex.ProGet.Service;

[DisplayName("Scheduled Job Dispatcher")]
[Description("Creates executions for scheduled jobs based on each job's configured schedule.")]
internal sealed class ScheduledJobDispatchRunner : ProGetTaskRunner
{
    /// <summary>
    /// The same value is the look-ahead window in GetNextRunTime, so a cron fire up to 1000 seconds
    /// (about 16.7 minutes) away gets its execution on this pass.
    /// </summary>
    public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(1000);
    public override TimeSpan StartupDelay => TimeSpan.Zero;

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        // Returning here also skips EnsureCorrectTasksAsync, so no missing task rows are created
        // while this setting is on.
        if (ProGetConfig.Service.DisableApiAndJobs)
            return;

        this.LogDebug("Checking for scheduled jobs...");
        var tasks = await this.EnsureCorrectTasksAsync();

        // Type codes are matched without regard to case, so a stored "packageanalyzer" still
        // counts; tasks with unknown codes are skipped and never dispatched.
        var jobTypes = ScheduledTaskTypes.GetValues().ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var task in tasks)
        {
            if (!jobTypes.Contains(task.ScheduledTaskType_Code))
                continue;

            var runTime = this.GetNextRunTime(task);
            if (runTime == null)
                continue;

            this.LogDebug($"Scheduled job #{task.ScheduledTask_Id} ready to run at {runTime}.");
            // The execution is stamped with the future fire time in UTC rather than the current
            // time, and it carries the task's feed and connector ids so the run is tied to them.
            var executionId = await DB.Executions_CreateExecutionAsync((DateTime)runTime.Value.UtcDateTime, "T", ScheduledTask_Id: task.ScheduledTask_Id, Feed_Id: task.Feed_Id, Connector_Id: task.Connector_Id);
            this.LogDebug($"Execution (id={executionId}) created for scheduled job #{task.ScheduledTask_Id}.");
        }
    }

    private DateTimeOffset? GetNextRunTime(ScheduledTasks_Extended task)
    {
        // disabled
        if (!task.Active_Indicator)
            return null;

        // disabled because the feed is disabled
        if ((bool?)task.Feed_Active_Indicator == false && task.Feed_Id != null)
            return null;

        // already queued
        if (task.LastExecution_RunState_Code is "X" or "P")
            return null;

        // Quartz cron expressions begin with a seconds field, so "0 0 2 * * ?" fires daily at
        // 02:00:00. A malformed expression makes the builder throw, and because nothing here
        // catches it, the remaining tasks in this pass are not dispatched.
        var quartzSchedule = TriggerBuilder.Create().WithCronSchedule(task.CronExpression_Text).Build();

        // prevent duplicate run if within a minute
        if (task.LastExecution_Start_Date != null)
        {
            // The stored start date is marked as UTC before comparison. If the last execution
            // started 30 seconds ago, the task is skipped even when its cron is due again.
            var lastRun = new DateTimeOffset(task.LastExecution_Start_Date.Value.SetKind(DateTimeKind.Utc));
            if (DateTimeOffset.UtcNow - lastRun < TimeSpan.FromMinutes(1))
                return null;
        }

        // The trigger was built without an explicit start time, so the first fire time is computed
        // from now; with a null calendar and a count of 1 the list holds at most one entry and is
        // empty when the cron never fires again.
        var runTimes = TriggerUtils.ComputeFireTimes((IOperableTrigger)quartzSchedule, null, 1);
        if (runTimes.Count == 0)
            return null;

        var nextRun = runTimes[0];
        var taskInterval = this.TimedInterval ?? TimeSpan.FromSeconds(1000);
        var nextCheck = DateTimeOffset.UtcNow + taskInterval;

        // Example: now 01:50:00, next fire 02:00:00 is 600 s away, which is under 1000 s, so it is
        // returned; a fire at 02:30:00 is 2400 s away and returns null, leaving it for a later
        // pass.
        if (nextRun < nextCheck)
            return nextRun;

        return null;
    }
    /// <summary>
    /// Feeds and connectors are read before the transaction opens. Existence checks run against the
    /// task list read once at the start, matching the type code (case-insensitive) plus, where
    /// relevant, the feed or connector id.
    /// </summary>
    private async Task<IList<ScheduledTasks_Extended>> EnsureCorrectTasksAsync()
    {
        this.LogDebug("Ensuring that all required scheduled jobs are configured...");

        var feeds = await DB.Feeds_GetFeedsAsync(true);
        var connectors = await DB.Connectors_GetConnectorsAsync();

        using var context = new DB.Context();
        context.BeginTransaction();

        var allTasks = await context.ScheduledTasks_GetScheduledTasksAsync().ConfigureAwait(false);

        var updatedDB = false;

        // Global jobs are identified by type code alone, so a matching row with any feed or
        // connector id satisfies the check.
        if (!allTasks.Any(t => string.Equals(t.ScheduledTaskType_Code, "PackageAnalyzer", StringComparison.OrdinalIgnoreCase)))
        {
            this.LogDebug("Creating missing PackageAnalyzer task...");
            await context.ScheduledTasks_CreateScheduledTaskAsync(
                "PackageAnalyzer",
                "0 0 2 * * ?",
                true,
                null,
                null,
                null
            ).ConfigureAwait(false);
            updatedDB = true;
        }

        if (!allTasks.Any(t => string.Equals(t.ScheduledTaskType_Code, "ExecutionLogRetention", StringComparison.OrdinalIgnoreCase)))
        {
            this.LogDebug("Creating missing ExecutionLogRetention task...");
            await context.ScheduledTasks_CreateScheduledTaskAsync(
                "ExecutionLogRetention",
                "0 0 1 * * ?",
                true,
                null,
                null,
                null
            ).ConfigureAwait(false);
            updatedDB = true;
        }

        if (!allTasks.Any(t => string.Equals(t.ScheduledTaskType_Code, "VulnerabilityDownloader", StringComparison.OrdinalIgnoreCase)))
        {
            this.LogDebug("Creating missing VulnerabilityDownloader task...");
            await context.ScheduledTasks_CreateScheduledTaskAsync(
                "VulnerabilityDownloader",
                "0 0 1 * * ?",
                true,
                null,
                null,
                null
            ).ConfigureAwait(false);
            updatedDB = true;
        }

        if (!allTasks.Any(t => string.Equals(t.ScheduledTaskType_Code, "DockerGarbageCollection", StringComparison.OrdinalIgnoreCase)))
        {
            this.LogDebug("Creating missing DockerGarbageCollection task...");
            await context.ScheduledTasks_CreateScheduledTaskAsync(
                "DockerGarbageCollection",
                "0 0 0 * * ?",
                true,
                null,
                null,
                null
            ).ConfigureAwait(false);
            updatedDB = true;
        }

        foreach (var feed in feeds)
        {
            // Each feed, disabled ones included given the true argument above, gets its own
            // FeedCleanup task running daily at midnight.
            if (!allTasks.Any(t => t.Feed_Id == feed.Feed_Id && string.Equals(t.ScheduledTaskType_Code, "FeedCleanup", StringComparison.OrdinalIgnoreCase)))
            {
                this.LogDebug($"Creating missing {"FeedCleanup"} task for {feed.Feed_Name} feed...");
                await context.ScheduledTasks_CreateScheduledTaskAsync(
                    "FeedCleanup",
                    "0 0 0 * * ?",
                    true,
                    feed.Feed_Id,
                    null,
                    null
                ).ConfigureAwait(false);
                updatedDB = true;
            }

            var feedType = FeedTypes.ToFeedType(feed.FeedType_Name);
            // `is` binds tighter than `&&`, so this reads as (Maven or Puma) and no index task
            // exists yet for this feed.
            if (feedType is FeedType.Maven or FeedType.Puma && !allTasks.Any(t => t.Feed_Id == feed.Feed_Id && string.Equals(t.ScheduledTaskType_Code, "BuildMavenFeedIndex", StringComparison.OrdinalIgnoreCase)))
            {
                this.LogDebug($"Creating missing {"BuildMavenFeedIndex"} task for {feed.Feed_Name} feed...");
                await context.ScheduledTasks_CreateScheduledTaskAsync(
                    "BuildMavenFeedIndex",
                    "0 0 2 * * ?",
                    true,
                    feed.Feed_Id,
                    null,
                    null
                ).ConfigureAwait(false);
                updatedDB = true;
            }
        }

        foreach (var connector in connectors)
        {
            // ensure connector-specific scheduled tasks

            var feedType = FeedTypes.ToFeedType(connector.FeedType_Name);

            if (feedType is FeedType.Maven or FeedType.Puma && !allTasks.Any(t => t.Connector_Id == connector.Connector_Id && string.Equals(t.ScheduledTaskType_Code, "FullMavenConnectorIndex", StringComparison.OrdinalIgnoreCase)))
            {
                this.LogDebug($"Creating missing {"FullMavenConnectorIndex"} task for {connector.Connector_Url} connector...");
                // Creation is delegated with the shared context, so the new row belongs to the
                // same transaction; `continue` skips the Debian check, which could not match this
                // feed type anyway.
                FullMavenConnectorIndexScheduledTask.CreateTask(connector, context);
                updatedDB = true;
                continue;
            }

            if (feedType == FeedType.Debian && !allTasks.Any(t => t.Connector_Id == connector.Connector_Id && string.Equals(t.ScheduledTaskType_Code, "DebianConnectorCleanup", StringComparison.OrdinalIgnoreCase)))
            {
                this.LogDebug($"Creating missing {"DebianConnectorCleanup"} task for {connector.Connector_Url} connector...");
                // Debian connectors get a weekly cleanup at midnight each Sunday.
                await context.ScheduledTasks_CreateScheduledTaskAsync(
                    "DebianConnectorCleanup",
                    "0 0 0 ? * SUN",
                    true,
                    null,
                    connector.Connector_Id,
                    null
                ).ConfigureAwait(false);
                updatedDB = true;
                continue;
            }
        }

        // When nothing was created, the list read inside the transaction is returned without a
        // commit, and the context is disposed on return.
        if (!updatedDB)
        {
            this.LogDebug("Scheduled job configuration is correct.");
            return allTasks;
        }

        this.LogDebug("Scheduled jobs updated.");

        // Re-reading before the commit returns the new rows with their ids, so they are checked
        // for dispatch in this same pass.
        var updatedTasks = await context.ScheduledTasks_GetScheduledTasksAsync().ConfigureAwait(false);
        context.CommitTransaction();
        return updatedTasks;
    }
}

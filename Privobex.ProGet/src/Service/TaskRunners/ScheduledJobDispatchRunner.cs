/*
 * Each pass, unless API and jobs are disabled, first creates any missing scheduled task rows and
 * then turns due tasks into executions. Every type that carries ScheduledTaskPropertiesAttribute
 * gets one global row, one row per feed, or one row per connector, depending on its scope. The
 * rows are created in one transaction and then re-read. For each row of a known type,
 * GetNextRunTime finds the cron schedule's next fire time. An execution dated at that time is
 * created only if it falls inside the look-ahead window, which is the same TimedInterval the
 * runner exposes.
 */
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.ScheduledTasks;
using Quartz;
using Quartz.Spi;

namespace Privobex.ProGet.Service.TaskRunners;

[DisplayName(Name)]
[Description("Creates executions for scheduled jobs based on each job's configured schedule.")]
internal sealed class ScheduledJobDispatchRunner : TaskRunner
{
    public const string Name = "Scheduled Job Dispatch";

    /// <summary>
    /// 1,000 seconds is 16 min 40 s. GetNextRunTime also uses this value as the window for deciding
    /// which fire times are due.
    /// </summary>
    public override TimeSpan TimedInterval => TimeSpan.FromSeconds(1_000);
    public override TimeSpan StartupDelay => TimeSpan.Zero;

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
            return;

        this.LogDebug("Checking for scheduled jobs...");

        // Runs before dispatch, so rows created in this pass are in the returned list and can be
        // dispatched in the same pass.
        var tasks = await EnsureCorrectTasksAsync();
        // Type codes are compared case-insensitively. Rows whose type is not among the known
        // values are skipped below.
        var taskTypes = ScheduledTaskTypes.GetValues().ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var task in tasks)
        {
            if (!taskTypes.Contains(task.ScheduledTaskType_Code))
                continue;

            var nextRunTime = this.GetNextRunTime(task);
            if (nextRunTime == null)
                continue;

            this.LogDebug($"Scheduled job #{task.ScheduledTask_Id} ready to run at {nextRunTime}.");

            // The execution is dated at the upcoming fire time in UTC, which can be up to
            // TimedInterval after now. It carries the task, feed and connector ids of the row.
            var execId = (await DB.Executions_CreateExecutionAsync(
                nextRunTime.Value.UtcDateTime,
                "T",
                null,
                null,
                null,
                task.ScheduledTask_Id,
                task.Feed_Id,
                task.Connector_Id,
                null,
                null
            )).Value;

            this.LogDebug($"Execution (id={execId}) created for scheduled job #{task.ScheduledTask_Id}.");
        }
    }

    private DateTimeOffset? GetNextRunTime(ScheduledTasks_Extended task)
    {
        // A row yields no run time when it is inactive, or its feed is explicitly inactive, or its
        // last execution's run state is "X" or "P". A null feed indicator does not block.
        if (!task.Active_Indicator)
            return null;

        if (task.Feed_Active_Indicator == false)
            return null;

        if (task.LastExecution_RunState_Code is "X" or "P")
            return null;

        ITrigger trigger = TriggerBuilder.Create()
            .WithCronSchedule(task.CronExpression_Text)
            .Build();

        // Skips rows whose last execution started under a minute ago. For example, a start 30 s
        // ago gives null even if the cron fires now.
        if (task.LastExecution_Start_Date.HasValue)
        {
            DateTimeOffset lastRun = new DateTimeOffset(task.LastExecution_Start_Date.Value.SetKind(DateTimeKind.Utc));
            TimeSpan timeSinceLastRun = DateTimeOffset.UtcNow - lastRun;

            if (timeSinceLastRun < TimeSpan.FromMinutes(1))
                return null;
        }

        // With no calendar and a count of 1, the list holds at most the first upcoming fire time.
        // An empty list means the schedule never fires again.
        var fireTimes = TriggerUtils.ComputeFireTimes((IOperableTrigger)trigger, null, 1);
        if (fireTimes.Count == 0)
            return null;

        var nextRun = fireTimes[0];

        // Example: now 10:00:00 gives a cutoff of 10:16:40. A fire time of 10:10 is returned, but
        // 10:30 gives null and is picked up on a later pass.
        var threshold = this.TimedInterval;
        var now = DateTimeOffset.UtcNow;
        var nextRunTime = now + threshold;

        if (nextRun < nextRunTime)
            return nextRun;

        return null;
    }

    /// <summary>
    /// Returns every scheduled task row, creating missing ones first. Presence is judged against
    /// the rows read at the start, through CheckForMissing.
    /// </summary>
    private async Task<IList<ScheduledTasks_Extended>> EnsureCorrectTasksAsync()
    {
        this.LogDebug("Ensuring that all required scheduled jobs are configured...");

        var allFeeds = await DB.Feeds_GetFeedsAsync(true);
        var allConnectors = await DB.Connectors_GetConnectorsAsync(null);
        bool updated = false;
        using var db = new DB.Context();

        db.BeginTransaction();
        var allTasks = await db.ScheduledTasks_GetScheduledTasksAsync().ConfigureAwait(false);

        foreach (var (taskTypeCode, taskType) in ScheduledTaskBase.ScheduledTaskTypes.Value)
        {
            var properties = taskType.GetCustomAttribute<ScheduledTaskPropertiesAttribute>();
            if (properties == null)
                continue;

            // A global type is created only when no row of that type exists at all, since
            // CheckForMissing is given no feed or connector id.
            if (properties.Scope == ScheduledTaskScope.Global && CheckForMissing(taskTypeCode))
            {
                this.LogDebug("Creating missing " + taskTypeCode + " task...");

                await db.ScheduledTasks_CreateScheduledTaskAsync(
                    properties.ScheduledTaskTypeCode,
                    properties.DefaultCronExpression,
                    !properties.InactiveByDefault,
                    null,
                    null,
                    null
                ).ConfigureAwait(false);
                updated = true;
            }
            else if (properties.Scope == ScheduledTaskScope.Feed)
            {
                foreach (var feed in allFeeds)
                {
                    if (!CheckForMissing(taskTypeCode, feedId: feed.Feed_Id))
                        continue;

                    // The feed-type filter runs after the presence check. For example, with
                    // RestrictToFeedType "npm", a feed of any other type gets no row.
                    if (properties.RestrictToFeedType != null && properties.RestrictToFeedType != feed.FeedType_Name)
                        continue;

                    this.LogDebug($"Creating missing {properties.ScheduledTaskTypeCode} task for {feed.Feed_Name} feed...");

                    await db.ScheduledTasks_CreateScheduledTaskAsync(
                        properties.ScheduledTaskTypeCode,
                        properties.DefaultCronExpression,
                        !properties.InactiveByDefault,
                        feed.Feed_Id,
                        null,
                        null
                    ).ConfigureAwait(false);
                    updated = true;
                }
            }
            else if (properties.Scope == ScheduledTaskScope.Connector)
            {
                foreach (var connector in allConnectors)
                {
                    if (!CheckForMissing(taskTypeCode, connectorId: connector.Connector_Id))
                        continue;

                    // Connectors are filtered by their own FeedType_Name, the same way feeds are.
                    if (properties.RestrictToFeedType != null && properties.RestrictToFeedType != connector.FeedType_Name)
                        continue;

                    this.LogDebug($"Creating missing {properties.ScheduledTaskTypeCode} task for {connector.Connector_Name} connector...");

                    await db.ScheduledTasks_CreateScheduledTaskAsync(
                        properties.ScheduledTaskTypeCode,
                        properties.DefaultCronExpression,
                        !properties.InactiveByDefault,
                        null,
                        connector.Connector_Id,
                        null
                    ).ConfigureAwait(false);
                    updated = true;
                }
            }
        }

        // When nothing was created, the list read at the start is returned as is.
        if (!updated)
        {
            this.LogDebug("Scheduled job configuration is correct.");
            return allTasks;
        }

        this.LogDebug("Scheduled jobs updated.");
        // Re-reads inside the transaction before committing, so the returned list includes the new
        // rows.
        var updatedTasks = await db.ScheduledTasks_GetScheduledTasksAsync().ConfigureAwait(false);
        db.CommitTransaction();
        return updatedTasks;

        // Returns true when no row matches the type code, case-insensitively, and the given ids. A
        // null id matches any value. For example, a feed-scoped type with a row for feed 3 counts
        // as missing for feed 4.
        bool CheckForMissing(string taskTypeCode, int? feedId = null, int? connectorId = null)
            => !allTasks.Any(t => string.Equals(t.ScheduledTaskType_Code, taskTypeCode, StringComparison.OrdinalIgnoreCase)
                && (feedId == null || t.Feed_Id == feedId)
                && (connectorId == null || t.Connector_Id == connectorId)
            );
    }
}

/*
 * Two system-scoped scheduled tasks. The cleanup task deletes old executions for every scheduled
 * task and for each feed that Feeds_GetFeedsAsync returns for YNIndicator.Yes. It then trims
 * several log tables by count and vacuums Postgres tables when Postgres is enabled. It emails
 * users whose personal API keys are expiring, or logs the keys instead, and hands the rest to the
 * notifier. Finally it recalculates feed sizes and invalidates the cached configuration. The
 * second task downloads vulnerability and malicious-package data files unless in high-availability
 * mode, then assesses vulnerabilities, logging rather than rethrowing any failure except
 * cancellation.
 */
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DatabaseMan;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Notifiers;
using Privobex.ProGet.Service.TaskRunners;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.Web.Security;
using Markdig;

namespace Privobex.ProGet.ScheduledTasks.General;

[ScheduledTaskProperties(
    "ExecutionLogRetention",
    "Performs various system cleanup including execution logs and old log messages.",
    "0 0 1 * * ?",
    ScheduledTaskScope.System
)]
public sealed partial class SystemCleanupScheduledTask : ScheduledTaskBase
{
    /// <summary>
    /// Wraps a list of API keys so NotifierMan can dispatch them as one activity; FeedId is null
    /// because the activity is not tied to any feed.
    /// </summary>
    private record ApiKeyActivity(IList<Data.Tables.ApiKeys> ApiKeys) : IApiKeyActivity
    {
        FeedId? IActivity.FeedId => null;
    }

    public override async Task ExecuteAsync(ScheduledTaskContext context)
    {
        // Passed as the row limit of the query whose results are protected from deletion, so it
        // acts as the count of executions to keep per task or feed.
        var removeLogsCount = ProGetConfig.Retention.KeepLatestExecutionCount;

        // Cutoff for age-based purging; with a KeepExecutionPeriod of 30, anything that started
        // more than 30 days before now is a candidate.
        var startingDate = DateTime.UtcNow.AddDays(-ProGetConfig.Retention.KeepExecutionPeriod);
        this.LogDebug($"Purging executions from before {startingDate.ToLocalTime()}, but always retain latest {removeLogsCount} executions.");

        using var db = new DB.Context();

        var tasks = await db.ScheduledTasks_GetScheduledTasksAsync();
        foreach (var scheduledTask in tasks)
        {
            // The IDs returned by the count-limited query form the protected set. An execution is
            // deleted only if it is both older than the cutoff and absent from this set, so a task
            // with 50 old executions and a limit of 10 keeps up to 10 of them.
            var recentExecutions = (await db.Executions_GetExecutionsAsync(removeLogsCount, scheduledTaskId: scheduledTask.ScheduledTask_Id))
                .Select(e => e.Execution_Id)
                .ToSortedSet();

            var execOrphans = new List<int>();
            var oldExecs = await db.Executions_GetExecutionsAsync(scheduledTaskId: scheduledTask.ScheduledTask_Id);
            foreach (var t in oldExecs)
            {
                if ((t.Start_Date < startingDate) && !recentExecutions.Contains(t.Execution_Id))
                    execOrphans.Add(t.Execution_Id);
            }
            // Deletion runs in ascending ID order.
            execOrphans.Sort();

            this.LogDebug($"Found {execOrphans.Count} executions to purge for task #{scheduledTask.ScheduledTask_Id}.");

            foreach (var execId in execOrphans)
            {
                this.LogDebug($"Deleting execution #{execId}...");
                await db.Executions_DeleteExecutionAsync(execId);
            }
        }

        var feeds = await db.Feeds_GetFeedsAsync(YNIndicator.Yes);
        foreach (var feed in feeds)
        {
            // Same keep-or-delete rule as for tasks, but both queries are restricted to executions
            // with status code "S" for this feed.
            var recentExecutions = (await db.Executions_GetExecutionsAsync(removeLogsCount, statusCode_lisp: "S", feedId: feed.Feed_Id))
                .Select(e => e.Execution_Id)
                .ToSortedSet();

            var feedOrphans = new List<int>();
            var oldExecs = await db.Executions_GetExecutionsAsync(statusCode_lisp: "S", feedId: feed.Feed_Id);
            foreach (var t in oldExecs)
            {
                if ((t.Start_Date < startingDate) && !recentExecutions.Contains(t.Execution_Id))
                    feedOrphans.Add(t.Execution_Id);
            }
            feedOrphans.Sort();

            this.LogDebug($"Found {feedOrphans.Count} feed replication executions to purge for feed {feed.Feed_Name}.");

            foreach (var execId in feedOrphans)
            {
                this.LogDebug($"Deleting execution #{execId}...");
                await db.Executions_DeleteExecutionAsync(execId);
            }
        }

        this.LogDebug("Purging entries from the global log messages table...");
        // Each purge receives its own retention count from configuration.
        await db.LogMessages_PurgeOldMessagesAsync(ProGetConfig.Retention.KeepLogMessageCount);

        this.LogDebug("Purging entries from the notifications table...");
        await db.Notifications_PurgeOldNotificationsAsync(ProGetConfig.Retention.KeepNotificationCount);

        this.LogDebug("Purging entries from the notifier dispatch results table...");
        await db.Notifiers_PurgeOldDispatchResultsAsync(ProGetConfig.Retention.KeepDispatchResultCount);

        this.LogDebug("Purging entries from the API key access logs table...");
        await db.ApiKeys_PurgeAccessLogsAsync(ProGetConfig.Retention.KeepApiAccessLogCount);

        if (SharedConfig.PostgresEnabled)
            await this.PostgresCleanupAsync(context);

        this.LogDebug("Notifying Personal API Keys that are about to expire...");
        var smtpConfigured = ProGetConfig.Smtp.IsConfigured();
        if (!smtpConfigured)
            this.LogWarning("SMTP is not configured; cannot send email notifications.  See log output for expiring keys.");

        // A key is grouped under the user it impersonates when its configuration is valid and
        // names one. Invalid configurations and keys without a user both fall under "System", as
        // would a user actually named "System".
        var keysByUser = (await DB.ApiKeys_GetApiKeysAsync())
            .ApiKeys
            .GroupBy(k => k.ApiKey_Configuration.IsValid ? k.ApiKey_Configuration.Value?.ImpersonateUser ?? "System" : "System");

        // Collects system keys ordered by expiration; keys of users who cannot be emailed are
        // appended below, so the final list is only partly ordered.
        var systemApiKeys = keysByUser
            .Where(k => k.Key == "System")
            .SelectMany(k => k)
            .OrderBy(k => k.Expiration_Date)
            .ToList();

        // Selects only users with at least one key in the window from 7 days ago to 14 days ahead.
        // For example, a key that expired 3 days ago or expires in 10 days qualifies, while one
        // expiring in 20 days does not.
        foreach (var userKeys in keysByUser.Where(k => k.Key != "System" && k.Any(a => a.Expiration_Date is DateTime x && DateTime.UtcNow.AddDays(-7) < x && x < DateTime.UtcNow.AddDays(14))))
        {
            var user = WebSecurity.GetUser(userKeys.Key);

            // An unknown user or one without an email address has all of their keys added to the
            // system list, including keys outside the window.
            if (string.IsNullOrWhiteSpace(user?.EmailAddress))
            {
                systemApiKeys.AddRange(userKeys);
                continue;
            }

            var message = new StringBuilder();
            message.AppendLine("The following API Keys are expiring soon:");
            message.AppendLine();

            foreach (var key in userKeys)
            {
                // Only keys inside the same window are listed in the email, even though the user
                // may own others.
                if (key.Expiration_Date is DateTime x && DateTime.UtcNow.AddDays(-7) < x && x < DateTime.UtcNow.AddDays(14))
                {
                    // Days truncates the span, so a key due in 3 days 20 hours shows "3 days", and
                    // a key that has already expired shows a negative or zero count.
                    var expiration = key.Expiration_Date is not null ? (key.Expiration_Date.Value - DateTime.Now).Days + " days" : "Never Expires";
                    var name = key.ApiKey_Name ?? $"(id={key.ApiKey_Id})";
                    message.AppendLine($"* {expiration} -- {name} (last used {key.LastUsed_Date:yyyy/MM/dd})");
                }
            }

            if (smtpConfigured)
            {
                using var client = ProGetConfig.Smtp.CreateClient();
                using var m = ProGetConfig.Smtp.CreateMessage();

                m.Subject = "API Keys are Expiring Soon";
                m.To.Add(user.EmailAddress);

                // The message is written as Markdown and sent as both a plain-text view and an
                // HTML view.
                m.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(Markdown.ToPlainText(message.ToString()), new ContentType("text/plain")));
                m.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(Markdown.ToHtml(message.ToString()), new ContentType("text/html")));

                await client.SendMailAsync(m, context.CancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Without SMTP the same Markdown text goes to the log so administrators can still
                // see the expiring keys.
                this.LogWarning($"Keys expiring for {user.Name}:\n\n{message}");
            }
        }

        // Every collected key that has an expiration date is dispatched, with no expiry-window
        // filter at this step.
        await NotifierMan.DispatchNotificationsAsync(new ApiKeyActivity([.. systemApiKeys.Where(k => k.Expiration_Date.HasValue)]));

        this.LogDebug("Recalculating feed sizes...");
        await db.Feeds_RecalculateSizesAsync();

        // Cache invalidation comes last, after all database changes made by this run.
        ProGetConfig.InvalidateCache();
    }

    /// <summary>
    /// Runs VACUUM ANALYZE on each table that <see cref="Filter"/> selects.
    /// </summary>
    private async Task PostgresCleanupAsync(ScheduledTaskContext context)
    {
        // A null result yields an empty sequence, so nothing is vacuumed.
        var info = await GetDatabaseInfoAsync(context.CancellationToken);
        foreach (var table in info?.TableStats.Where(Filter) ?? [])
        {
            this.LogDebug($"Vacuuming and analyzing {table.Name}...");
            await VacuumAndAnalyzeAsync(table.Name);
        }
    }

    /// <summary>
    /// Selects a table when bloat is at least 0.1, or when its latest analyze or latest vacuum,
    /// manual or automatic, is missing or at least 7 days old. For example, bloat 0.05, analyzed 2
    /// days ago and auto-vacuumed 8 days ago returns true because of the vacuum age.
    /// </summary>
    internal static bool Filter(PostgresTableStats table)
    {
        if (table.Bloat >= 0.1)
            return true;

        var t = DateTime.UtcNow;

        var lastAnalyze = Max(table.LastAnalyze, table.LastAutoAnalyze);
        if (lastAnalyze == null || (t.Subtract(lastAnalyze.Value) >= TimeSpan.FromDays(7)))
            return true;

        var lastVacuum = Max(table.LastVacuum, table.LastAutoVacuum);
        if (lastVacuum == null || (t.Subtract(lastVacuum.Value) >= TimeSpan.FromDays(7)))
            return true;

        return false;
    }
    /// <summary>
    /// Null counts as DateTime's default value, so any set date beats null. Both null returns null,
    /// and equal values return b.
    /// </summary>
    internal static DateTime? Max(DateTime? a, DateTime? b) => a.GetValueOrDefault() > b.GetValueOrDefault() ? a : b;
}

[ScheduledTaskProperties(
    "VulnerabilityDownloader",
    "Downloads new vulnerability definitions from Privobex Security Labs.",
    "0 0 1 * * ?",
    ScheduledTaskScope.System
)]
public sealed class VulnerabilityDatabaseUpdateScheduledTask : ScheduledTaskBase
{
    public override async Task ExecuteAsync(ScheduledTaskContext context)
    {
        try
        {
            var path = ProGetConfig.Storage.LocalStoragePath;
            // A relative or blank storage path stops the task before any download.
            if (string.IsNullOrWhiteSpace(path) || !IO.PathEx.IsPathRooted(path))
            {
                this.LogWarning("Storage.LocalStoragePath is not configured; cannot update malicious package definitions.");
                return;
            }

            // In high-availability mode the downloads are skipped here, but the assessment below
            // still runs.
            if (ProGetConfig.Service.HighAvailabilityMode)
            {
                this.LogInformation("ProGet is configured as a cluster; vulnerabilities and malicious packages will be updated on a per-node basis using the \"Local Data File Updater\" task runner.");
            }
            else
            {
                this.LogDebug("Downloading latest vulnerability definitions from Privobex Security Labs...");
                await LocalDatabaseUpdateTaskRunner.UpdateVulnerabilitiesDatafileAsync(this, context.CancellationToken);
                this.LogInformation("Definitions downloaded.");

                this.LogDebug("Downloading latest malicious packages definitions from Privobex Security Labs...");
                await LocalDatabaseUpdateTaskRunner.UpdateMaliciousPackagesDatafileAsync(this, context.CancellationToken);
                this.LogInformation("Malicious packages datafile updated.");
            }

            this.LogDebug("Automatically assessing vulnerabilities...");
            VulnerabilityMan.AssessVulnerabilities(this, context.CancellationToken);
            this.LogInformation("Vulnerabilities assessed.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates to the caller. Other errors are logged as message and full
            // text with a network hint, and the task ends without rethrowing.
            this.LogError(ex.Message);
            this.LogError(ex.ToString());
            this.LogInformation("If the above error is network-related, make sure your server has access to download files from \"https://cdn.privobex.com/");
        }
    }
}

/*
 * Writes a database backup to the configured backup folder on a schedule, then prunes older
 * backups. ExecuteAsync streams the dump into a temporary file and gives it its timestamped .ahbak
 * name only after the dump reports success, so a half-written dump never carries the final name.
 * Retention then runs PerformRetention over the same folder. Any exception from the backup, the
 * move or the retention step reaches the outer handlers, which log it and set the task inactive
 * through the local DisableJob.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Data;
using Privobex.IO;
using Privobex.ProGet.Data;
using Microsoft.Data.SqlClient;

namespace Privobex.ProGet.ScheduledTasks.General;

[ScheduledTaskProperties(
    "DatabaseBackup",
    "Saves a backup of the ProGet database on a regular schedule.",
    "0 0 4 * * ?",
    ScheduledTaskScope.System,
    InactiveByDefault = true
)]
public sealed partial class BackupDatabaseScheduledTask : ScheduledTaskBase
{
    public override async Task ExecuteAsync(ScheduledTaskContext context)
    {
        try
        {
            // The backup folder is a service setting; the file name is built from the local time,
            // e.g. ProGetDatabaseBackup_20240102_040000.ahbak.
            string backupDirectory = ProGetConfig.Service.DatabaseBackupDirectory;
            DateTime backupTime = DateTime.Now;
            string backupPath =
                Path.Combine(
                    backupDirectory,
                    $"ProGetDatabaseBackup_{backupTime:yyyyMMdd_HHmmss}.ahbak"
                );

            // A GUID name in the same folder avoids clashing with another run and keeps the later
            // move inside one directory.
            string tempPath = Path.Combine(backupDirectory, Guid.NewGuid().ToString() + ".tmp");
            try
            {
                Privobex.Diagnostics.LogSink.LogInformation(
                    this,
                    "Saving a backup of the ProGet database to file " + backupPath + "...");
                using (FileStream fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                {
                    // A nonzero return counts as failure, and the throw lands in the catch below,
                    // which removes the partial temp file; the stream is closed at the end of this
                    // using block, before the move.
                    if (await Data.Embedded.EmbeddedDatabaseMan.BackupDatabaseAsync(fileStream, m => this.LogDebug(m)) != 0)
                        throw new InvalidOperationException("pg_dump failed.");
                }
                Privobex.Diagnostics.LogSink.LogInformation(
                    this,
                    "Moving " + tempPath + " to " + backupPath + "...");
                // The two-argument File.Move throws if the target already exists, which happens if
                // two runs start within the same second, since the name only has second precision.
                System.IO.File.Move(tempPath, backupPath);
            }
            catch (Exception)
            {
                try
                {
                    // Errors from deleting the temp file are swallowed so they cannot hide the
                    // original exception, which is rethrown below.
                    System.IO.File.Delete(tempPath);
                }
                catch
                {
                }
                throw;
            }

            // A count of zero or less turns retention off and keeps every backup.
            if (ProGetConfig.Retention.KeepDatabaseBackupCount > 0)
                PerformRetention(backupDirectory, ProGetConfig.Retention.KeepDatabaseBackupCount);
        }
        catch (SqlException sqlEx) when (sqlEx.Number == 926)
        {
            LogSink.LogError(
                this,
                "Script execution failed. " + sqlEx.Message);
            DisableJob();
        }
        catch (SqlException sqlEx) when (sqlEx.Number == 5011)
        {
            LogSink.LogError(
                this,
                "Script execution failed. " + sqlEx.Message);
            DisableJob();
        }
        catch (SqlException sqlEx) when (sqlEx.Number == 916)
        {
            LogSink.LogError(
                this,
                "Script execution failed. " + sqlEx.Message);
            DisableJob();
        }
        catch (Exception ex)
        {
            // Every other exception, including a failed move or retention step, is handled the
            // same way, so one failed run leaves the task inactive.
            LogSink.LogError(
                this,
                "Script execution failed. " + ex.Message);
            DisableJob();
        }

        // Local function that captures context; it rewrites the task record with its current cron
        // text and an inactive flag, so only the active flag changes.
        void DisableJob()
        {
            Privobex.Diagnostics.LogSink.LogDebug(this, "Disabling job...");
            int? id = context.Data.ScheduledTask_Id;
            string text = context.Data.CronExpression_Text;
            YNIndicator? isActiveIndicator = (YNIndicator)false;
            DB.ScheduledTasks_UpdateScheduledTask(id, text, isActiveIndicator);
            Privobex.Diagnostics.LogSink.LogDebug(
                this,
                "Scheduled Task has been set to Inactive");
        }
    }

    /// <summary>
    /// Only files whose names end in the backup pattern are counted, so other .ahbak files in the
    /// folder are left alone.
    /// </summary>
    private void PerformRetention(string backupDirectory, int keepCount)
    {
        List<string> filenames = new List<string>();
        foreach (string backupPath in Directory.EnumerateFiles(backupDirectory, "*.ahbak"))
        {
            string filename = Path.GetFileName(backupPath);
            if (BackupFileRegex().IsMatch(filename))
                filenames.Add(filename);
        }

        if (filenames.Count > keepCount)
        {
            // The names share a fixed prefix and a zero-padded yyyyMMdd_HHmmss stamp, so sorting
            // them as strings puts them oldest first.
            filenames.Sort();
            // Drops the newest keepCount names, leaving only those to delete; for example, 5 files
            // with keepCount 3 gives RemoveRange(2, 3), so the two oldest are deleted.
            filenames.RemoveRange(filenames.Count - keepCount, keepCount);
            foreach (string filename in filenames)
            {
                string backupPath = Path.Combine(backupDirectory, filename);
                Privobex.Diagnostics.LogSink.LogInformation(
                    this,
                    "Removing old backup file " + backupPath + "...");
                System.IO.File.Delete(backupPath);
            }
        }
    }

    /// <summary>
    /// Matches the name ExecuteAsync builds, with 8 date digits and 6 time digits, anchored at the
    /// end of the string by \z.
    /// </summary>
    [GeneratedRegex(@"ProGetDatabaseBackup_[0-9]{8}_[0-9]{6}\.ahbak\z")]
    private static partial Regex BackupFileRegex();
}

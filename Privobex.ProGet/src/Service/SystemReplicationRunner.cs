/*
 * Timed runner that checks for system replication changes and, when any are found, runs a
 * replication execution. It returns early when jobs are disabled or when incoming replication is
 * not explicitly false. It records the sync date, then asks SystemReplicator whether anything
 * changed. If so, it creates execution and log-scope records, runs the replication, and stores the
 * status message and execution id in configuration. Finally it completes the execution with a
 * success or error code.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Service.Replication;

namespace Privobex.ProGet.Service;

[DisplayName("System Replication")]
[Description("Fetches the state for the system replication sources and determines if there have been any updates. If updates are found, a system replication execution is started.")]
internal sealed class SystemReplicationRunner : ProGetTaskRunner
{
    /// <summary>
    /// The run interval is read from configuration in seconds each time it is queried.
    /// </summary>
    public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(ProGetConfig.Replication.SystemReplicationExecuterThrottle);

    protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
            return;

        // Only an explicit false continues; both null and true end the run here.
        if (ProGetConfig.Replication.IncomingReplication != false)
            return;

        // Without the replication license the run still proceeds, and the dry-run warning below is
        // also logged.
        if (!LicensingInformation.IsReplicationInclused)
            this.LogInformation("Feed replication is only supported in ProGet Enterprise or Enterprise trials, so this replication will run in dry run mode.");

        var startTime = DateTime.UtcNow;
        // The sync date is recorded before the change check, so it updates even when the check
        // fails or finds nothing.
        ProGetConfig.Replication.LastSyncDate = startTime;

        if (ProGetConfig.Replication.DryRun || !LicensingInformation.IsReplicationInclused)
        {
            this.LogWarning("System replication is configured in dry run mode, and no content will be pulled or deleted.");
        }

        var replicator = new SystemReplicator();

        this.LogInformation("System replication checking for changes...");
        bool replicate = false;
        try
        {
            // If the check throws, replicate stays false, so after the error is recorded the run
            // also logs "No changes found".
            replicate = await replicator.GetSyncStateAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            ProGetConfig.Replication.LastSyncStatus = "Error: " + ex.Message;
            this.LogError("An error occurred during system replication. " + ex.Message, ex);
        }

        if (replicate)
        {
            this.LogDebug("Replicating system changes...");
            // The execution id links the log scope created next and is stored as the last
            // execution id for status display.
            var execId = (await DB.Executions_CreateExecutionAsync(startTime, "V", "X")).Value;
            int logScopeId = (await DB.Executions_CreateLogScopeAsync(execId, Array.Empty<byte>(), startTime: startTime)).Value;

            ProGetConfig.Replication.LastExecutionId = execId;
            ProGetConfig.Replication.LastSyncStatus = "Executing";

            bool success = true;

            // A null message from the replicator is stored as "Success". The returned status flag,
            // not the message, decides the completion code.
            try
            {
                (bool status, string message) = await replicator.ReplicateAsync(execId, logScopeId, startTime, cancellationToken);
                ProGetConfig.Replication.LastSyncStatus = message ?? "Success";
                success = status;
            }
            catch (Exception ex)
            {
                ProGetConfig.Replication.LastSyncStatus = "Error: " + ex.Message;
                this.LogError("An error occurred during system replication. " + ex.Message, ex);
                success = false;
            }
            finally
            {
                // Completing in finally closes the execution record even when replication throws,
                // with the code chosen from success.
                await DB.Executions_CompleteExecutionAsync(execId, success ? "S" : "E");
                this.LogInformation("System replication complete");
            }
        }
        else
        {
            this.LogInformation("No changes found");
        }
    }
}

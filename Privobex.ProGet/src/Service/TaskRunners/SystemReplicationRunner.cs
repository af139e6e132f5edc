/*
 * Hourly, when jobs are enabled and the incoming replication setting allows, stamps the last sync
 * date and asks SystemReplicator whether anything changed. If so, it creates an execution and a
 * log scope, runs ReplicateAsync with both ids, and completes the execution.
 * ProGetConfig.Replication.LastSyncStatus records each outcome: an error message, then
 * "Executing", then the replicator's status or "Success".
 */
using System.ComponentModel;
using System.Threading;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.ScheduledTasks;
using Privobex.ProGet.Service.Replication;
using Quartz;

namespace Privobex.ProGet.Service.TaskRunners;

[DisplayName("System Replication")]
[Description("Fetches the state for the system replication sources and determines if there have been any updates. If updates are found, a system replication execution is started.")]
internal sealed class SystemReplicationRunner : TaskRunner
{
    public override TimeSpan TimedInterval => TimeSpan.FromMinutes(60);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
            return;

        if (ProGetConfig.Replication.IncomingReplication != false)
            return;

        // The run still proceeds when replication is not licensed; only a message is logged.
        if (!LicensingInformation.IsReplicationInclused)
            this.LogInformation("Feed replication is only supported in ProGet Enterprise or Enterprise trials, so this replication will run in dry run mode.");

        // The same timestamp is used as the last sync date, the execution date and the log scope
        // start.
        var startTime = DateTime.UtcNow;

        ProGetConfig.Replication.LastSyncDate = startTime;

        if (ProGetConfig.Replication.DryRun || !LicensingInformation.IsReplicationInclused)
            this.LogWarning("System replication is configured in dry run mode, and no content will be pulled or deleted.");

        var replicator = new SystemReplicator();
        this.LogInformation("System replication checking for changes...");

        // Stays false when GetSyncStateAsync throws. That error is logged and stored, and the run
        // then ends on the "No changes found" branch.
        var replicate = false;
        try
        {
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
            var execId = (await DB.Executions_CreateExecutionAsync(
                startTime,
                "V",
                "X",
                null,
                null,
                null,
                null,
                null,
                null,
                null
            )).Value;

            // Creates a log scope for the new execution with an empty byte array. Its id, not the
            // execution id, is passed second to ReplicateAsync.
            var executionId =
              (await DB.Executions_CreateLogScopeAsync(
                  execId,
                  Array.Empty<byte>(),
                  null,
                  startTime,
                  null
              ))!.Value;

            ProGetConfig.Replication.LastExecutionId = execId;
            ProGetConfig.Replication.LastSyncStatus = "Executing";

            var success = true;
            try
            {
                (bool s, string? status) response = await replicator.ReplicateAsync(execId, executionId, startTime, cancellationToken);
                // A null status becomes "Success" even when the returned flag is false.
                ProGetConfig.Replication.LastSyncStatus = response.status ?? "Success";
                success = response.s;
            }
            catch (Exception ex)
            {
                ProGetConfig.Replication.LastSyncStatus = "Error: " + ex.Message;
                this.LogError("An error occurred during system replication. " + ex.Message, ex);
                success = false;
            }
            finally
            {
                // Runs whether replication returned or threw, so the execution is always
                // completed. It gets "S" only when the flag stayed true.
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

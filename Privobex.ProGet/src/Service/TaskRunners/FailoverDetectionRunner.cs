using System.ComponentModel;
using Privobex.ProGet.ClusterManagement;
using Privobex.ProGet.Data;
using Privobex.TaskRunners;
#nullable enable

namespace Privobex.ProGet.Service.TaskRunners;

[DisplayName("Failover Detection")]
[Description("When running in a High Availability configuration, detects failover conditions and ensures task runners are running on another server.")]
internal sealed partial class FailoverDetectionRunner : TaskRunner
{
    /// <summary>
    /// This must run on every server, primary or not, because its job is to detect that a server
    /// has become primary.
    /// </summary>
    public override bool ExecuteOnlyWhenPrimary => false;

    /// <summary>
    /// FailoverHeartbeat is taken as a number of seconds, so a setting of 30 checks every 30
    /// seconds.
    /// </summary>
    public override TimeSpan TimedInterval => new(0, 0, ProGetConfig.Service.FailoverHeartbeat);

    private bool IsPrimary
    {
        get => this.Manager?.IsPrimary ?? false;
        // The cast assumes the manager is a ProGetTaskRunnerManager; when no manager is set, the
        // assignment does nothing.
        set => ((ProGetTaskRunnerManager?)this.Manager)?.SetPrimary(value);
    }

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        if (!ProGetConfig.Service.HighAvailabilityMode)
            return;

        var isPrimaryNow = await IsPrimaryNowAsync();

        // The primary flag is changed only on a transition, so each change is logged exactly once.
        if (!this.IsPrimary && isPrimaryNow)
        {
            this.LogInformation("This is now the primary server."); // intentionally not debug
            this.IsPrimary = true;
        }
        else if (this.IsPrimary && !isPrimaryNow)
        {
            this.LogInformation("This is no longer the primary server."); // intentionally not debug
            this.IsPrimary = false;
        }
    }

    /// <summary>
    /// Refreshes this service node's row, so a live primary never looks stale, then asks the
    /// database whether this node is primary, taking the role over when the primary's row is older
    /// than FailoverStaleTimer minutes.
    /// </summary>
    private static async Task<bool> IsPrimaryNowAsync()
    {
        var nodeId = await ClusterNodeConfiguration.GetOrUpdateServiceId(true);
        return nodeId != null && await DB.ClusterNodes_ClaimPrimaryAsync(nodeId, ProGetConfig.Service.FailoverStaleTimer) == true;
    }
}

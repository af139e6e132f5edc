using System.ComponentModel;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Configurations;
using Privobex.ProGet.Data.Tables;
using Privobex.TaskRunners;

namespace Privobex.ProGet.Service;

[DisplayName("Failover Detection")]
[Description("When running in a High Availability configuration, detects failover conditions and ensures task runners are running on another server.")]
internal sealed partial class FailoverDetectionRunner(ProGetTaskRunnerManager manager) : ProGetTaskRunner
{
    /// <summary>
    /// Cached primary state from the previous tick; starts false, so the first tick that finds this
    /// server primary starts the primary-only dispatchers.
    /// </summary>
    private bool isPrimary;

    public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(ProGetConfig.Service.FailoverHeartbeat);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        var isPrimaryNow = await IsPrimaryNowAsync();

        // Only transitions act: becoming primary starts primary-only runners, losing primary stops
        // them.
        if (!isPrimary && isPrimaryNow)
        {
            this.LogInformation("This is now the primary server. Starting executers...");
            this.isPrimary = true;
            foreach (var taskRunner in manager.TaskRunners)
            {
                if (taskRunner.ExecuteOnlyWhenPrimary)
                    taskRunner.StartDispatcher();
            }
        }
        else if (isPrimary && !isPrimaryNow)
        {
            this.LogInformation("This is no longer the primary server. Stopping executers...");
            this.isPrimary = false;
            foreach (var taskRunner in manager.TaskRunners)
            {
                if (taskRunner.ExecuteOnlyWhenPrimary)
                    await taskRunner.StopDispatcherAsync();
            }
        }
        else if (!isPrimary && !isPrimaryNow)
        {
            // ensure all task runners that should be running on just primary aren't.  This scenario can occur if db1 is primary, becomes unavailable, then db2
            // is primary.  Then when db1 becomes available again, it will try to start up these runners again.
            foreach (var taskRunner in manager.TaskRunners)
            {
                // Runners can be left running on a non-primary server when it comes back after
                // another server took over, so stop any still running each tick.
                if (taskRunner is not null and { ExecuteOnlyWhenPrimary: true, IsDispatcherRunning: true })
                {
                    await taskRunner.StopDispatcherAsync();
                }
            }
        }
    }
}

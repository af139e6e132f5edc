/*
 * On each heartbeat, compares whether this server is primary with the state recorded on the
 * previous run, and starts or stops the dispatchers of runners flagged ExecuteOnlyWhenPrimary.
 * isPrimary carries that state between runs.
 */
using System.ComponentModel;

namespace Privobex.ProGet.Service;

[DisplayName("Failover Detection")]
[Description("When running in a High Availability configuration, detects failover conditions and ensures task runners are running on another server.")]
internal sealed partial class FailoverDetectionRunner(ProGetTaskRunnerManager manager) : ProGetTaskRunner
{
    /// <summary>
    /// Starts false, so the first run on a primary server starts the primary-only dispatchers.
    /// </summary>
    private bool isPrimary;
    private readonly ProGetTaskRunnerManager manager = manager;

    public override TimeSpan? TimedInterval => new TimeSpan(0, 0, ProGetConfig.Service.FailoverHeartbeat);

    protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
    {
        var isNowPrimary = await IsPrimaryNowAsync();
        if (!isPrimary && isNowPrimary)
        {
            LogInformation("This is now the primary server. Starting executers...");
            this.isPrimary = true;
            foreach (var r in manager.TaskRunners)
            {
                if (r.ExecuteOnlyWhenPrimary)
                {
                    r.StartDispatcher();
                }
            }
        }
        else if (isPrimary && !isNowPrimary)
        {
            LogInformation("This is no longer the primary server. Stopping executers...");
            this.isPrimary = false;
            foreach (var r in manager.TaskRunners)
            {
                if (r.ExecuteOnlyWhenPrimary)
                {
                    await r.StopDispatcherAsync();
                }
            }
        }
        else if (!isPrimary && !isNowPrimary)
        {
            foreach (var r in manager.TaskRunners)
            {
                if (r != null && r.ExecuteOnlyWhenPrimary && r.IsDispatcherRunning)
                {
                    await r.StopDispatcherAsync();
                }
            }
        }
    }
}

/*
 * Every five minutes, awaits ClusterNodeConfiguration.GetOrUpdateServiceId with true. The runner
 * does no other work, so its effect is whatever that call does.
 */
using System.ComponentModel;
using System.Threading;
using Privobex.ProGet.ClusterManagement;
using Privobex.ProGet.Data;
using Quartz;

namespace Privobex.ProGet.Service.TaskRunners;

[DisplayName("Service Heartbeat")]
[Description("Periodically pings the ProGet database to verify connectivity.")]
internal sealed class ServiceHeartbeatRunner : TaskRunner
{
    public override TimeSpan TimedInterval => TimeSpan.FromMinutes(5);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        await ClusterNodeConfiguration.GetOrUpdateServiceId(true);
    }
}

/*
 * Runs a timed task every five minutes, and each run only awaits
 * ClusterNodeConfiguration.GetOrUpdateServiceId with true.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ProGet.ClusterManagement;

namespace Privobex.ProGet.Service;

[DisplayName("Service Heartbeat")]
[Description("Periodically pings the ProGet database to verify connectivity.")]
internal sealed class ServiceHeartbeatRunner : ProGetTaskRunner
{
	/// <summary>
	/// The base task runner reads this fixed five-minute interval.
	/// </summary>
	public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(5);

	protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
	{
		// A failure from this call reaches the caller of RunAsync.
		await ClusterNodeConfiguration.GetOrUpdateServiceId(true);
	}
}

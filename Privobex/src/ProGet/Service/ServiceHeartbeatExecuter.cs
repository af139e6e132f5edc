/*
 * Writes the current UTC time, as a tick count string, to the Service.PingTime configuration value
 * on each run, and logs any failure as a warning instead of throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.Service
{
    internal sealed class ServiceHeartbeatExecuter : TimedExecuter
    {
        protected override int Throttle => 300;

        protected override async Task ExecuteAsync(CancellationToken cancellationToken, object triggeredArguments)
        {
            try
            {
                await new Context(false).Configuration_SetValueAsync(
                    "Service.PingTime",
                    DateTime.UtcNow.Ticks.ToString()
                ).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Catching every exception keeps a failed database write from leaving
                // ExecuteAsync, and the full exception text goes into the log details.
                this.LogWithDetails(MessageLevel.Warning, "Cannot ping database: " + ex.Message, ex.ToString());
            }
        }
    }
}

/*
 * Runs every ten minutes, on the primary node only, and purges node messages that were processed
 * or are older than five minutes, then logs how many were deleted.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.Service
{
    [DisplayName("Node Message Cleanup")]
    [Description("When running in a High Availability configuration, purges old control messages sent between nodes.")]
    internal sealed class NodeMessageCleanupRunner : ProGetTaskRunner
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(10);

        protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
        {
            var purgeDate = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(5));
            (this as ILogSink).LogDebug($"Purging processed node messages and messages older than {purgeDate}...");
            // A null count is treated as zero and reported as nothing to purge.
            var result = await NodeMessages_PurgeMessagesAsync(purgeDate);
            (this as ILogSink).LogDebug(
                result.GetValueOrDefault() switch
                {
                    0 => "No messages to purge.",
                    1 => "Deleted 1 message.",
                    var x => $"Deleted {x} messages."
                }
            );
        }
    }
}

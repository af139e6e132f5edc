/*
 * Every ten minutes, asks the database to purge node messages using a cutoff five minutes before
 * now. It then logs how many rows were deleted. The log text says processed messages are purged as
 * well as those older than the cutoff.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.TaskRunners;

namespace Privobex.ProGet.Service.TaskRunners
{
    /// <summary>
    /// Periodically purges cluster information.
    /// </summary>
    [DisplayName("Node Message Cleanup")]
    [Description("When running in a High Availability configuration, purges old control messages sent between nodes.")]
    internal sealed class NodeMessageCleanupRunner : TaskRunner
    {
        public override TimeSpan TimedInterval => TimeSpan.FromMinutes(10);
        protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
        {
            // The cutoff is five minutes before the current UTC time.
            var cutoffDate = DateTime.UtcNow.Subtract(new TimeSpan(0, 5, 0));
            this.LogDebug($"Purging processed node messages and messages older than {cutoffDate}...");

            // A null count from the purge is treated as zero deleted.
            int count = await DB.NodeMessages_PurgeMessagesAsync(cutoffDate) ?? 0;
            // Picks the message by count, so 1 reads "message" and any other count reads
            // "messages".
            this.LogDebug(count switch
            {
                0 => "No messages to purge.",
                1 => "Deleted 1 message.",
                _ => $"Deleted {count} messages."
            });
        }
    }
}

/*
 * Answers a health check with true. Neither request nor response carries any bytes, so the arrival
 * of a reply is what signals health.
 */
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Commands
{
    [AgentCommand(MessageTypeCodes.HealthCheck)]
    internal sealed class HostedProcessHealthCheckCommand : AgentCommand<bool>
    {
        /// <summary>
        /// Filled with a completed true task on first use and reused for later checks.
        /// </summary>
        private static Task<bool> TrueTask;

        public override Task<bool> GetResponseAsync()
        {
            return TrueTask ??= Task.FromResult(true);
        }

        public override void SerializeResponse(Stream stream, bool result)
        {
            //no-op
        }
        public override bool DeserializeResponse(Stream stream)
        {
            return true;
        }
        protected override void Serialize(Stream stream)
        {
            //no-op
        }
        protected override void Deserialize(Stream stream)
        {
            //no-op
        }
    }
}

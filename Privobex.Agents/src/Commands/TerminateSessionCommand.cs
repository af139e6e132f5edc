/*
 * Asks a pull-agent environment to end a session identified by an int id; the request is just that
 * id, and there is no response.
 */
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Commands
{
    [AgentCommand(MessageTypeCodes.TerminateSession)]
    internal sealed class TerminateSessionCommand : AgentCommand
    {
        public int SessionId { get; set; }

        /// <summary>
        /// Any environment without IMetaPullAgentEnvironment makes this throw
        /// NotSupportedException.
        /// </summary>
        public override Task ExecuteAsync()
        {
            var env = this.Connection.MetaAgentEnvironment as IMetaPullAgentEnvironment;
            if (env == null)
            {
                throw new NotSupportedException("TerminateSession command is only supported using the Pull Agent.");
            }

            env.TerminateSession(this.SessionId);

            return Task.CompletedTask;
        }
        protected override void Serialize(Stream stream)
        {
            stream.WriteInt32(this.SessionId);
        }
        protected override void Deserialize(Stream stream)
        {
            this.SessionId = stream.ReadInt32();
        }
    }
}

/*
 * Sends a push-agent connection's context (product, instance id, isolation flag, user name and
 * password) to the receiver, which stores it through IMetaPushAgentEnvironment; no response is
 * returned.
 */
using System.Security;
using System.Text;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Commands
{
    [AgentCommand(MessageTypeCodes.SetConnectionContext)]
    internal sealed class SetConnectionContextCommand : AgentCommand, IConnectionContext
    {
        public AgentType Product { get; set; }
        public string InstanceId { get; set; }
        public bool Isolated { get; set; }
        public string UserName { get; set; }
        public SecureString Password { get; set; }

        /// <summary>
        /// Throws NotSupportedException unless the environment implements the push interface; the
        /// command itself serves as the IConnectionContext.
        /// </summary>
        public override Task ExecuteAsync()
        {
            var env = this.Connection.MetaAgentEnvironment as IMetaPushAgentEnvironment;
            if (env == null)
            {
                throw new NotSupportedException("SetConnectionContext command is only supported using the Push agent protocol.");
            }

            env.SetConnectionContext(this);

            return Task.CompletedTask;
        }
        /// <summary>
        /// Uses the same byte layout as CreateSessionCommand's request: product byte, instance id,
        /// isolated flag, user name, password. Null strings become empty, and Deserialize must read
        /// the fields in this order.
        /// </summary>
        protected override void Serialize(Stream stream)
        {
            var utf8 = new UTF8Encoding(false);
            using var writer = new BinaryWriter(stream, utf8, true);
            writer.Write((byte)this.Product);
            writer.Write(this.InstanceId ?? string.Empty);
            writer.Write(this.Isolated);
            writer.Write(this.UserName ?? string.Empty);
            Util.WriteSecureString(this.Password, utf8, writer);
        }
        protected override void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            this.Product = (AgentType)reader.ReadByte();
            this.InstanceId = reader.ReadString();
            this.Isolated = reader.ReadBoolean();
            this.UserName = reader.ReadString();
            this.Password = Util.ReadSecureString(Encoding.UTF8, reader);
        }
    }
}

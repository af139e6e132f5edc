/*
 * Carries a pull-agent request to open a session. The sender's product, instance id, isolation
 * flag and credentials travel in the request, and the receiver answers with an int session id
 * produced by its environment.
 */
using System.Security;
using System.Text;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Commands
{
    [AgentCommand(MessageTypeCodes.CreateSession)]
    internal sealed class CreateSessionCommand : AgentCommand<int>, IConnectionContext
    {
        /// <summary>
        /// Only an environment that implements IMetaPullAgentEnvironment can create sessions; any
        /// other makes this throw NotSupportedException. The command itself is passed as the
        /// IConnectionContext.
        /// </summary>
        public override Task<int> GetResponseAsync()
        {
            var env = this.Connection.MetaAgentEnvironment as IMetaPullAgentEnvironment;
            if (env == null)
            {
                throw new NotSupportedException("CreateSession command is only supported using the Pull Agent.");
            }

            return Task.FromResult(env.CreateSession(this));
        }
        /// <summary>
        /// The response is a single 4-byte little-endian int, which DeserializeResponse reads back;
        /// the writer leaves the stream open.
        /// </summary>
        public override void SerializeResponse(Stream stream, int result)
        {
            using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
            writer.Write(result);
        }
        public override int DeserializeResponse(Stream stream)
        {
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            return reader.ReadInt32();
        }

        public AgentType Product { get; set; }
        public string InstanceId { get; set; }
        public bool Isolated { get; set; }
        public string UserName { get; set; }
        public SecureString Password { get; set; }

        /// <summary>
        /// Field order here must match Deserialize exactly: product byte, instance id, isolated
        /// flag, user name, password. Null strings go out as empty strings, so the receiver sees ""
        /// rather than null.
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

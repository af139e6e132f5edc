/*
 * Asks the environment for the root path of an agent type. The request carries the type as one
 * byte plus an instance id, and the response is one length-prefixed string.
 */
using System.Text;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Commands
{
    [AgentCommand(MessageTypeCodes.GetAgentRootPath)]
    internal sealed class GetAgentRootPathCommand : AgentCommand<string>
    {
        public AgentType AgentType { get; set; }
        public string InstanceId { get; set; }

        /// <summary>
        /// The path is looked up from MetaAgentEnvironment using AgentType alone.
        /// </summary>
        public override Task<string> GetResponseAsync() => Task.FromResult(this.Connection.MetaAgentEnvironment.GetAgentRootPath(this.AgentType));

        protected override void Serialize(Stream stream)
        {
            using var writer = new BinaryWriter(stream, new UTF8Encoding(false), true);
            writer.Write((byte)this.AgentType);
            writer.Write(this.InstanceId ?? string.Empty);
        }
        /// <summary>
        /// InstanceId is read only when bytes remain after the type byte, so a one-byte payload
        /// parses with InstanceId null; an empty id also becomes null. The Position and Length
        /// checks need a seekable stream.
        /// </summary>
        protected override void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            this.AgentType = (AgentType)reader.ReadByte();
            if (stream.Position < stream.Length)
            {
                this.InstanceId = reader.ReadString();
                if (this.InstanceId == string.Empty)
                    this.InstanceId = null;
            }
        }

        /// <summary>
        /// A null path is sent as an empty string.
        /// </summary>
        public override void SerializeResponse(Stream stream, string result)
        {
            new BinaryWriter(stream, new UTF8Encoding(false)).Write(result ?? string.Empty);
        }
        public override string DeserializeResponse(Stream stream)
        {
            return new BinaryReader(stream, Encoding.UTF8).ReadString();
        }
    }
}

/*
 * Reports the receiving process's operating system and runtime framework. The request is empty,
 * and the response is two bytes, platform then framework, each an enum value cast to a byte.
 */
using System.Runtime.InteropServices;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Commands
{
    [AgentCommand(MessageTypeCodes.GetMetaAgentEnvironmentInfo)]
    internal sealed class GetMetaAgentEnvironmentInfoCommand : AgentCommand<MetaAgentEnvironmentInfo>
    {
        public override Task<MetaAgentEnvironmentInfo> GetResponseAsync()
        {
            return Task.FromResult(GetInfo());
        }

        public override void SerializeResponse(Stream stream, MetaAgentEnvironmentInfo result)
        {
            stream.WriteByte((byte)result.Platform);
            stream.WriteByte((byte)result.Framework);
        }
        /// <summary>
        /// Reads the two bytes in the order SerializeResponse writes them.
        /// </summary>
        public override MetaAgentEnvironmentInfo DeserializeResponse(Stream stream)
        {
            var platform = stream.ReadByte();
            var framework = (PrivobexAgentFramework)stream.ReadByte();

            return new MetaAgentEnvironmentInfo((PrivobexAgentPlatform)platform, framework);
        }
        protected override void Serialize(Stream stream)
        {
            //no-op
        }
        protected override void Deserialize(Stream stream)
        {
            //no-op
        }

        /// <summary>
        /// Starts from Windows, so any OS that is neither Windows nor Linux is reported as Windows;
        /// the framework is fixed at Net80.
        /// </summary>
        private static MetaAgentEnvironmentInfo GetInfo()
        {
            var platform = PrivobexAgentPlatform.Windows;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                platform = PrivobexAgentPlatform.Windows;
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                platform = PrivobexAgentPlatform.Linux;

            return new MetaAgentEnvironmentInfo(platform, PrivobexAgentFramework.Net80);
        }
    }
}

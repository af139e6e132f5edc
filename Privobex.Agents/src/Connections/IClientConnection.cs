/*
 * Gives commands their host environment and a default instance id.
 */
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Connections
{
    internal interface IClientConnection
    {
        IMetaAgentEnvironment MetaAgentEnvironment { get; }
        string GetDefaultInstanceId();
    }
}

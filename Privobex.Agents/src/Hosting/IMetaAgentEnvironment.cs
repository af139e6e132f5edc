/*
 * Describes what a hosting environment offers commands: every environment resolves agent root
 * paths, pull environments also create and end int-numbered sessions, and push environments accept
 * a connection context.
 */
using Privobex.Agents.Connections;

namespace Privobex.Agents.Hosting
{
    internal interface IMetaAgentEnvironment
    {
        string GetAgentRootPath(AgentType agentType);
    }

    internal interface IMetaPullAgentEnvironment : IMetaAgentEnvironment
    {
        int CreateSession(IConnectionContext context);
        void TerminateSession(int sessionId);
    }

    internal interface IMetaPushAgentEnvironment : IMetaAgentEnvironment
    {
        void SetConnectionContext(IConnectionContext context);
    }
}

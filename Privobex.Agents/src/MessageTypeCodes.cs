/*
 * Numeric codes that tag each framed message; each command class is tied to its code through the
 * AgentCommand attribute.
 */
namespace Privobex.Agents
{
    internal static class MessageTypeCodes
    {
        public const int MessageResponse = 0;
        public const int JobMessage = 1;
        public const int UpdateAgent = 2;
        public const int GetAgentRootPath = 3;
        public const int HealthCheck = 4;
        public const int SetConnectionContext = 5;
        public const int GetMetaAgentEnvironmentInfo = 6;
        public const int CreateSession = 7;
        public const int TerminateSession = 8;
    }
}

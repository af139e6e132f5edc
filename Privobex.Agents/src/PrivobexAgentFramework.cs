/*
 * Runtime frameworks an agent may report; GetMetaAgentEnvironmentInfoCommand reports Net80.
 */
#nullable enable
namespace Privobex.Agents
{
    public enum PrivobexAgentFramework
    {
        Net452,
        NetCore31,
        Net50,
        Net60,
        Net80
    }
}

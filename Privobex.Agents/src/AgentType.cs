/*
 * Agent products; commands send the chosen value on the wire as one byte.
 */
namespace Privobex.Agents
{
    public enum AgentType
    {
        Meta,
        Otter,
        BuildMaster
    }
}

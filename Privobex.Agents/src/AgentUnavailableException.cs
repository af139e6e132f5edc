/*
 * Exception raised when an agent of the given AgentType is unavailable; its message names that
 * type.
 */
using System;

#nullable enable

namespace Privobex.Agents;

public class AgentUnavailableException : Exception
{
    public AgentUnavailableException(AgentType agentType) => this.AgentType = agentType;

    public AgentType AgentType { get; }
    public override string Message => $"{this.AgentType} agent is not available on this server.";
}

/*
 * Event data telling whether an agent disconnected gracefully.
 */
using System;

#nullable enable

namespace Privobex.Agents;

internal sealed class AgentDisconnectedEventArgs(bool graceful) : EventArgs
{
    public bool Graceful { get; } = graceful;
}

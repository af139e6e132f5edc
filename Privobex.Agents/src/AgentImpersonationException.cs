using System;

#nullable enable

namespace Privobex.Agents;

/// <summary>
/// Exception for a process that could not be started as another user.
/// </summary>
public class AgentImpersonationException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AgentImpersonationException"/> class.
    /// </summary>
    public AgentImpersonationException(string userName, string reason)
    {
        // Neither base constructor receives a message. Message is composed from UserName and
        // Reason.
        UserName = userName;
        Reason = reason;
    }

    /// <summary>
    /// Gets the username.
    /// </summary>
    public string UserName { get; }

    /// <inheritdoc/>
    public override string Message => "Could not start process as " + UserName + ": " + Reason;

    /// <summary>
    /// Gets the reason.
    /// </summary>
    public string Reason;
}

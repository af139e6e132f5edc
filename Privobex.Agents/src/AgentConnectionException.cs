using System;

#nullable enable

namespace Privobex.Agents;

/// <summary>
/// Exception type for errors originating from the agent command protocol.
/// </summary>
public class AgentConnectionException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AgentConnectionException"/> class.
    /// </summary>
    public AgentConnectionException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentConnectionException"/> class.
    /// </summary>
    /// <param name="reason">Error code.</param>
    public AgentConnectionException(AgentConnectionError reason)
    {
        // No message is passed, so Message and ToString fall back to the default text for the
        // reason.
        this.Reason = reason;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentConnectionException"/> class.
    /// </summary>
    /// <param name="message">Message that describes the error.</param>
    public AgentConnectionException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentConnectionException"/> class.
    /// </summary>
    /// <param name="reason">Error code.</param>
    /// <param name="message">Message that describes the error.</param>
    public AgentConnectionException(AgentConnectionError reason, string message)
        : base(message)
    {
        this.Reason = reason;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentConnectionException"/> class.
    /// </summary>
    /// <param name="message">Message that describes the error.</param>
    /// <param name="inner">Exception that is the cause of the current exception.</param>
    public AgentConnectionException(string message, Exception inner)
        : base(message, inner)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentConnectionException"/> class.
    /// </summary>
    /// <param name="reason">Error code.</param>
    /// <param name="inner">Exception that is the cause of the current exception.</param>
    public AgentConnectionException(AgentConnectionError reason, Exception inner)
        : base(GetDefaultMessage(reason), inner)
    {
        this.Reason = reason;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentConnectionException"/> class.
    /// </summary>
    /// <param name="reason">Error code.</param>
    /// <param name="message">Message that describes the error.</param>
    /// <param name="inner">Exception that is the cause of the current exception.</param>
    public AgentConnectionException(AgentConnectionError reason, string message, Exception inner)
        : base(message, inner)
    {
        this.Reason = reason;
    }

    /// <summary>
    /// Gets the error code.
    /// </summary>
    public AgentConnectionError Reason { get; }

    /// <inheritdoc/>
    public override string Message => base.Message is { Length: > 0 } s ? s : GetDefaultMessage(this.Reason);

    /// <inheritdoc/>
    public override string ToString()
    {
        // Without an explicit message, the text is built by hand so the default reason message
        // appears instead of the base one.
        if (!string.IsNullOrEmpty(base.Message))
            return base.ToString();

        return typeof(AgentConnectionException).FullName + ": " + this.Message + Environment.NewLine + this.StackTrace;
    }

    private static string GetDefaultMessage(AgentConnectionError error)
    {
        return error switch
        {
            AgentConnectionError.BadHandshake => "The handshake was incorrect.",
            AgentConnectionError.BadCertificate => "The SSL certificate is invalid.",
            AgentConnectionError.BadEncryptionKey => "The encryption key is invalid.",
            AgentConnectionError.ConnectionRefused => "The connection was refused.",
            AgentConnectionError.DestinationUnreachable => "The server did not respond in a timely fashion.",
            AgentConnectionError.ConnectionDropped => "The connection was dropped.",
            AgentConnectionError.UnknownCommand => "A command code was received that is not recognized.",
            AgentConnectionError.SerializationError => "A command or command response was not serialized or deserialized correctly.",
            _ => "An unknown error occurred.",
        };
    }
}

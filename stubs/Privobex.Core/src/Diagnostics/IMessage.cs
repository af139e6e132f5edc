// Stands in for the log message interfaces of the maker's core library (Privobex.Diagnostics):
// a message, a message that carries its exception, a destination for messages (ILogSink) and a
// messenger that the global Logger hands every message to (IMessenger).
namespace Privobex.Diagnostics;

public interface IMessage
{
    string Message { get; }
    MessageLevel Level { get; }
    string? Category { get; }
    string? Details { get; }
    /// <summary>
    /// The object the message is about (a feed or connector, for example), or null.
    /// </summary>
    object? ContextData { get; }
}

public interface IDetailedMessage : IMessage
{
    Exception? Exception { get; }
}

public interface ILogSink
{
    void Log(IMessage message);
}

/// <summary>
/// Initialize is called when the messenger is added to the Logger; a messenger with nothing to set
/// up or tear down need not implement Initialize and Terminate.
/// </summary>
public interface IMessenger
{
    void Initialize()
    {
    }
    void Message(IMessage message);
    void Terminate()
    {
    }
}

/// <summary>
/// A message as the log methods create it.
/// </summary>
public sealed record LogMessage(MessageLevel Level, string Message, string? Category = null, string? Details = null, object? ContextData = null, Exception? Exception = null) : IDetailedMessage;

public sealed class LogMessageEventArgs(MessageLevel level, string message, string? category = null, string? details = null, object? contextData = null, Exception? exception = null) : EventArgs, IDetailedMessage
{
    public MessageLevel Level { get; } = level;
    public string Message { get; } = message;
    public string? Category { get; } = category;
    public string? Details { get; } = details;
    public object? ContextData { get; } = contextData;
    public Exception? Exception { get; } = exception;
}

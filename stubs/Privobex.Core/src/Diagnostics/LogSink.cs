// Stands in for Privobex.Diagnostics.LogSink from the maker's core library: the log methods every
// ILogSink gets (this.LogInformation("...")), and a sink that drops everything.
namespace Privobex.Diagnostics;

public static class LogSink
{
    public static ILogSink Null { get; } = new NullLogSink();

    public static void Log(this ILogSink sink, MessageLevel level, string message, string? details = null, string? category = null, object? contextData = null, Exception? exception = null)
    {
        sink.Log(new LogMessage(level, message, category, details, contextData, exception));
    }

    public static void LogDebug(this ILogSink sink, string message, string? details = null) => sink.Log(MessageLevel.Debug, message, details);
    public static void LogInformation(this ILogSink sink, string message, string? details = null) => sink.Log(MessageLevel.Information, message, details);
    public static void LogWarning(this ILogSink sink, string message, string? details = null) => sink.Log(MessageLevel.Warning, message, details);
    public static void LogError(this ILogSink sink, string message, string? details = null) => sink.Log(MessageLevel.Error, message, details);
    public static void LogError(this ILogSink sink, string message, Exception? exception) => sink.Log(MessageLevel.Error, message, exception?.ToString(), exception: exception);
    public static void LogError(this ILogSink sink, Exception exception) => sink.LogError(exception.Message, exception);

    private sealed class NullLogSink : ILogSink
    {
        public void Log(IMessage message)
        {
        }
    }
}

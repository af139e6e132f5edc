// Stands in for Privobex.Diagnostics.ILogger from the maker's core library: an object that logs by
// level and raises an event for each message, with the usual log methods.
namespace Privobex.Diagnostics;

public interface ILogger
{
    event EventHandler<LogMessageEventArgs>? MessageLogged;
    void Log(MessageLevel level, string message);
}

public static class LoggerExtensions
{
    public static void LogDebug(this ILogger logger, string message) => logger.Log(MessageLevel.Debug, message);
    public static void LogInformation(this ILogger logger, string message) => logger.Log(MessageLevel.Information, message);
    public static void LogWarning(this ILogger logger, string message) => logger.Log(MessageLevel.Warning, message);
    public static void LogError(this ILogger logger, string message) => logger.Log(MessageLevel.Error, message);
}

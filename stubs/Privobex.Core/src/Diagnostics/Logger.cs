// Stands in for Privobex.Diagnostics.Logger from the maker's core library: the process-wide log,
// which hands each message to every messenger added to it.
namespace Privobex.Diagnostics;

public static class Logger
{
    private static readonly object syncLock = new();
    private static IMessenger[] messengers = [];

    /// <summary>
    /// Adds a messenger of type T unless one is there already; returns whether it was added.
    /// </summary>
    public static bool TryAddMessenger<T>() where T : IMessenger, new()
    {
        lock (syncLock)
        {
            if (messengers.OfType<T>().Any())
                return false;

            var messenger = new T();
            messenger.Initialize();
            messengers = [.. messengers, messenger];
            return true;
        }
    }

    /// <summary>
    /// A message without text that gives its category and context to the messages logged with it.
    /// </summary>
    public static IMessage CreateTemplate(string category, object? contextData) => new LogMessage(MessageLevel.Debug, string.Empty, category, null, contextData);

    public static void Log(MessageLevel level, string message, string? category = null, string? details = null, Exception? exception = null)
    {
        Log(new LogMessage(level, message, category, details, null, exception));
    }
    /// <summary>
    /// Logs the message with the template's category (where the message has none) and context.
    /// </summary>
    public static void Log(IMessage message, IMessage template)
    {
        Log(new LogMessage(message.Level, message.Message, message.Category ?? template.Category, message.Details, template.ContextData, (message as IDetailedMessage)?.Exception));
    }
    /// <summary>
    /// A messenger that throws does not keep the message from the others.
    /// </summary>
    public static void Log(IMessage message)
    {
        foreach (var messenger in messengers)
        {
            try
            {
                messenger.Message(message);
            }
            catch
            {
            }
        }
    }

    public static void Warning(string message) => Log(MessageLevel.Warning, message);
    public static void Error(string message) => Log(MessageLevel.Error, message);
}

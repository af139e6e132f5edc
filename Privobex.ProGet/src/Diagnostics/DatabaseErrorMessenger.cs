/*
 * Writes diagnostic messages to the database log through DB.LogMessages_AddMessage, unless the
 * static Disabled switch is on or the message is below the minimum level. The level comes from the
 * constructor, or else from configuration each time it is read. Reading configuration falls back
 * to Warning if it throws, and any database failure is swallowed, so logging never throws to the
 * caller.
 */
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Diagnostics;

public sealed class DatabaseErrorMessenger : IMessenger
{
    private readonly MessageLevel? minimumLevelToLog;

    public DatabaseErrorMessenger()
    {
        this.minimumLevelToLog = null;
    }
    public DatabaseErrorMessenger(MessageLevel minimumLevelToLog)
    {
        this.minimumLevelToLog = minimumLevelToLog;
    }

    public static bool Disabled { get; set; }

    public MessageLevel MinimumLevelToLog
    {
        get
        {
            if (this.minimumLevelToLog is not null)
                return this.minimumLevelToLog.Value;

            try
            {
                // Read on every message when no level was given, so a configuration change applies
                // to existing messengers.
                return (MessageLevel)ProGetConfig.Diagnostics.MinimumLogLevel;
            }
            catch
            {
                return MessageLevel.Warning;
            }
        }
    }

    void IMessenger.Message(IMessage message)
    {
        if (Disabled || message.Level < this.MinimumLevelToLog)
            return;

        try
        {
            // Feed and connector ids are stored only when the context data implements
            // IProGetLogContext; otherwise both are null, as are empty details.
            var context = message.ContextData as IProGetLogContext;
            DB.LogMessages_AddMessage(
                message.Message,
                message.Category,
                (int?)message.Level,
                !string.IsNullOrEmpty(message.Details) ? PrivobexLib.UTF8Encoding.GetBytes(message.Details) : null,
                context?.FeedId,
                context?.ConnectorId
            );
        }
        catch
        {
        }
    }

    void IMessenger.Initialize()
    {
    }

    void IMessenger.Terminate()
    {
    }
}

/*
 * A process-wide singleton forwards messages to whatever handler is set, and it returns a
 * completed null when no handler is set.
 */
#nullable enable

namespace Privobex.ProGet.Messaging;

public sealed class InternalMessageQueue
{
    public static readonly InternalMessageQueue Instance = new();

    public Func<object, Task<object?>>? HandleServiceMessage { get; set; }

    public Task<object?> SendMessageToServiceAsync(object message) => this.HandleServiceMessage?.Invoke(message) ?? Task.FromResult((object?)null);
}

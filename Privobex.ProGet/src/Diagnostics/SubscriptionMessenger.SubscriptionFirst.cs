/*
 * Buffers messages per subscriber: CreateSubscription registers a new ID in a process-wide
 * dictionary, Message appends each incoming message to every live subscription, and GetMessages
 * drains that subscription's buffer. Reading refreshes LastUsed. A subscription left unread for
 * five minutes or more is dropped the next time any message arrives, after which GetMessages for
 * its ID returns an empty array.
 */
using System.Collections.Concurrent;
using Privobex.Diagnostics;

namespace Privobex.ProGet.Diagnostics;

public sealed partial class SubscriptionMessenger : IMessenger
{
    private sealed partial class Subscription
    {
        public void RecordMessage(IMessage message)
        {
            lock (this.messages)
                this.messages.Add(message);
        }

        public IMessage[] ReadMessages()
        {
            lock (this.messages)
            {
                this.LastUsed = DateTime.UtcNow;
                // The copy and the Clear share the lock that RecordMessage takes, so a message
                // recorded concurrently lands in this result or the next one, never in neither.
                var result = this.messages.ToArray();
                this.messages.Clear();
                return result;
            }
        }
    }

    private static readonly ConcurrentDictionary<Guid, Subscription> subscriptions = new();
    private static readonly TimeSpan TimeoutPeriod = new(0, 5, 0);

    public static Guid CreateSubscription()
    {
        var id = Guid.NewGuid();
        subscriptions[id] = new Subscription();
        return id;
    }

    public static IMessage[] GetMessages(in Guid subscriptionId)
    {
        if (subscriptions.TryGetValue(subscriptionId, out var subscription))
            return subscription.ReadMessages();
        else
            return [];
    }

    public void Message(IMessage message)
    {
        if (subscriptions.IsEmpty)
            return;

        List<Guid>? keysToRemove = null;

        var now = DateTime.UtcNow;
        foreach (var subscription in subscriptions)
        {
            // An expired subscription does not get this message and is queued for removal.
            if ((now - subscription.Value.LastUsed) >= TimeoutPeriod)
                (keysToRemove ??= []).Add(subscription.Key);
            else
                subscription.Value.RecordMessage(message);
        }

        if (keysToRemove != null)
        {
            foreach (var key in keysToRemove)
                subscriptions.TryRemove(key, out _);
        }
    }
}

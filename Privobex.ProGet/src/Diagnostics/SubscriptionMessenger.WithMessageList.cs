/*
 * Buffers diagnostic messages per subscriber. CreateSubscription registers a fresh key in a static
 * map. Message appends each incoming message to every subscription read within the last five
 * minutes and drops the rest from the map. GetMessages drains a subscription's buffer and
 * refreshes its last-used time. Because the map is static, every messenger instance feeds the same
 * set of subscriptions.
 */
using System.Collections.Concurrent;
using Privobex.Diagnostics;

namespace Privobex.ProGet.Diagnostics;

public sealed partial class SubscriptionMessenger : IMessenger
{
    private static readonly ConcurrentDictionary<Guid, Subscription> subscriptions = new();
    /// <summary>
    /// Five minutes: a subscription not read within this period stops receiving messages and is
    /// removed on the next Message call.
    /// </summary>
    private static readonly TimeSpan TimeoutPeriod = new(0, 5, 0);

    public static Guid CreateSubscription()
    {
        var key = Guid.NewGuid();
        subscriptions[key] = new Subscription();

        return key;
    }
    public static IMessage[] GetMessages(in Guid subscriptionId)
    {
        if (subscriptions.TryGetValue(subscriptionId, out var subscription))
            return subscription.ReadMessages();

        // Unknown or already removed ids yield an empty array rather than an error.
        return [];
    }

    public void Message(IMessage message)
    {
        if (subscriptions.IsEmpty)
            return;

        List<Guid> expired = null;
        var now = DateTime.UtcNow;
        foreach (var subscription in subscriptions)
        {
            if (now.Subtract(subscription.Value.LastUsed) < TimeoutPeriod)
                subscription.Value.RecordMessage(message);
            else
                (expired ??= []).Add(subscription.Key);
        }

        // Expired ids are collected during the pass and removed afterwards, and the list is only
        // allocated when at least one subscription has lapsed.
        if (expired != null)
        {
            foreach (var id in expired)
                subscriptions.TryRemove(id, out _);
        }
    }

    private sealed partial class Subscription
    {
        private readonly List<IMessage> messages = [];

        public void RecordMessage(IMessage message)
        {
            lock (this.messages)
            {
                this.messages.Add(message);
            }
        }
        public IMessage[] ReadMessages()
        {
            lock (this.messages)
            {
                // Reading keeps a subscription alive, because Message compares this timestamp with
                // TimeoutPeriod.
                this.LastUsed = DateTime.UtcNow;

                // Copying and clearing under the same lock that RecordMessage takes means a
                // concurrent message lands in either this batch or the next one.
                var messages = this.messages.ToArray();
                this.messages.Clear();

                return messages;
            }
        }
    }
}

/*
 * Keeps a process-wide set of message queues keyed by GUID: a caller opens one with
 * CreateSubscription, every Message call appends to each live queue, and GetMessages drains one
 * queue and keeps it alive. The dictionary is static, so all messenger instances feed the same
 * subscribers. A queue that goes five minutes without a read is dropped the next time a message
 * arrives.
 */
using System.Collections.Concurrent;
using Privobex.Diagnostics;

namespace Privobex.ProGet.Diagnostics;

public sealed partial class SubscriptionMessenger : IMessenger
{
    private static readonly ConcurrentDictionary<Guid, Subscription> subscriptions = [];
    /// <summary>
    /// Idle limit for a subscription, measured from its last read.
    /// </summary>
    private static readonly TimeSpan TimeoutPeriod = new(0, 5, 0);

    public static Guid CreateSubscription()
    {
        var id = Guid.NewGuid();
        subscriptions[id] = new Subscription();
        return id;
    }

    public static IMessage[] GetMessages(in Guid subscriptionId)
    {
        // An unknown or expired id gives an empty array, not an error.
        return subscriptions.TryGetValue(subscriptionId, out var sub) ? sub.ReadMessages() : [];
    }

    public void Message(IMessage message)
    {
        if (!subscriptions.IsEmpty)
        {
            List<Guid>? toRemove = null;
            // Taking the time once gives all subscriptions the same cutoff for this message.
            var now = DateTime.UtcNow;
            foreach (var item in subscriptions)
            {
                if (now.Subtract(item.Value.LastUsed) < TimeoutPeriod)
                {
                    item.Value.RecordMessage(message);
                }
                else
                {
                    (toRemove ??= []).Add(item.Key);
                }
            }

            if (toRemove is not null)
            {
                // Expired ids are collected first and removed after the loop rather than while
                // enumerating.
                foreach (var id in toRemove)
                    subscriptions.TryRemove(id, out _);
            }
        }
    }

    private sealed partial class Subscription
    {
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
                // Reading refreshes LastUsed, which is what keeps a polled subscription from
                // expiring.
                this.LastUsed = DateTime.UtcNow;
                // Copying and clearing under the same lock stops a concurrent RecordMessage from
                // being lost between the two steps.
                var vals = this.messages.ToArray();
                this.messages.Clear();
                return vals;
            }
        }
    }
}

/*
 * Bridges the non-generic IRetentionFeed to typed members through default interface
 * implementations, so an implementer writes only the TRetentionItem versions.
 */
using System.Runtime.CompilerServices;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Represents a feed that supports retention rules.
/// </summary>
/// <typeparam name="TRetentionItem">Type of item that the retention rule applies to.</typeparam>
internal interface IRetentionFeed<TRetentionItem> : IRetentionFeed
    where TRetentionItem : IRetentionItem
{
    new IAsyncEnumerable<TRetentionItem> EnumerateItemsAsync(FeedRetentionRuleConfiguration rule, CancellationToken cancellationToken = default);
    Task DeleteItemAsync(TRetentionItem item, CancellationToken cancellationToken = default);

    /// <summary>
    /// EnumeratorCancellation lets a token supplied through WithCancellation reach this parameter;
    /// each typed item is re-yielded unchanged as IRetentionItem.
    /// </summary>
    async IAsyncEnumerable<IRetentionItem> IRetentionFeed.EnumerateItemsAsync(FeedRetentionRuleConfiguration rule, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var item in this.EnumerateItemsAsync(rule, cancellationToken))
            yield return item;
    }

    Task IRetentionFeed.DeleteItemAsync(IRetentionItem item, CancellationToken cancellationToken)
    {
        // The cast throws InvalidCastException if the item was not produced as a TRetentionItem.
        return this.DeleteItemAsync((TRetentionItem)item, cancellationToken);
    }
}

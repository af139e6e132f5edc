using Privobex.ProGet.Data;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Feeds which implement <see cref="IRetentionFeed"/> can perform bulk retention cleanup.
/// </summary>
public interface IRetentionFeed : IFeed
{
    /// <summary>
    /// Gets whether or not this feed has case-sensitive package names, which affects if glob matching for package name is case-insensitive or -sensitive.
    /// </summary>
    bool HasCaseSensitivePackageNames { get; }

    /// <summary>
    /// Gets the size of the feed (which includes package files, and other data used by the feed, where available).
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Feed size, in bytes.</returns>
    ValueTask<long> GetFeedSizeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Enumerates items in this feed.
    /// </summary>
    /// <param name="rule">Retention rule to determine if packages can be retained or not.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Async enumerable of versions.</returns>
    /// <exception cref="NotSupportedException">Old versions are not supported by this feed type.</exception>
    IAsyncEnumerable<IRetentionItem> EnumerateItemsAsync(FeedRetentionRuleConfiguration rule, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes versions from this feed.
    /// </summary>
    /// <param name="item">Item being deleted.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task required while deleting the packages.</returns>
    /// <exception cref="NotSupportedException">Deletion is not supported by this feed type.</exception>
    Task DeleteItemAsync(IRetentionItem item, CancellationToken cancellationToken = default);

    /// <summary>
    /// Allow child feeds to implement any caching mechanism that must be cleared at the end of the retention clean-up process.
    /// </summary>
    Task AfterRetentionCleanupAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}

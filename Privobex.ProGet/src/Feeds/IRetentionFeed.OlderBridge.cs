/*
 * Gives typed package feeds a default implementation of the untyped retention contract. Items are
 * built from the feed's retention rows in the database and can be limited to prerelease versions.
 * When a feed holds several packages per version, rows with the same package name id and parsed
 * version are merged into one item; otherwise each row becomes its own item. Deleting an item
 * hard-deletes every package URL it holds, and feed size is the database total, with a missing
 * total reported as zero.
 */
using System.Runtime.CompilerServices;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds;

internal interface IRetentionFeed<TRetentionItem, TVersion> : IRetentionFeed, IPackageFeed where TRetentionItem : IRetentionItem where TVersion : IPackageVersion<TVersion>, IParsable<TVersion>, IEquatable<TVersion>, IComparable<TVersion>
{
    /// <summary>
    /// Bridges the typed enumeration to the untyped interface by re-yielding each item as an
    /// IRetentionItem.
    /// </summary>
    async IAsyncEnumerable<IRetentionItem> IRetentionFeed.EnumerateItemsAsync(bool cachedOnly, bool prereleaseOnly, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var item in this.EnumerateItemsAsync(cachedOnly, prereleaseOnly, cancellationToken))
            yield return item;
    }

    IAsyncEnumerable<StandardRetentionPackage<TVersion>> EnumerateItemsAsync(bool cachedOnly, bool prereleaseOnly, CancellationToken cancellationToken)
    {
        // Both branches read rows synchronously, and ToAsyncEnumerable only wraps the resulting
        // sequence.
        return (this.HasMultiplePackagesPerVersion ? this.EnumeratePackageVersionsAsync() : this.EnumeratePackagesAsync()).ToAsyncEnumerable();

        IEnumerable<StandardRetentionPackage<TVersion>> EnumeratePackageVersionsAsync()
        {
            // Groups rows by package name id and version: the first row for a key creates the
            // item, and later rows are added to it.
            var feeds = new Dictionary<PackageVersionKey, StandardRetentionPackage<TVersion>>();
            foreach (var item in DB.FeedPackageVersions_GetRetentionPackages(this.FeedId, cachedOnly))
            {
                var version = PackageVersion<TVersion>.Parse(item.Package_Version, null);
                if (prereleaseOnly && !version.IsPrerelease)
                    continue;

                var key = new PackageVersionKey(item.PackageName_Id, version);

                if (feeds.TryGetValue(key, out var package))
                {
                    package.Add(item);
                }
                else
                {
                    feeds.Add(key, new StandardRetentionPackage<TVersion>(item, version));
                }
            }

            // Grouping needs every row, so this branch reads them all before returning anything,
            // unlike the streaming branch below.
            return feeds.Values;
        }

        IEnumerable<StandardRetentionPackage<TVersion>> EnumeratePackagesAsync()
        {
            foreach (var item in DB.FeedPackageVersions_GetRetentionPackages(this.FeedId, cachedOnly))
            {
                var packageVersion = PackageVersion<TVersion>.Parse(item.Package_Version, null);

                if (prereleaseOnly && !packageVersion.IsPrerelease)
                    continue;

                yield return new StandardRetentionPackage<TVersion>(item, PackageVersion<TVersion>.Parse(item.Package_Version, null));
            }
        }
    }
    Task IRetentionFeed.DeleteItemAsync(IRetentionItem item, CancellationToken cancellationToken)
    {
        // The cast expects an item produced by this feed's own enumeration; any other
        // IRetentionItem type throws InvalidCastException.
        return this.DeleteItemAsync((StandardRetentionPackage<TVersion>)item, cancellationToken);
    }
    async Task DeleteItemAsync(StandardRetentionPackage<TVersion> item, CancellationToken cancellationToken)
    {
        // Each package URL is hard-deleted in turn, and each deletion is awaited before the next
        // starts.
        foreach (var package in item.PUrls)
        {
            await this.DeletePackageAsync(package, hardDelete: true, cancellationToken);
        }
    }
    bool IRetentionFeed.HasCaseSensitivePackageNames => this.RequiresCaseSensitiveFileSystem;

    async ValueTask<long> IRetentionFeed.GetFeedSizeAsync(CancellationToken cancellationToken)
    {
        var size = await DB.FeedPackageVersions_GetTotalSizeAsync(this.FeedId).ConfigureAwait(false);
        // A null total from the database is reported as 0.
        return size ?? 0L;
    }

    /// <summary>
    /// Record struct value equality lets this serve as a dictionary key over both the name id and
    /// the version.
    /// </summary>
    private readonly record struct PackageVersionKey(int PackageNameId, PackageVersion<TVersion> Version);
}

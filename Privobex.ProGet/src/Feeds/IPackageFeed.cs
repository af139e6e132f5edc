/*
 * Defines the contract a package-holding feed implements on top of IFeed and IReindexFeed. It
 * covers adding, importing, reading, listing, promoting and deleting package versions, file access
 * inside a package, and two sets of replication members: a FeedSync group that passes a
 * FeedSyncContext, and a 25-suffixed group plus tag members that carry none. The static GetFeed
 * overloads resolve a Feed through Feed.GetFeed and route it through ConvertFeed, so callers
 * receive the interface or an exception, never null.
 */
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Packages;
using static Privobex.ProGet.Feeds.IPackageFeed;

namespace Privobex.ProGet.Feeds;

public interface IPackageFeed : IFeed, IReindexFeed
{
    IEnumerable<string> PackageFileExtensions { get; }
    bool HasMultiplePackagesPerVersion { get; }
    bool ShowFileListInOverview { get; }

    [Obsolete("Do not use this, it's just a shim for the noncanonical IPackageQueryableFeed")]
    string GetStoragePath(PackageVersionId purl);
    Task ImportPackagesAsync(string importPath, bool deleteAfterImport, bool allowOverwrite, bool enumerateSubDirectories, bool importModifiedDate, CancellationToken cancellationToken);
    Task<IPackageMetadata> AddPackageAsync(Stream stream, InstallPackageOptions options = InstallPackageOptions.Default, PackageInstallMetadata? installMetadata = null, CancellationToken cancellationToken = default);
    Task DeletePackageAsync(PackageVersionId purl, bool purged = false, CancellationToken cancellationToken = default);
    Task<IPackageMetadata> GetPackageAsync(PackageVersionId packageId, bool includeConnectors = true, CancellationToken cancellationToken = default);
    IAsyncEnumerable<IPackageMetadata> GetPackagesAsync(PackageNameId nameId, string? version = null, bool includeConnectors = true, CancellationToken cancellationToken = default);
    Task<ResultSetWithErrors<IReadOnlyList<IPackageMetadata>>> SearchLatestPackagesAsync(string query, int? maxCount, bool includePrerelease, CancellationToken cancellationToken = default);
    IAsyncEnumerable<Privobex.IO.SlimFileSystemInfo> ListFilesWithinPackageAsync(PackageVersionId packageId, CancellationToken cancellationToken = default);
    Task<PackageFileInfo?> GetFileWithinPackageAsync(PackageVersionId packageId, string filePath, CancellationToken cancellationToken = default);
    Task<PackageFileInfo?> GetBestLicenseFileWithinPackageAsync(PackageVersionId packageId, string? filePath, CancellationToken cancellationToken = default);
    Task<Stream> OpenLocalPackageAsync(PackageVersionId packageVersionId, OpenPackageOptions options, CancellationToken cancellationToken);
    PackageVersion GetLatestPatchVersion(PackageVersionId package);
    Task PromotePackageAsync(PackageVersionId purl, IPackageFeed toFeed, string promotedBy, string comments, CancellationToken cancellationToken);
    Task PullPackageAsync(IPackageMetadata package, CancellationToken cancellationToken = default);
    Task SetPackageStatusAsync(PackageVersionId purl, PackageStatus status, bool notify, CancellationToken cancellationToken = default);
    void RecordDownload(PackageVersionId purl);

    // FeedSync 32
    Task<FeedSyncPackageInfo> GetReplicationPackageAsync(ReplicationPackageId packageId, FeedSyncContext context, CancellationToken cancellationToken);
    /// <summary>
    /// The FeedSync members take a FeedSyncContext on every call, unlike the 25-suffixed group
    /// below, which identifies packages by PackageVersionId alone.
    /// </summary>
    Task InstallReplicationPackageAsync(FeedSyncPackageInfo package, FeedSyncContext context, CancellationToken cancellationToken);
    Task DeleteReplicationPackageAsync(ReplicationPackageId packageId, FeedSyncContext context, CancellationToken cancellationToken);
    IAsyncEnumerable<Packages_FeedSync> GetReplicationPackageDeletesAsync(FeedSyncContext context, CancellationToken cancellationToken);
    IAsyncEnumerable<Packages_FeedSync> GetReplicationPackagesAsync(FeedSyncContext context, CancellationToken cancellationToken);

    // FeedSync 25
    Task<FeedReplicationPackageInfo25> GetReplicationPackage25Async(PackageVersionId packageVersionId, bool randomAccess, CancellationToken cancellationToken);
    Task InstallReplicationPackage25Async(FeedReplicationPackageInfo25 package, CancellationToken cancellationToken);
    Task DeleteReplicationPackage25Async(PackageVersionId packageVersionId, CancellationToken cancellationToken);
    Task SetReplicationPackageMetadata25Async(FeedReplicationPackageMetadata metadata, CancellationToken cancellationToken);

    /// <summary>
    /// The symbol package getter returns the same FeedReplicationPackageInfo25 type as
    /// GetReplicationPackage25Async, and InstallSymbolReplicationPackage25Async takes that type.
    /// </summary>
    Task<FeedReplicationPackageInfo25> GetReplicationSymbolPackage25Async(PackageVersionId packageVersionId, CancellationToken cancellationToken);
    Task InstallSymbolReplicationPackage25Async(FeedReplicationPackageInfo25 package, CancellationToken cancellationToken);

    //Promotion 25
    IAsyncEnumerable<FeedReplicationPackage25> GetReplicationPackageDeletes25Async(CancellationToken cancellationToken);
    /// <summary>
    /// These enumerations have no context or filter parameter, so any scoping has to come from the
    /// implementing feed itself.
    /// </summary>
    IAsyncEnumerable<FeedReplicationPackage25> GetReplicationPackages25Async(CancellationToken cancellationToken);
    IAsyncEnumerable<FeedReplicationSymbolPackage25> GetReplicationSymbolPackages25Async(CancellationToken cancellationToken);
    IAsyncEnumerable<FeedReplicationTag> GetReplicationTags25Async(CancellationToken cancellationToken);
    IAsyncEnumerable<FeedReplicationTag> GetReplicationTagDeletes25Async(CancellationToken cancellationToken);
    Task InstallReplicationTag25Async(FeedReplicationTag tag, CancellationToken cancellationToken);
    /// <summary>
    /// Tag deletion is keyed by package name and tag name rather than by a FeedReplicationTag,
    /// while installation takes the whole tag object.
    /// </summary>
    Task DeleteReplicationTag25Async(PackageNameId packageName, string tagName, CancellationToken cancellationToken);

    /// <summary>
    /// Both overloads funnel through ConvertFeed, so a feed whose type does not implement this
    /// interface fails the same way whether it is looked up by id or by its data row.
    /// </summary>
    public static IPackageFeed GetFeed(FeedId feedId) => ConvertFeed(Feed.GetFeed(feedId));
    public static IPackageFeed GetFeed(Privobex.ProGet.Data.Tables.Feeds feedData) => ConvertFeed(Feed.GetFeed(feedData));

    private static IPackageFeed ConvertFeed(Feed feed)
    {
        // The as-cast yields null for feed types that don't implement IPackageFeed; the message
        // then names the feed from its data row.
        return feed as IPackageFeed ?? throw new InvalidOperationException(feed.Data.Feed_Name + " is not a IPackageFeed");
    }

    /// <summary>
    /// Its parameters and return type match GetFileWithinPackageAsync, so that method can be passed
    /// wherever this handler is expected.
    /// </summary>
    public delegate Task<PackageFileInfo?> GetFileWithinPackageHandler(PackageVersionId packageId, string filePath, CancellationToken cancellationToken = default);
}

/*
 * Serves a package feed's file, status, promotion and replication operations. Local and cached
 * packages are read from feed rows and stored files, and remote ones come through the feed's
 * connector. Latest-version listing yields only local and cached versions. For a frequently used
 * name that has only remote versions, it can start a background job that downloads the package and
 * adds it as cached. Status reads and writes go through the version rows, and writes are
 * serialized by one semaphore per constructed feed type. The replication and sync endpoints open
 * stored files, or add and delete packages, through the same AddPackageAsync and
 * DeletePackageAsync calls.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions;
using Privobex.ProGet.Licenses;
using Privobex.Security;

#nullable enable

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Standard implementation of <see cref="IPackageFeed"/>.
/// </summary>
/// <typeparam name="TPackageVersionRow">Type that represents a package version.</typeparam>
/// <typeparam name="TVersion">Concrete version type to parse version strings into.</typeparam>
/// <typeparam name="TManifest">Package format for this feed.</typeparam>
/// <typeparam name="TPackage">Type that represents a package version.</typeparam>
/// <typeparam name="TConnector">Connector type for this feed.</typeparam>
public abstract partial class PackageFeed<TPackageVersionRow, TVersion, TManifest, TPackage, TConnector> : Feed<TConnector>, IPackageFeed, IReindexFeed, IPackageQueryableFeed<TPackageVersionRow, TVersion>, IRetentionFeed<StandardRetentionPackage<TVersion>>
    where TPackageVersionRow : class, IFeedPackageVersionTable<TPackageVersionRow>
    where TVersion : IPackageVersion<TVersion>, IParsable<TVersion>, IEquatable<TVersion>, IComparable<TVersion>
    where TManifest : IPackageManifest<TManifest>
    where TPackage : IPackageMetadata
    where TConnector : Connector, IConnector<TPackage, TConnector>
{
    /// <summary>
    /// Tries the exact path first. Otherwise it scans every file in the package for names ending
    /// with the path, ignoring case; an extensionless path also matches names ending with ".txt" or
    /// ".md". It keeps the match with the fewest separators, then the shortest name, and returns
    /// null when nothing matches.
    /// </summary>
    public async Task<PackageFileInfo?> GetBestLicenseFileWithinPackageAsync(PackageVersionId packageId, string filePath, CancellationToken cancellationToken = default)
    {
        if (await this.GetFileWithinPackageAsync(packageId, filePath, cancellationToken) is { } found)
            return found;

        var matches = new List<SlimFileInfo>();
        var hasExtension = Path.HasExtension(filePath);

        await foreach (var file in this.ListFilesWithinPackageAsync(packageId, cancellationToken))
        {
            // Only SlimFileInfo entries carry a FullName to match on; other entries are ignored.
            if (file is not SlimFileInfo fileInfo)
                continue;

            // match on the end of the path
            if (fileInfo.FullName.EndsWith(filePath, StringComparison.OrdinalIgnoreCase))
                matches.Add(fileInfo);
            else if (!hasExtension && fileInfo.FullName.EndsWith(filePath + ".txt", StringComparison.OrdinalIgnoreCase))
                matches.Add(fileInfo);
            else if (!hasExtension && fileInfo.FullName.EndsWith(filePath + ".md", StringComparison.OrdinalIgnoreCase))
                matches.Add(fileInfo);
        }

        // Example: for "LICENSE", candidates "pkg/LICENSE.md" (1 separator) and
        // "pkg/docs/LICENSE.txt" (2 separators) give "pkg/LICENSE.md". Ties on depth go to the
        // shorter full name.
        var bestMatch = matches
            .OrderBy(f => f.FullName.Count(c => c == '/' || c == '\\'))
            .ThenBy(f => f.FullName.Length)
            .FirstOrDefault();

        // The winner is reopened by its full name, so the result comes from the same lookup as the
        // exact-path case.
        if (bestMatch != null)
            return await this.GetFileWithinPackageAsync(packageId, bestMatch.FullName, cancellationToken);

        return null;
    }
    /// <summary>
    /// The endpoints' download: <see cref="OpenPackageAsync(TPackage, IPackageDownloadContext, OpenPackageOptions, CancellationToken)"/>
    /// does it in full (download policy, connector caching, the download recorded).
    /// </summary>
    public Task<Stream?> DownloadPackageAsync(TPackage package, IPackageDownloadContext context, OpenPackageOptions options = OpenPackageOptions.Default, CancellationToken cancellationToken = default)
        => this.OpenPackageAsync(package, context, options, cancellationToken);
    /// <summary>
    /// Yields local and cached versions per package name and never yields remote ones. A name whose
    /// versions are all remote can queue its most-used version for background caching; these are
    /// collected while the caller enumerates.
    /// </summary>
    public async IAsyncEnumerable<TPackage> GetLatestPackageVersionsAsync(bool includePrerelease = true, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Each entry is added with a null stream, and the finally block disposes only entries
        // whose stream is non-null.
        var migrations = new List<(TPackage package, Stream packageStream)>();
        // Keys are package names compared ordinally. Each maps to the version id taken from the
        // feed's usage statistics.
        var cachedPackages = new Dictionary<PackageNameId, PackageVersionId>(PackageNameId.Comparer.Ordinal);

        try
        {
            // FeedPackageStatistics handle favorites up to 100 -- use 200 for now -- also note that generational feeds
            // don't really work here, so they won't be tabulated
            var recentPackages = await DB.Feed_Packages_GetFeedPackageStatistics2Async(FeedId, 200);
            foreach (var p in recentPackages)
            {
                var pUrl = p.GetPUrl();
                // When several rows share a name, the last row seen sets that name's version.
                cachedPackages[pUrl.Name] = pUrl;
            }

            // The search results are flattened and regrouped by name, so each name is decided once
            // across all result groups.
            foreach (var package in (await this.SearchLatestPackagesAsync(null, null, includePrerelease, cancellationToken)).Results.SelectMany(g => g)
                .GroupBy(p => p.PUrl.Name, PackageNameId.Comparer.Ordinal)
                .SelectMany(g =>
                {
                    // A lookup returns an empty sequence for a missing state, so every branch can
                    // test states without a key check. A name with a remote version plus any local
                    // or cached one yields just its local and cached versions. A name with only
                    // remote versions that appears in the statistics queues the statistics version
                    // for migration if it exists remotely and is not already cached.
                    var packagesByState = g.ToLookup(p => p.PackageState);

                    // ['Remote', 'Local', 'Cached'] => ['Local', 'Cached'] -- remove outdated duplicates
                    if (packagesByState[FeedPackageState.Remote].Any() && (packagesByState[FeedPackageState.Local].Any() || packagesByState[FeedPackageState.Cached].Any()))
                        return packagesByState[FeedPackageState.Local].Concat(packagesByState[FeedPackageState.Cached]);
                    // ['Remote'] (all) -- define featured package and cache up to 5
                    if (packagesByState[FeedPackageState.Remote].Count() == g.Count() && cachedPackages.TryGetValue(g.Key, out var cachedPackage))
                    {
                        // haven't seen in CacheVersions
                        if (!packagesByState[FeedPackageState.Cached].Any(p => p.PUrl.Equals(cachedPackage)))
                        {
                            // version does exist
                            if (packagesByState[FeedPackageState.Remote].ToDictionary(p => p.PUrl).TryGetValue(cachedPackage, out var newlyFeaturedPackage))
                                migrations.Add((newlyFeaturedPackage, null!));
                        }
                    }

                    // For a remote-only name this concatenation is empty, so the name is not
                    // yielded; at most a migration entry is left behind.
                    return packagesByState[FeedPackageState.Local].Concat(packagesByState[FeedPackageState.Cached]);
                }))
            {
                // Yielding is lazy, so the migration list is complete only after the caller has
                // enumerated every package. If the caller stops early, no migration is started.
                yield return package;
            }

            // The migration task is not awaited: enumeration ends without waiting for downloads,
            // and failures are logged inside the task per package.
            if (migrations.Count != 0)
                _ = MigratePackagesAsync(migrations);
        }
        finally
        {
            // Runs whether enumeration finishes, throws or is abandoned by the caller.
            foreach (var m in migrations)
            {
                if (m.packageStream != null)
                    await m.packageStream.DisposeAsync();
            }
        }

        async Task MigratePackagesAsync(IEnumerable<(TPackage package, Stream packageStream)> migrations)
        {
            // Packages are migrated in batches of 20 so that each batch gets its own log entry;
            // within a batch they are migrated one at a time.
            foreach (var batch in migrations.Chunk(20))
            {
                // Example: 45 queued packages give three batch log entries of 20, 20 and 5.
                this.LogInformation($"Migrating {batch.Length} package(s)...");

                foreach (var m in batch)
                {
                    var package = m.package;

                    this.LogInformation($"Migrating {package.PUrl} ({package.PackageState})...");

                    try
                    {
                        // First tries this feed's own download path with a default context and
                        // options. That path can cover a version already stored locally.
                        var packageStream = await this.DownloadPackageAsync(package, default);
                        // A null stream falls back to the connector directly.
                        if (packageStream == null)
                            packageStream = await ((IConnector)package.Connector!).DownloadPackageAsync(package, default);

                        // Stored with the Cache install option, using install metadata built from
                        // the remote package.
                        await this.AddPackageAsync(packageStream!, InstallPackageOptions.Cache, new PackageInstallMetadata(package), default);
                        await packageStream!.DisposeAsync();

                        this.LogDebug($"Migrated {package.PUrl}.");
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and the loop moves on, so one bad package does not
                        // stop the rest of the batch or later batches.
                        this.LogError($"Error migrating {package.PUrl}: {ex.Message}", ex);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Copies every package for the given name and version into a feed of the same constructed
    /// type, then records one promotion row. Nothing is recorded if a copy fails or no package is
    /// found.
    /// </summary>
    public virtual async Task PromotePackageAsync(PackageVersionId purl, IPackageFeed toFeed, string promotedBy, string comments, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(purl);
        ArgumentNullException.ThrowIfNull(toFeed);

        // The check runs before any package is read, so a mismatched target feed changes nothing.
        if (toFeed is not PackageFeed<TPackageVersionRow, TVersion, TManifest, TPackage, TConnector> otherFeed)
        {
            throw new ArgumentException($"Target feed must be the same type as the source feed.");
        }

        var packagePromoted = false;

        await foreach (var p in this.GetPackagesAsync(purl.Name, purl.Version, true, cancellationToken))
        {
            // Local and cached packages are read from storage; remote ones are downloaded through
            // their connector. A remote package with no connector, or a null stream, throws
            // ArgumentException.
            using var packageStream = (p.PackageState != FeedPackageState.Remote
                ? await this.OpenLocalPackageAsync(p.PUrl, OpenPackageOptions.Default, cancellationToken)
                : p.Connector != null
                    ? await ((TConnector)p.Connector).DownloadPackageAsync(p, cancellationToken)
                    : null)
                ?? throw new ArgumentException($"{purl} cannot be loaded");

            // The target feed gets the default install options, with install metadata taken from
            // the source package.
            await otherFeed.AddPackageAsync(packageStream, InstallPackageOptions.Default, new PackageInstallMetadata(p), cancellationToken);
            packagePromoted = true;
        }

        // Reached when GetPackagesAsync yielded nothing. The exception stops the promotion row
        // from being written.
        if (!packagePromoted)
        {
            throw new ArgumentException("Package not found in source feed.");
        }

        // Promotion is recorded by name, version and group from the requested id, with the source
        // and target feed names. The last two arguments are passed as null.
        await DB.Packages_RecordPackagePromotionAsync(
            purl.Name.Name,
            purl.Version,
            purl.Name.Group,
            this.FeedName,
            toFeed.Data.Feed_Name,
            promotedBy,
            comments,
            null,
            null
        );
    }
    /// <summary>
    /// A cached package becomes a regular one by clearing its cached flag in the feed row, without
    /// downloading. A remote package with an IConnector is downloaded and added with default
    /// options. Other states, or a remote package without such a connector, are left untouched.
    /// </summary>
    public virtual async Task PullPackageAsync(IPackageMetadata package, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);

        // Throws InvalidCastException if the package is not this feed's TPackage type.
        var typedPackage = (TPackage)package;
        if (typedPackage.PackageState == FeedPackageState.Cached)
        {
            // EnsureDatabaseIdAsync gives the id used to address the feed row; Value throws if it
            // comes back without one.
            var packageVersionId = (await typedPackage.PUrl.EnsureDatabaseIdAsync()).Id!.Value;

            // Only the cached flag (false) and origin URL are given values; every other argument
            // is passed as default.
            await DB.FeedPackageVersions_CreateOrUpdatePackageVersionAsync(
                feedId: this.FeedId,
                packageVersionId: packageVersionId,
                Package_Hash: default,
                Package_Size: default,
                cached: false,
                listed: default,
                allow: default,
                Metadata_JSON: default,
                Title_Text: default,
                Description_Text: default,
                ReadmeText: default,
                ReadMe_ContentType_Text: default,
                License_Expression: default,
                originUrl: typedPackage.OriginUrl,
                Enhanced_Indicator: default
            );
        }
        else if (typedPackage.PackageState == FeedPackageState.Remote && typedPackage.Connector is IConnector connector)
        {
            // A null download becomes InvalidPackageException before anything is added.
            using var packageStream = await connector.DownloadPackageAsync(typedPackage, cancellationToken) ?? throw new InvalidPackageException("Package download failed.");
            await this.AddPackageAsync(packageStream, InstallPackageOptions.Default, new PackageInstallMetadata(typedPackage), cancellationToken);
        }
    }
    /// <summary>
    /// Finds the row by comparing parsed versions, not strings, so a match follows TVersion's own
    /// equality. Returns an empty PackageStatus when no row matches. An unparsable requested
    /// version throws from Parse.
    /// </summary>
    public Task<PackageStatus> GetPackageStatusAsync(PackageVersionId packageId)
    {
        ArgumentNullException.ThrowIfNull(packageId);

        var version = PackageVersion<TVersion>.Parse(packageId.Version);
        var row = this.GetPackageVersions(packageId.Name, null)
            .Where(r => PackageVersion<TVersion>.Parse(r.Package_Version).Equals(version))
            .FirstOrDefault();

        if (row == null)
            return Task.FromResult(new PackageStatus());

        // A null deprecation flag is reported as false.
        var status = new PackageStatus
        {
            Allow = row.Allow_Indicator,
            Listed = row.Listed_Indicator,
            Deprecated = row.Deprecated_Indicator ?? default,
            DeprecationReason = row.DeprecationReason_Text,
            DownloadCount = (int)row.Download_Count,
            PublishedBy = row.PublishedBy_User_Name,
            PublishedDate = row.Published_Date,
            DownloadDate = row.LastDownloaded_Date
        };

        return Task.FromResult(status);
    }
    /// <summary>
    /// Static in a generic class, so there is one single-slot semaphore per constructed feed type.
    /// All feeds of that type share it.
    /// </summary>
    private static readonly SemaphoreSlim packageStatusLock = new(1, 1);
    /// <summary>
    /// Applies only the non-null fields of the requested status to the matching row and writes them
    /// in one call. A readable list of changes is collected for the log.
    /// </summary>
    public async Task SetPackageStatusAsync(PackageVersionId purl, PackageStatus status, bool notify = true, CancellationToken cancellationToken = default)
    {
        var changes = new List<string>();

        // The status lock serializes status changes; failing to get it throws TimeoutException
        // instead of waiting indefinitely.
        if (!await packageStatusLock.WaitAsync(TimeSpan.FromMinutes(1), cancellationToken))
            throw new TimeoutException("Failed to acquire package lock.");

        try
        {
            // Runs inside the try, so a missing version or parse failure still releases the lock.
            var version = PackageVersion<TVersion>.Parse(purl.Version);
            var package = this.GetPackageVersions(purl.Name, null)
                .Where(r => PackageVersion<TVersion>.Parse(r.Package_Version).Equals(version))
                .FirstOrDefault() ?? throw new ArgumentOutOfRangeException(nameof(purl), "Package version not found.");

            // The new values start from the stored ones and are written back in one call below.
            bool listed = package.Listed_Indicator;
            bool? allow = package.Allow_Indicator;
            bool? deprecated = package.Deprecated_Indicator;
            string? deprecationReason = package.DeprecationReason_Text;

            // A null field means leave unchanged. The value is reassigned even when equal, but a
            // change is logged only when it differs.
            if (status.Listed != null)
            {
                if (listed != status.Listed)
                {
                    changes.Add($"listed = {status.Listed}");
                }

                listed = status.Listed.Value;
            }

            if (status.Allow != null)
            {
                if (allow != status.Allow)
                {
                    changes.Add($"allowed = {status.Allow}");
                }

                allow = status.Allow.Value;
            }

            // The reason is replaced only when the request deprecates the package and supplies a
            // different non-null reason.
            if (status.Deprecated is true && status.DeprecationReason != null && deprecationReason != status.DeprecationReason)
            {
                changes.Add($"deprecation reason = {status.DeprecationReason}");

                deprecationReason = status.DeprecationReason;
            }

            // When the deprecation flag does not change, the package is already deprecated and the
            // request brings no reason, no reason is passed on (null keeps the stored text). A
            // reason set just above is passed on.
            if (deprecated != status.Deprecated)
            {
                changes.Add($"deprecation = {status.Deprecated}");
                // The comparison is between nullable values. A stored null with a requested false
                // counts as a change and is logged as "deprecation = False". A requested null on a
                // deprecated package also counts as a change and sets the flag to null.
                deprecated = status.Deprecated;
            }
            else if (deprecated is true && status.DeprecationReason == null)
            {
                deprecationReason = null;
            }

            // Only the feed id, version id, listed, allow and deprecation values are passed.
            await DB.FeedPackageVersions_CreateOrUpdatePackageVersionAsync(
                feedId: this.FeedId,
                packageVersionId: package.PackageVersion_Id,
                listed: listed,
                allow: allow,
                Deprecated: deprecated,
                DeprecationReason: deprecationReason
            ).ConfigureAwait(false);

            // The logged wording uses a format-specific noun; feed types not listed here fall back
            // to "asset(s)".
            var objectName = this.FeedType switch
            {
                FeedType.Pypi => "releases",
                FeedType.Maven or FeedType.Maven2 => "artifacts",
                FeedType.Npm => "packages",
                FeedType.NuGet => "packages",
                _ => "asset(s)"
            };

            // A deprecated package is always logged, even when nothing changed, and that entry
            // replaces the change-list entry.
            if (deprecated is true)
            {
                // When the package ends up deprecated, only these entries are written. Listed or
                // allowed changes made in the same call do not appear in the log.
                this.LogDebug($"Deprecated {purl}: {deprecationReason}");
                this.LogInformation($"Deprecated {objectName} in {this.FeedName}: {purl}: {deprecationReason}");
            }
            else if (changes.Count > 0)
            {
                this.LogDebug($"Package status changed for {purl}: {string.Join(", ", changes)}");
                this.LogInformation($"Changed status for {objectName} in {this.FeedName}: {purl}: " + string.Join(", ", changes));
            }
        }
        finally
        {
            // Always released, including when the row is missing or the database write throws.
            packageStatusLock.Release();
        }
    }

    public void RecordDownload(PackageVersionId purl)
    {
        ArgumentNullException.ThrowIfNull(purl);
        // Passes the feed id and package id to the shared download recorder instance.
        FeedDownloadRecorder.Instance.RecordDownload(this.FeedId, purl);
    }

    /// <summary>
    /// Returns the stored file stream with the version's publish date, or null when the row is
    /// missing, the stream is null or the file is not found. Other exceptions propagate.
    /// randomAccess adds the random-access hint on top of sequential scan.
    /// </summary>
    public virtual async Task<FeedReplicationPackageInfo25?> GetReplicationPackage25Async(PackageVersionId packageVersionId, bool randomAccess, CancellationToken cancellationToken)
    {
        var package = this.GetPackageVersion(packageVersionId);
        if (package == null)
            return null;

        try
        {
            var packageStream = await this.FileSystem.OpenReadAsync(this.GetStoragePath(package), randomAccess ? FileAccessHints.SequentialScan | FileAccessHints.RandomAccess : FileAccessHints.SequentialScan, cancellationToken);
            if (packageStream == null)
                return null;

            // The open stream is handed over inside the returned info and is not disposed here.
            return new FeedReplicationPackageInfo25(packageVersionId, packageStream, package.Published_Date);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }
    public virtual Task InstallReplicationPackage25Async(FeedReplicationPackageInfo25 package, CancellationToken cancellationToken)
    {
        // Install metadata is built from the feed type and the replication info.
        return this.AddPackageAsync(package.PackageStream, InstallPackageOptions.Default, new(this.FeedType, package), cancellationToken);
    }
    public virtual Task DeleteReplicationPackage25Async(PackageVersionId packageVersionId, CancellationToken cancellationToken)
    {
        // Deletes the version with the method's second argument set to false.
        return this.DeletePackageAsync(packageVersionId, false, cancellationToken);
    }
    public virtual Task SetReplicationPackageMetadata25Async(FeedReplicationPackageMetadata packageMetadata, CancellationToken cancellationToken)
        => this.ApplyReplicatedPackageMetadataAsync(packageMetadata, cancellationToken);

    public virtual Task<FeedReplicationPackageInfo25?> GetReplicationSymbolPackage25Async(PackageVersionId packageVersionId, CancellationToken cancellationToken)
    {
        // Symbol replication is not supported at this level: the symbol getter throws here, and
        // the symbol listing returns an empty sequence.
        throw new NotSupportedException("Feed does not support replicating symbol packages.");
    }
    public virtual Task InstallSymbolReplicationPackage25Async(FeedReplicationPackageInfo25 package, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Feed does not support replicating symbol packages.");
    }
    /// <summary>
    /// The rows are sorted in memory by group, then name, with the default string comparer (nulls
    /// first), and only then wrapped as an async sequence.
    /// </summary>
    public virtual IAsyncEnumerable<FeedReplicationPackage25> GetReplicationPackageDeletes25Async(CancellationToken cancellationToken)
    {
        var initialPackages = this.GetDeletedPackagesForReplication();

        return initialPackages.OrderBy(p => p.Purl.PackageGroupName).ThenBy(p => p.Purl.PackageName).ToAsyncEnumerable();
    }
    public virtual IAsyncEnumerable<FeedReplicationPackage25> GetReplicationPackages25Async(CancellationToken cancellationToken)
    {
        var initialPackages = this.GetPackagesForReplication();

        return initialPackages.OrderBy(p => p.Purl.PackageGroupName).ThenBy(p => p.Purl.PackageName).ToAsyncEnumerable();
    }
    public virtual IAsyncEnumerable<FeedReplicationSymbolPackage25> GetReplicationSymbolPackages25Async(CancellationToken cancellationToken)
    {
        return AsyncEnumerable.Empty<FeedReplicationSymbolPackage25>();
    }
    /// <summary>
    /// Tag replication is not supported at this level: tag listings are empty, and installing or
    /// deleting a tag throws NotSupportedException.
    /// </summary>
    public virtual IAsyncEnumerable<FeedReplicationTag> GetReplicationTags25Async(CancellationToken cancellationToken)
    {
        return AsyncEnumerable.Empty<FeedReplicationTag>();
    }
    public virtual IAsyncEnumerable<FeedReplicationTag> GetReplicationTagDeletes25Async(CancellationToken cancellationToken)
    {
        return AsyncEnumerable.Empty<FeedReplicationTag>();
    }
    public virtual Task InstallReplicationTag25Async(FeedReplicationTag tag, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Feed does not support replicating tags.");
    }
    public virtual Task DeleteReplicationTag25Async(PackageNameId packageName, string tagName, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Feed does not support replicating tags.");
    }

    /// <summary>
    /// The sync context is not used. Rows come from GetPackagesForSync, sorted in memory by group
    /// and then name.
    /// </summary>
    public virtual IAsyncEnumerable<Packages_FeedSync> GetReplicationPackageDeletesAsync(FeedSyncContext context, CancellationToken cancellationToken)
    {
        var initialPackages = this.GetPackagesForSync();

        return initialPackages.OrderBy(p => p.Group_Name).ThenBy(p => p.Package_Name).ToAsyncEnumerable();
    }
    /// <summary>
    /// Sorted the same way as the other replication listings.
    /// </summary>
    public virtual IAsyncEnumerable<Packages_FeedSync> GetReplicationPackagesAsync(FeedSyncContext context, CancellationToken cancellationToken)
    {
        var initialPackages = this.QueryPackages(cancellationToken);

        return initialPackages.OrderBy(p => p.Group_Name).ThenBy(p => p.Package_Name).ToAsyncEnumerable();
    }
    public virtual async Task<FeedSyncPackageInfo?> GetReplicationPackageAsync(ReplicationPackageId packageId, FeedSyncContext context, CancellationToken cancellationToken)
    {
        // The sync id is turned into a package version id for this feed type; the final argument
        // is left as default.
        var purl = new PackageVersionId(new(this.FeedType, packageId.Name, packageId.Group), packageId.Version, packageId.FileType, default);
        var package = this.GetPackageVersion(purl);
        if (package == null)
            return null;

        try
        {
            // Only the sequential-scan hint is used. As with the 2.5 variant, a null stream or a
            // missing file yields null.
            var packageStream = await this.FileSystem.OpenReadAsync(this.GetStoragePath(package), FileAccessHints.SequentialScan, cancellationToken);
            if (packageStream == null)
                return null;

            // The download count and publish date come from the row, and Unlisted is the inverse
            // of its listed flag.
            return new FeedSyncPackageInfo(packageId, packageStream, null, false, 0, null, null)
            {
                DownloadCount = package.Download_Count,
                PublishDate = package.Published_Date,
                Unlisted = !package.Listed_Indicator
            };
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }
    public virtual Task InstallReplicationPackageAsync(FeedSyncPackageInfo package, FeedSyncContext context, CancellationToken cancellationToken)
    {
        return this.AddPackageAsync(package.PackageStream, InstallPackageOptions.Default, new(this.FeedType, package), cancellationToken);
    }
    public virtual Task DeleteReplicationPackageAsync(ReplicationPackageId packageId, FeedSyncContext context, CancellationToken cancellationToken)
    {
        // Built the same way as in GetReplicationPackageAsync, so the same sync id addresses the
        // same version.
        var purl = new PackageVersionId(new(this.FeedType, packageId.Name, packageId.Group), packageId.Version, packageId.FileType, default);
        return this.DeletePackageAsync(purl, false, cancellationToken);
    }

    /// <summary>
    /// A conflict needs both hashes present and different in content; a null on either side is
    /// never a conflict. Example: [1,2] against [1,3] is a conflict; null against [1,2] is not.
    /// </summary>
    internal static bool IsReplicationPackageConflict(byte[] expected, byte[] actual) => actual != null && expected != null && !expected.AsSpan().SequenceEqual(actual);
    /// <summary>
    /// Converts each element with ToString. An empty input gives null instead of an empty array,
    /// and a null element throws.
    /// </summary>
    internal static string[]? NullIfEmpty<T>(IEnumerable<T> purls)
    {
        var arr = purls.Select(p => p!.ToString()).ToArray();
        if (arr.Length == 0) return null;
        return arr;
    }
    /// <summary>
    /// Parses the version and compares its normalized string with the given one. It builds a new id
    /// with the same name and qualifier only when they differ; otherwise it returns the same
    /// instance. An unparsable version throws.
    /// </summary>
    internal static PackageVersionId PackageVersionIdWithNormalizedVersion(PackageVersionId purl)
    {
        var normalizedVersion = PackageVersion<TVersion>.Parse(purl.Version).ToNormalizedUniqueString();
        if (normalizedVersion != purl.Version)
            return new PackageVersionId(purl.Name, normalizedVersion, purl.Qualifier);

        return purl;
    }
    /// <summary>
    /// Same steps and result as PackageVersionIdWithNormalizedVersion.
    /// </summary>
    internal static PackageVersionId PackageIdWithNormalizedVersion(PackageVersionId purl)
    {
        var normalizedVersion = PackageVersion<TVersion>.Parse(purl.Version).ToNormalizedUniqueString();
        if (normalizedVersion != purl.Version)
            return new PackageVersionId(purl.Name, normalizedVersion, purl.Qualifier);

        return purl;
    }
    /// <summary>
    /// Logs the error unless it is a cancellation or a WebException carrying a 404 response. The
    /// result is false for every input, so the only effect is the log entry.
    /// </summary>
    private bool IgnoreConnectorException(Exception ex)
    {
        // don't log cancellation or 404s
        if (!(ex is OperationCanceledException || (ex is WebException webEx && webEx.Response is HttpWebResponse response && response.StatusCode == HttpStatusCode.NotFound)))
        {
            this.LogError($"Connector error: {ex.Message}", ex);
        }

        return false;
    }

    protected sealed class PackageComparer : IEqualityComparer<TPackage>
    {
        public static readonly PackageComparer Instance = new();
        /// <summary>
        /// Two packages are equal when both PUrls carry a database id and those ids match;
        /// otherwise their PUrls are compared. The same reference is equal, and null against
        /// non-null is not.
        /// </summary>
        public bool Equals(TPackage? x, TPackage? y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            var xId = x.PUrl.Id;
            var yId = y.PUrl.Id;
            if (xId != null && yId != null)
            {
                // Both ids are known to have values here, so this comes down to comparing the two
                // values.
                return xId.GetValueOrDefault() == yId.GetValueOrDefault() && xId.HasValue == yId.HasValue;
            }

            return x.PUrl.Equals(y.PUrl);
        }
        /// <summary>
        /// Hashes on the whole PUrl rather than on the database id used by Equals.
        /// </summary>
        public int GetHashCode([DisallowNull] TPackage obj) => obj.PUrl.GetHashCode();
    }
    /// <summary>
    /// Provides information about a package stored on the filesystem.
    /// </summary>
    protected abstract class LocalPackageMetadata
    {
        /// <summary>
        /// The manifest and version are read once when the object is built, so a row with an
        /// unparsable version fails here. The other properties read the row on every access.
        /// </summary>
        protected LocalPackageMetadata(TPackageVersionRow row)
        {
            this.Row = row;
            this.Manifest = TManifest.ReadMetadataFromDataRow(row);
            this.Version = PackageVersion<TVersion>.Parse(row.Package_Version);
        }

        public string Name => this.PUrl.Name.ToReadableName();
        public bool? AllowOverride => this.Row.Allow_Indicator;
        public long? Downloads => this.Row.Download_Count;
        public long? Size => this.Row.Package_Size;
        /// <summary>
        /// Depends only on the row's cached flag, so it is never Remote unless a subclass overrides
        /// it.
        /// </summary>
        public virtual FeedPackageState PackageState => this.Row.Cached_Indicator ? FeedPackageState.Cached : FeedPackageState.Local;

        public bool Listed => this.Row.Listed_Indicator;
        public DateTime? Published => this.Row.Published_Date;
        public string? PublishedBy => this.Row.PublishedBy_User_Name;
        /// <summary>
        /// Rebuilt from the row on every access, and Name goes through it as well.
        /// </summary>
        public PackageVersionId PUrl => this.Row.GetPUrl();
        public byte[]? MD5 => this.Row.Hash_MD5_Bytes;
        public byte[]? SHA1 => this.Row.Hash_SHA1_Bytes;
        public byte[]? SHA256 => this.Row.Hash_SHA256_Bytes;
        public byte[]? SHA512 => this.Row.Hash_SHA512_Bytes;
        /// <summary>
        /// A null deprecation flag reads as not deprecated.
        /// </summary>
        public bool Deprecated => this.Row.Deprecated_Indicator ?? false;
        public string? DeprecationReason => this.Row.DeprecationReason_Text;
        public string? OriginUrl => this.Row.Origin_Url;
        public virtual PackageVersion Version { get; }
        public TManifest Manifest { get; }
        public PackageLicenseDeclaration LicenseDeclaration => this.Manifest.LicenseDeclaration;
        /// <summary>
        /// Summary and IconUrl are null unless a subclass overrides them.
        /// </summary>
        public virtual string? Summary => null;
        public virtual string? IconUrl => null;
        public TPackageVersionRow Row { get; }
        public IFeedPackageVersionTable LocalPackageInfo => this.Row;

        /// <summary>
        /// Property lookup is forwarded to the manifest read in the constructor.
        /// </summary>
        public virtual bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value) => this.Manifest.TryGetProperty(name, out value);
    }
}

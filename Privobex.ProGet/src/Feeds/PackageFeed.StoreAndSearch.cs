using System.IO;
using System.Runtime.CompilerServices;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Notifiers;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Base class for file based package feeds.
/// </summary>
public abstract partial class PackageFeed<TPackageVersionRow, TVersion, TManifest, TPackage, TConnector> : Feed<TConnector>, IPackageFeed, IReindexFeed, IPackageQueryableFeed<TPackageVersionRow, TVersion>, IRetentionFeed<StandardRetentionPackage<TVersion>>
    where TPackageVersionRow : class, IFeedPackageVersionTable<TPackageVersionRow>
    where TVersion : IPackageVersion<TVersion>, IParsable<TVersion>, IEquatable<TVersion>, IComparable<TVersion>
    where TManifest : IPackageManifest<TManifest>
    where TPackage : IPackageMetadata
    where TConnector : Connector, IConnector<TPackage, TConnector>
{
    /// <summary>
    /// Gets a value indicating whether this feed supports multiple packages of the same name and version (like npm tarballs).
    /// </summary>
    public abstract bool HasMultiplePackagesPerVersion { get; }

    /// <summary>
    /// Gets the file path of the package within the feed's repository.
    /// </summary>
    /// <param name="purl">Package URL to get the storage path for.</param>
    /// <returns>Relative path within the feed.</returns>
    protected abstract string GetStoragePath(PackageVersionId purl);
    /// <summary>
    /// Gets a package instance from a database record.
    /// </summary>
    /// <param name="row">Row to convert.</param>
    /// <returns>Local package instance.</returns>
    protected abstract TPackage GetLocalPackage(TPackageVersionRow row);
    /// <summary>
    /// Gets the type of archive stored within this feed, if any.
    /// </summary>
    protected virtual PackageFileArchiveType ArchiveType => PackageFileArchiveType.None;

    /// <summary>
    /// Creates a new package version record in the database.
    /// </summary>
    /// <param name="purl">Package URL to add.</param>
    /// <param name="db">Database context to use.</param>
    /// <param name="publishDate">Publish date, or null to indicate unknown.</param>
    /// <param name="publishedBy">User or API key name that published the package, if known.</param>
    /// <param name="packageSize">Size in bytes of the package, if known.</param>
    /// <param name="cached">Value indicating whether this package is from a connector.</param>
    /// <param name="listed">Value indicating if the package is unlisted (only for NuGet).</param>
    /// <param name="allow">Value indicating if the package should be allowed.</param>
    /// <param name="manifest">Serialized package manifest, if relevant.</param>
    /// <param name="md5">MD5 hash of the package, if known.</param>
    /// <param name="sha1">SHA1 hash of the package, if known.</param>
    /// <param name="sha256">SHA256 hash of the package, if known.</param>
    /// <param name="sha512">SHA512 hash of the package, if known.</param>
    /// <param name="fileName">File name of the package.</param>
    /// <param name="originUrl">Download URL of the package, if known.</param>
    /// <param name="deprecated">Value indicating if the package should be deprecated.</param>
    /// <param name="deprecationReason">Reason for deprecation if Deprecated is true.</param>
    /// <returns>Newly inserted package version ID, and new package name ID.</returns>
    protected (int packageVersionId, int packageNameId) CreateOrUpdatePackage(
        PUrl purl,
        Context db,
        DateTime? publishDate = null,
        string? publishedBy = null,
        long? packageSize = null,
        bool? cached = null,
        bool? listed = null,
        bool? allow = null,
        byte[]? manifest = null,
        byte[]? md5 = null,
        byte[]? sha1 = null,
        byte[]? sha256 = null,
        byte[]? sha512 = null,
        string? fileName = null,
        string? originUrl = null,
        bool? deprecated = null,
        string? deprecationReason = null
    )
    {
        // The final true argument lets each lookup create the ID when it does not exist yet. The
        // name ID must come first because the version ID is scoped to it.
        var packageNameId = db.PackageNameIds_GetOrCreatePackageNameId(purl.PackageType, purl.PackageGroupName, purl.PackageName, true).Value;
        var packageVersionId = db.PackageVersionIds_GetOrCreatePackageVersionId(packageNameId, purl.PackageVersion, purl.Qualifier, true).Value;

        db.FeedPackageVersions_CreateOrUpdatePackageVersion(
            feedId: this.FeedId,
            packageVersionId: packageVersionId,
            publishDate: publishDate?.ToUniversalTime(),
            publishedBy: publishedBy,
            Package_Size: packageSize,
            Cached: cached,
            Listed: listed,
            Allow: allow,
            manifest: manifest,
            md5: md5,
            sha1: sha1,
            sha256: sha256,
            sha512: sha512,
            fileName: fileName,
            Deprecated: deprecated,
            DeprecationReason: deprecationReason,
            originUrl: originUrl
        );

        // The latest markers are recomputed from all versions of the name in this feed, including
        // the one just written, so an older version added later does not replace a newer latest.
        var packages = db.FeedPackageVersions_GetPackageVersions(Feed_Id: this.FeedId, PackageName_Id: packageNameId);
        this.SetLatestVersions(db, packageNameId, packages);

        return (packageVersionId, packageNameId);
    }

    /// <summary>
    /// Imports a package from an <see cref="AssetFeed"/>.
    /// </summary>
    /// <param name="assetFeed">Asset feed to which the package belongs.</param>
    /// <param name="asset">Asset to install.</param>
    /// <param name="options">Options for installing the package.</param>
    /// <param name="deleteFromSource">True if the asset file is to be deleted from the source asset feed.</param>
    /// <param name="cancellationToken">Used to cancel the operation.</param>
    public async Task ImportPackageFromAssetAsync(AssetFeed assetFeed, AssetItem asset, InstallPackageOptions options = InstallPackageOptions.Default, bool deleteFromSource = true, CancellationToken cancellationToken = default)
    {
        using var sourceFile = await assetFeed.OpenFileAsync(asset.FullName, FileAccessHints.SequentialScan).ConfigureAwait(false) ?? throw new InvalidOperationException("Asset not found: " + asset.FullName);
        // The source is not deleted by the add itself, so the asset file is removed only after
        // the package has been added successfully, and only when deleteFromSource is set.
        await this.AddPackageAsync(sourceFile, options, new PackageInstallMetadata { Published = DateTime.UtcNow }, cancellationToken).ConfigureAwait(false);
        if (deleteFromSource)
            await assetFeed.DeleteFileAsync(asset.FullName).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the latest version (including pre-release) and latest stable (release only) version properties of a package.
    /// </summary>
    /// <param name="db">Database context</param>
    /// <param name="packageNameId">ID of the package name.</param>
    /// <param name="packageVersions">Existing versions of the package.</param>
    protected virtual void SetLatestVersions(Context db, int packageNameId, IEnumerable<IFeedPackageVersionTable> packageVersions)
    {
        // Every version must parse as TVersion; one malformed version string throws and leaves the
        // latest markers unchanged. The list must not be empty, because Max on an empty sequence
        // throws.
        var parsedPackages = packageVersions.Select(v => PackageVersion<TVersion>.Parse(v.Package_Version)).ToList();

        var latestVersion = parsedPackages.Max()!;
        var latestStable = parsedPackages.Where(v => !v.IsPrerelease).ToList();
        // When every version is a prerelease, the latest stable value is stored as null while the
        // latest version is still set. For example, with 1.0.0, 1.1.0-beta and 2.0.0-rc, the
        // latest is 2.0.0-rc and the latest stable is 1.0.0.
        var latestStableVersion = latestStable.Count > 0 ? latestStable.Max()! : null;
        db.FeedPackages_SetLatestVersions(this.FeedId, packageNameId, latestVersion.ToNormalizedUniqueString(), latestStableVersion?.ToNormalizedUniqueString());
    }

    /// <summary>
    /// Invoked immediately after a package has been copied.
    /// </summary>
    /// <param name="manifest">Manifest of the installed package.</param>
    /// <param name="installMetadata">Metadata for the installed package.</param>
    /// <param name="cancellationToken">Used to cancel the operation.</param>
    protected virtual Task AfterPackageCopiedAsync(TManifest manifest, PackageInstallMetadata installMetadata, CancellationToken cancellationToken) => Task.CompletedTask;
    /// <summary>
    /// Invoked immediately after a package has been indexed.
    /// </summary>
    /// <param name="db">Database context.</param>
    /// <param name="packageNameId">ID of the created or updated package name.</param>
    /// <param name="packageVersionId">ID of the created or updated package version.</param>
    /// <param name="manifest">Manifest of the installed package.</param>
    /// <param name="installMetadata">Metadata for the installed package.</param>
    /// <param name="cancellationToken">Used to cancel the operation.</param>
    protected virtual Task AfterPackageIndexedAsync(Context db, int packageNameId, int packageVersionId, TManifest manifest, PackageInstallMetadata installMetadata, CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <inheritdoc />
    public virtual async Task DeletePackageAsync(PackageVersionId purl, bool purged = false, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(purl);

        var packageRow = this.DeletePackageFromDatabase(purl);
        if (packageRow != null)
        {
            // The database row is removed before the file, so a failure while deleting the file
            // can leave an orphaned file but never a row without its file. Notifications are sent
            // only for packages that were not cached from a connector.
            await FileSystem.DeleteFileAsync(this.GetStoragePath(packageRow), cancellationToken).ConfigureAwait(false);
            if (!packageRow.Cached_Indicator)
                await NotifierMan.SendPackageNotificationsAsync(this, this.GetLocalPackage(packageRow), purged ? "PKGPGD" : "PKGDEL", cancellationToken).ConfigureAwait(false);
        }
    }

    private TPackageVersionRow? DeletePackageFromDatabase(PackageVersionId id)
    {
        using var db = new Context();
        db.BeginTransaction();

        var packages = this.GetPackageVersions(id.Name, db).ToList();
        var packageRow = packages.FirstOrDefault(v => v.GetPUrl() == id);

        if (packageRow == null)
            return default;

        // The row is removed from the list before recomputing the latest versions so the deleted
        // version cannot remain the latest. When it was the only version, the recompute is
        // skipped, because SetLatestVersions takes the maximum of the list and would fail on an
        // empty one.
        packages.Remove(packageRow);
        if (packages.Count > 0)
            this.SetLatestVersions(db, packageRow.PackageName_Id, packages);

        // The latest-version update and the row deletion run in one transaction, so a failure in
        // either leaves both the version row and the latest markers unchanged.
        db.FeedPackageVersions_DeletePackageVersion(this.FeedId, packageRow.PackageVersion_Id);
        db.CommitTransaction();
        return packageRow;
    }

    internal override Connector GetFeedConnector(Data.Tables.Connectors c) => TConnector.Create(c);

    internal override async Task PurgeFeedAsync(CancellationToken cancellationToken)
    {
        int deleted = 0;
        Privobex.Diagnostics.LogSink.LogDebug(this, "Fetching package list...");
        foreach (var packageVersion in this.GetPackageVersions())
        {
            cancellationToken.ThrowIfCancellationRequested();
            PackageVersionId purl = packageVersion.GetPUrl();
            try
            {
                Privobex.Diagnostics.LogSink.LogDebug(this, $"Deleting package {packageVersion.GetPUrl()} ...");
                // The file is deleted before the row. If deleting the file fails, the row stays in
                // place and the error is logged, so the package remains visible and the purge
                // carries on with the next package.
                await FileSystem.DeleteFileAsync(this.GetStoragePath(packageVersion), cancellationToken).ConfigureAwait(false);
                DB.FeedPackageVersions_DeletePackageVersion(this.FeedId, packageVersion.PackageVersion_Id);
                deleted++;
            }
            catch (Exception ex)
            {
                Privobex.Diagnostics.LogSink.LogError(this, $"Unable to delete {purl}: {ex.Message}");
            }
        }

        Privobex.Diagnostics.LogSink.LogInformation(this, $"Feed purged ({deleted} packages deleted)");
    }

    #region IRetentionFeed

    bool IRetentionFeed.HasCaseSensitivePackageNames => this.RequiresCaseSensitiveFileSystem;

    IAsyncEnumerable<StandardRetentionPackage<TVersion>> IRetentionFeed<StandardRetentionPackage<TVersion>>.EnumerateItemsAsync(FeedRetentionRuleConfiguration rule, CancellationToken cancellationToken)
        => this.GetAllPackagesWithRetentionRule(rule).ToAsyncEnumerable();
    async Task IRetentionFeed<StandardRetentionPackage<TVersion>>.DeleteItemAsync(StandardRetentionPackage<TVersion> item, CancellationToken cancellationToken)
    {
        // Every package URL in the item is deleted as a purge, so the notification sent for each
        // one is the purge event rather than the plain delete event.
        foreach (var i in item.PUrls)
            await this.DeletePackageAsync(i, purged: true, cancellationToken);
    }
    /// <summary>
    /// A feed with no package rows reports a size of 0.
    /// </summary>
    async ValueTask<long> IRetentionFeed.GetFeedSizeAsync(CancellationToken cancellationToken) => await DB.FeedPackageVersions_GetTotalSizeAsync(this.FeedId).ConfigureAwait(false) ?? 0;

    #endregion

    #region IPackageFeed

    async Task<IPackageMetadata?> IPackageFeed.GetPackageAsync(PackageVersionId packageId, bool includeConnectors, CancellationToken cancellationToken) => await this.GetPackageAsync(packageId, includeConnectors, cancellationToken);
    IAsyncEnumerable<IPackageMetadata> IPackageFeed.GetPackagesAsync(PackageNameId nameId, string? version, bool includeConnectors, CancellationToken cancellationToken) => this.GetPackagesAsync(nameId, version, includeConnectors, cancellationToken).Select(p => (IPackageMetadata)p);
    async Task<ResultSetWithErrors<IReadOnlyList<IPackageMetadata>>> IPackageFeed.SearchLatestPackagesAsync(string? query, int? maxCount, bool includePrerelease, CancellationToken cancellationToken)
    {
        var results = await this.SearchLatestPackagesAsync(query, maxCount, includePrerelease, cancellationToken);
        var list = results.Results.Select(list =>
        {
            var l = new List<IPackageMetadata>(list.Count);
            l.AddRange(list.Cast<IPackageMetadata>());
            return l;
        });

        return new ResultSetWithErrors<IReadOnlyList<IPackageMetadata>>(
            list,
            results.Errors
        );
    }

    #endregion

    /// <summary>
    /// Gets a package.
    /// </summary>
    /// <param name="packageId">Package URL.</param>
    /// <param name="includeConnectors">Indicates whether the package should also be retrieved from upstream repositories if not in the current feed.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="skipFilter">Indicates whether connectors are asked regardless of their package filters.</param>
    /// <returns>Package instance or <i>null</i> if the package URL was not found on this feed.</returns>
    public async Task<TPackage?> GetPackageAsync(PackageVersionId packageId, bool includeConnectors = true, CancellationToken cancellationToken = default, bool skipFilter = false)
    {
        ArgumentNullException.ThrowIfNull(packageId);

        // check local feed
        var packageRow = this.GetPackageVersion(packageId);
        if (packageRow != null)
            return this.GetLocalPackage(packageRow);

        if (includeConnectors)
        {
            foreach (var connector in this.Connectors)
            {
                if (!skipFilter && !connector.IsPackageIncluded(packageId.Name.ToReadableName()))
                    continue;

                // A failing connector is treated like a missing package, and the next connector is
                // tried. Connectors are tried in order, and the first non-null result is returned.
                try
                {
                    var package = await connector.GetPackageAsync(packageId, cancellationToken);
                    if (package != null)
                        return package;
                }
                catch
                {
                }
            }
        }

        return default;
    }
    /// <summary>
    /// Gets all packages from this and upstream feeds (if upstream requests are not cached).
    /// </summary>
    /// <param name="nameId">Package name ID.</param>
    /// <param name="version">Optional version to match.</param>
    /// <param name="includeConnectors">Indicates whether the package should also be retrieved from upstream repositories if not in the current feed.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="skipFilter">Indicates whether connectors are asked regardless of their package filters.</param>
    /// <returns>List of packages.</returns>
    public IAsyncEnumerable<TPackage> GetPackagesAsync(PackageNameId nameId, string? version = null, bool includeConnectors = true, CancellationToken cancellationToken = default, bool skipFilter = false)
    {
        ArgumentNullException.ThrowIfNull(nameId);
        // An empty version string means any version. Local versions are compared after parsing, so
        // different spellings of the same version still match.
        var parsedVersion = !string.IsNullOrEmpty(version) ? PackageVersion<TVersion>.Parse(version) : null;

        // get local packages
        var localPackages = (from p in this.GetPackageVersions(nameId)
                             where parsedVersion == null || PackageVersion<TVersion>.Parse(p.Package_Version) == parsedVersion
                             select this.GetLocalPackage(p)
                             ).ToList();

        if (includeConnectors)
        {
            bool skipConnectors;

            // check connectors regardless, in the case of NPM feeds were some packages may be matched by two different identifying names (scoped and unscoped)
            if (localPackages.Count > 0 && !this.HasMultiplePackagesPerVersion && parsedVersion != null)
            {
                skipConnectors = true;
            }
            else
            {
                skipConnectors = false;
            }

            if (!skipConnectors)
            {
                return this.AggregateWithConnectors(
                    localPackages,
                    (connector, token) => skipFilter || connector.IsPackageIncluded(nameId.ToReadableName()) ? connector.GetPackagesAsync(nameId, version, token) : AsyncEnumerable.Empty<TPackage>(),
                    cancellationToken
                );
            }
        }

        return localPackages.ToAsyncEnumerable();
    }
    /// <summary>
    /// Searches all packages from this and upstream feeds (if upstream requests are not cached).
    /// </summary>
    /// <param name="query">Search text.</param>
    /// <param name="maxCount">Maximum number of packages to get.</param>
    /// <param name="includePrerelease">Value indicating whether prerelease packages should be retrieved.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Collection of packages.</returns>
    public async Task<ResultSetWithErrors<IReadOnlyList<TPackage>>> SearchLatestPackagesAsync(string? query, int? maxCount, bool includePrerelease, CancellationToken cancellationToken = default)
    {
        // PackageComparer is used as the set comparer, so a connector result equal to an already
        // collected package is dropped, and the local copy collected first is the one kept.
        var packages = this.SearchLatestLocalPackages(query, maxCount, includePrerelease, cancellationToken).ToHashSet(PackageComparer.Instance);
        var errors = new List<string>();

        foreach (var connector in this.Connectors)
        {
            // Connectors limited to exact matches are never searched. They are only asked for the
            // exact name in the query, and only when the connector's filter admits that name.
            if (!connector.Config.ExactMatchOnly.GetValueOrDefault())
            {
                try
                {
                    await foreach (var package in connector.SearchPackagesAsync(query, maxCount, cancellationToken: cancellationToken))
                    {
                        if (connector.IsPackageIncluded(package.Name))
                            packages.Add(package);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
            }
            else if (!string.IsNullOrWhiteSpace(query) && connector.IsPackageIncluded(query))
            {
                try
                {
                    // The query is split at the last slash into a group and a name. For example,
                    // "a/b/c" gives group "a/b" and name "c"; a query with no slash is used as the
                    // name with a null group.
                    var split = query.LastIndexOf('/');
                    string? name, group;
                    if (split >= 0)
                    {
                        group = query.Substring(0, split);
                        name = query.Substring(split + 1);
                    }
                    else
                    {
                        group = null;
                        name = query;
                    }

                    await foreach (var package in connector.GetPackagesAsync(new PackageNameId(this.FeedType, name, group), cancellationToken: cancellationToken))
                    {
                        packages.Add(package);
                    }
                }
                catch
                {
                    continue;
                }
            }
        }

        // Results are grouped by name ignoring case. Groups whose name matches the query come
        // first, and each group is narrowed to its highest versions. Groups are not merged across
        // connectors beyond that, and maxCount is applied after ordering.
        return new ResultSetWithErrors<IReadOnlyList<TPackage>>(
            packages
                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Any(p => NameMatches(query, p.Name)))
                .Select(g => g.MaxByGroup(p => p.Version))
                .Select(g => g.ToList())
                .Take(maxCount ?? int.MaxValue),
            errors
        );
    }
    /// <summary>
    /// Gets the newest patch version of the specified package URL.
    /// </summary>
    /// <param name="purl">Package URL to retrieve.</param>
    public PackageVersion? GetLatestPatchVersion(PackageVersionId purl)
    {
        // Versions are filtered to the same major and minor as the requested version. Max returns
        // null when none match.
        return (from p in this.GetPackageVersions(purl.Name)
                let v = PackageVersion<TVersion>.Parse(p.Package_Version)
                where PackageVersion<TVersion>.Parse(purl.Version).MajorMinorEquals(v)
                select v).Max();
    }

    /// <summary>
    /// Aggregates the local packages with packages form upstream connectors.
    /// </summary>
    /// <param name="localPackages">Local packages to include.</param>
    /// <param name="getConnectorPackages">Method that returns the packages from a connector.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    protected async IAsyncEnumerable<TPackage> AggregateWithConnectors(
        IEnumerable<TPackage> localPackages,
        Func<TConnector, CancellationToken, IAsyncEnumerable<TPackage>> getConnectorPackages,
        [EnumeratorCancellation] CancellationToken cancellationToken = default
    )
    {
        // Connector results are yielded before local packages, so consumers that keep the first
        // match per identity will prefer the upstream copy.
        foreach (var connector in this.Connectors)
        {
            await foreach (var package in getConnectorPackages(connector, cancellationToken).WithCancellation(cancellationToken))
                yield return package;
        }

        foreach (var package in localPackages)
            yield return package;
    }

    #region Extensions

    /// <summary>
    /// Opens the local package contents.
    /// </summary>
    /// <param name="packageVersionId">Package URL (no qualifier).</param>
    /// <param name="options">Options for opening the package.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Stream of package contents.</returns>
    public virtual Task<Stream?> OpenLocalPackageAsync(PackageVersionId packageVersionId, OpenPackageOptions options = OpenPackageOptions.Default, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(packageVersionId);

        // The random-access hint is passed to the file system only when it is requested in the
        // options.
        var hints = options.HasFlag(OpenPackageOptions.RandomAccess) ? Privobex.Extensibility.FileSystems.FileAccessHints.RandomAccess : Privobex.Extensibility.FileSystems.FileAccessHints.Default;
        return FileSystem.OpenReadAsync(this.GetStoragePath(packageVersionId), hints, cancellationToken);
    }
    /// <summary>
    /// Enumerates files within a package version.
    /// </summary>
    /// <param name="purl">Package URL for which to list files.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Enumerable async list of results.</returns>
    public virtual async IAsyncEnumerable<SlimFileSystemInfo> ListFilesWithinPackageAsync(PackageVersionId purl, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var stream = await this.OpenLocalPackageAsync(purl, OpenPackageOptions.NoVirtual, cancellationToken);
        if (stream == null)
            yield break;

        // Archive types other than Zip, Tar and Tgz yield no entries, even though the package
        // stream was opened.
        IAsyncEnumerable<SlimFileSystemInfo>? files = this.ArchiveType switch
        {
            PackageFileArchiveType.Zip => PackageFileInfo.ListZipEntries(stream).ToAsyncEnumerable(),
            PackageFileArchiveType.Tar => PackageFileInfo.ListTarEntries(stream).ToAsyncEnumerable(),
            PackageFileArchiveType.Tgz => PackageFileInfo.ListTgzEntries(stream).ToAsyncEnumerable(),
            _ => null
        };
        if (files == null)
            yield break;

        await foreach (var file in files.WithCancellation(cancellationToken).ConfigureAwait(false))
            yield return file;
    }
    /// <summary>
    /// Gets package file contents and information
    /// </summary>
    /// <param name="purl">Package URL to open.</param>
    /// <param name="filePath">Path of file to get contents for.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Returns package file info containing stream of contents or <see langword="null"/> if the file was not found.</returns>
    public virtual async Task<PackageFileInfo?> GetFileWithinPackageAsync(PackageVersionId purl, string filePath, CancellationToken cancellationToken = default)
    {
        // The handler is chosen before the package is opened, so feeds without an archive type
        // return null without touching the file system.
        Func<Stream, string, PackageFileInfo?>? openHandler = this.ArchiveType switch
        {
            PackageFileArchiveType.Zip => PackageFileInfo.OpenZipEntry,
            PackageFileArchiveType.Tar => PackageFileInfo.OpenTarEntry,
            PackageFileArchiveType.Tgz => PackageFileInfo.OpenTgzEntry,
            _ => null
        };

        if (openHandler == null)
            return null;

        // The stream is disposed here only when no entry is returned or opening throws; when an
        // entry is found, the returned file info keeps the stream open, so disposing it is left to
        // whoever consumes the result.
        Stream? stream = await this.OpenLocalPackageAsync(purl, OpenPackageOptions.NoVirtual, cancellationToken);
        try
        {
            if (stream == null)
                return null;

            var file = openHandler(stream, filePath);
            if (file == null)
                stream.Dispose();
            return file;
        }
        catch
        {
            stream?.Dispose();
            throw;
        }
    }

    #endregion
}

/*
 * Runs a NuGet feed whose queries combine the feed's own database-backed packages with results
 * from its connectors. Package files are stored in the feed's file system under
 * "{id}/{id}.{version}.nupkg" or ".snupkg". List and search operations query every source
 * concurrently, treat a connector that throws as an empty result, and merge the results into one
 * set with summed totals. Single-package lookups check the database first and then try each
 * connector in turn, returning the first non-null answer. A symbol package can only be stored once
 * its .nupkg version row exists, and legacy import migrates symbol tables only after the package
 * versions are written. Repackaging, replication and direct uploads all end up in AddPackageAsync
 * or InstallOrUpdateSnupkgAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Feeds.NuGet.V2;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.ProGet.Packages;

#nullable enable

namespace Privobex.ProGet.Feeds.NuGet;

/// <summary>
/// Feed settings come from FeedConfig, which is cast to NuGetFeedConfig; CreateFeedConfig ensures
/// that type when the config is built, so the cast holds.
/// </summary>
public sealed class NuGetFeed : PackageFeed<NuGetFeedPackageVersions_Extended, NuGetVersion, NuGetPackageMetadata, ICanonicalNuGetPackage, NuGetConnector>, IRepackageFeed, IReindexFeed, ILegacyImportableFeed
{
    /// <summary>
    /// Created on the first read of LocalPackages and then reused for the life of this feed
    /// instance.
    /// </summary>
    private readonly Lazy<LocalPackageSource> localPackages;

    public NuGetFeed(Data.Tables.Feeds feed)
        : base(feed)
    {
        this.localPackages = new(() => new LocalPackageSource(this));
    }

    public bool SymbolServerEnabled => this.FeedConfig.SymbolServerEnabled;
    public SymbolServerSupport SymbolServerSupport => this.FeedConfig.SymbolServerSupport;
    /// <summary>
    /// True for Snupkg and Mixed; any other SymbolServerSupport value leaves .snupkg handling off.
    /// </summary>
    public bool SnupkgEnabled => this.SymbolServerSupport is SymbolServerSupport.Snupkg or SymbolServerSupport.Mixed;
    public bool StripSymbolFiles => this.FeedConfig.StripSymbolFiles;
    public bool StripSourceCode => this.FeedConfig.StripSourceCode;
    public bool StripSignature => this.FeedConfig.StripSignature;
    public bool ApiV3Enabled => this.FeedConfig.UseApiV3;
    /// <summary>
    /// The config stores a "disable" flag, so V2 stays enabled unless that flag is set.
    /// </summary>
    public bool ApiV2Enabled => !this.FeedConfig.DisableApiV2;
    public bool ProxyIcons => this.FeedConfig.ProxyIcons;
    public bool IgnoreInvalidApiKeys => this.FeedConfig.IgnoreInvalidApiKeys;
    public bool ExcludeAllDelistedPackages => this.FeedConfig.ExcludeAllDelistedPackages;
    /// <summary>
    /// Only a feed of type NuGet with V3 enabled advertises "v3/index.json"; a V3-disabled feed, or
    /// any other feed type using this class, gets the bare base URL.
    /// </summary>
    public override string ApiEndpointUrl => this.ProGetBaseUrl + (this.FeedType == FeedType.NuGet && this.ApiV3Enabled ? "v3/index.json" : string.Empty);
    public LocalPackageSource LocalPackages => localPackages.Value;
    public override IEnumerable<string> PackageFileExtensions => [".nupkg", ".snupkg"];
    public override string DefaultRootStoragePath => ProGetConfig.Storage.NuGetPackagesLibrary;

    /// <summary>
    /// Hides the base property with the NuGet-specific type so the settings above can be read
    /// without casting at each use.
    /// </summary>
    public NuGetFeedConfig FeedConfig => (NuGetFeedConfig)base.FeedConfig;
    public override bool HasMultiplePackagesPerVersion => false;
    protected override PackageFileArchiveType ArchiveType => PackageFileArchiveType.Zip;

    private IReadOnlyCollection<NuGetConnector> RemotePackages => this.Connectors;
    /// <summary>
    /// The local source is always first, with the connectors after it in their collection order;
    /// with no connectors only the local source is returned.
    /// </summary>
    private IEnumerable<IV2PackageSource> AllPackages
    {
        get
        {
            IV2PackageSource[] sources = [LocalPackages];
            if (RemotePackages.Count == 0)
                return sources;

            return sources.Concat(RemotePackages);
        }
    }

    /// <summary>
    /// Gets NuGetFeed object by key
    /// </summary>
    public static NuGetFeed? GetNuGetFeed(int feedId)
    {
        // Returns null when the database has no feed with this id rather than throwing.
        var feed = DB.Feeds_GetFeed(feedId);
        return feed != null ? new NuGetFeed(feed) : null;
    }

    /// <summary>
    /// Gets NuGetFeed object by name
    /// </summary>
    public static NuGetFeed? GetNuGetFeed(string feedName)
    {
        // The lookup passes a null id so the row is found by name alone; a missing name gives
        // null.
        var feed = DB.Feeds_GetFeed(null, feedName);
        return feed != null ? new NuGetFeed(feed) : null;
    }

    /// <summary>
    /// Merges V2 query results from the local source and the connectors, taking a shortcut when the
    /// options name one exact package id and version.
    /// </summary>
    public async Task<ICombinedQueryResults<ProGetFeedPackageV2>> QueryAsync(NuGetQueryOptions options)
    {
        // A non-null result means the query targets one id and version, so a local hit makes
        // connector queries unnecessary.
        var pkgIdVer = options.TryGetIdVersion();
        if (pkgIdVer != null)
        {
            var localResult = await LocalPackages.QueryAsync(options).ConfigureAwait(false);
            var toCombine = new List<IPackageQueryResults<ProGetFeedPackageV2>> { localResult };
            var localPackage = localResult.FirstOrDefault();
            // The local package wins outright; connectors are not contacted at all in this case.
            if (localPackage != null)
                return new CombinedQueryResults(toCombine, options.Top, options.Filter, options.OrderBy, this);

            // Nothing was found locally, so only the connector results are combined; the empty
            // local result is left out.
            var allResults = await Task.WhenAll(RemotePackages.Select(g => g.QueryAsync(options))).ConfigureAwait(false);
            return new CombinedQueryResults(allResults, options.Top, options.Filter, options.OrderBy, this);
        }

        // A general query sends the options to every source at the same time and waits for all of
        // them before combining.
        var results = await Task.WhenAll(AllPackages.Select(g => g.QueryAsync(options))).ConfigureAwait(false);
        return new CombinedQueryResults(results, options.Top, options.Filter, options.OrderBy, this);
    }

    /// <summary>
    /// Every source runs the same search concurrently; CombinedQueryResults then applies Top,
    /// Filter and OrderBy across the merged results.
    /// </summary>
    public async Task<ICombinedQueryResults<ProGetFeedPackageV2>> SearchAsync(NuGetQueryOptions options, string? searchTerm, string? targetFramework, bool includePrerelease)
    {
        var queryResults = await Task.WhenAll(
            AllPackages.Select(g => g.SearchAsync(options, searchTerm, targetFramework, includePrerelease))
        ).ConfigureAwait(false);

        return new CombinedQueryResults(queryResults, options.Top, options.Filter, options.OrderBy, this);
    }

    /// <summary>
    /// Update checks go to every source concurrently, so a newer version held only by a connector
    /// can still be reported.
    /// </summary>
    public async Task<ICombinedQueryResults<ProGetFeedPackageV2>> GetUpdatesAsync(NuGetQueryOptions options, string? packageIds, string? versions, string? targetFrameworks, bool includePrerelease, bool includeAllVersions, string? versionConstraints)
    {
        var queryResults = await Task.WhenAll(
            AllPackages.Select(g => g.GetUpdatesAsync(options, packageIds, versions, targetFrameworks, includePrerelease, includeAllVersions, versionConstraints))
        ).ConfigureAwait(false);

        return new CombinedQueryResults(queryResults, options.Top, options.Filter, options.OrderBy, this);
    }

    /// <summary>
    /// Each source returns its versions of the id, and the combined set applies the caller's paging
    /// and ordering across all of them.
    /// </summary>
    public async Task<ICombinedQueryResults<ProGetFeedPackageV2>> FindPackagesByIdAsync(NuGetQueryOptions options, string id)
    {
        var queryResults = await Task.WhenAll(
            AllPackages.Select(g => g.FindPackagesByIdAsync(options, id))
        ).ConfigureAwait(false);

        return new CombinedQueryResults(queryResults, options.Top, options.Filter, options.OrderBy, this);
    }

    /// <summary>
    /// Local results are computed synchronously while connector results are gathered in parallel.
    /// Combine merges version lists of equal results and sums the totals, then duplicates by id are
    /// reduced to one entry each. The returned TotalCount is the summed total from Combine, not the
    /// number of entries left after removing duplicates.
    /// </summary>
    public async Task<ISequenceSubset<NuGetPackageV3SearchResult>> SearchV3Async(string? searchTerm, int skip, int? maxResults, bool includePrerelease)
    {
        var source = this.TotalSearchResultsV3(searchTerm, skip, maxResults, includePrerelease);
        var otherSource = await this.AggregateConnectors(c => c.SearchV3Async(searchTerm, skip, maxResults, includePrerelease)).ConfigureAwait(false);

        var results = Combine(source, otherSource);
        return new SimpleResultSet<NuGetPackageV3SearchResult>(RemoveDuplicatesAndApplyFilters(results), results.TotalCount);
    }

    /// <summary>
    /// Scans the latest row of each package (latest stable when prerelease is excluded), keeps
    /// those whose manifest matches the term, and pages the matches in memory. total counts every
    /// match whatever the paging. Example: 10 matches with skip=2 and maxResults=3 skips the first
    /// two, keeps the next three, and only counts the last five, giving 3 results with total 10.
    /// </summary>
    private ISequenceSubset<NuGetPackageV3SearchResult> TotalSearchResultsV3(string? searchTerm, int skip, int? maxResults, bool includePrerelease)
    {
        var matches = new List<NuGetFeedPackageVersions_Extended>();
        int skipped = 0;
        int total = 0;

        var latestPackages = includePrerelease ? DB.NuGet_GetLatestPackages(this.FeedId) : DB.NuGet_GetLatestStablePackages(this.FeedId);
        foreach (var package in latestPackages)
        {
            // Each manifest is parsed only to test the search term; an empty or null term matches
            // every package.
            var metadata = new NuGetPackageMetadata(package.Manifest_Bytes!);
            if (string.IsNullOrEmpty(searchTerm) || MetadataContainsTerm(metadata, searchTerm))
            {
                // A match counts toward skip first; it is added only after skip matches have been
                // passed and while the page still has room.
                if (skipped >= skip)
                {
                    if (maxResults == null || matches.Count < maxResults.Value)
                        matches.Add(package);
                }
                else
                {
                    skipped++;
                }

                total++;
            }
        }

        // The matched names are joined with "|" so all of their versions come back in one database
        // call.
        var packageNames = string.Join("|", matches.Select(p => p.Package_Name));
        // With no matches on this page the version lookup is skipped. total can still be non-zero,
        // e.g. skip=20 with 10 matches returns no items and total 10.
        if (string.IsNullOrEmpty(packageNames))
            return new SimpleResultSet<NuGetPackageV3SearchResult>([], total);

        // Builds one search result from a package's versions. Only listed versions count, sorted
        // by parsed version, and the highest listed row becomes the result's main row. Returns
        // null when every version is unlisted, and such packages are dropped below.
        NuGetPackageV3SearchResult? getSearchResult(NuGetFeedPackageVersions_Extended latest, IEnumerable<NuGetFeedPackageVersions_Extended> versions)
        {
            var listedVersions = versions
                .Where(v => (bool)v.Listed_Indicator)
                .Select(v => (Row: v, Version: PackageVersion<NuGetVersion>.Parse(v.Package_Version)))
                .OrderBy(v => v.Version)
                .ToList();

            if (listedVersions.Count == 0)
                return null;

            return new NuGetPackageV3SearchResult(
                listedVersions.Last().Row,
                listedVersions.Select(v => new NuGetOtherVersion(v.Version, v.Row.Download_Count)).ToList(),
                this
            );
        }

        // Without prerelease, any version string containing '-' is treated as a prerelease and
        // left out, e.g. "2.0.0-beta" is excluded while "2.0.0" is kept.
        var allVersions = DB.NuGet_GetPackages(this.FeedId, packageNames)
            .Where(p => includePrerelease || !p.Package_Version.Contains('-'));

        // GroupJoin keeps the order of matches and pairs names case-insensitively, so "Foo" and
        // "foo" rows share one result.
        var results = matches
            .GroupJoin(allVersions, p => p.Package_Name, p => p.Package_Name, getSearchResult, StringComparer.OrdinalIgnoreCase)
            .Where(sr => sr != null)
            .ToList();

        return new SimpleResultSet<NuGetPackageV3SearchResult>(results!, total);
    }

    /// <summary>
    /// Gets list of NuGetPackageV3 objects that have the specified package name. 
    /// </summary>
    public async Task<IReadOnlyCollection<NuGetPackageV3>> GetPackageV3Async(string packageId, PackageVersion<NuGetVersion>? nuGetVersion = null)
    {
        // With a version the query is narrowed to its normalized form; without one, every version
        // of the id is returned.
        var packageVersions = await DB.NuGet_GetPackageAsync(this.FeedId, packageId, nuGetVersion?.ToNormalizedUniqueString()).ConfigureAwait(false);

        // An exact single hit is returned on its own, without querying the connectors.
        if (nuGetVersion != null && packageVersions.Count == 1)
            return [new NuGetPackageV3(packageVersions[0], this)];

        // A requested version that is not stored locally widens the lookup to all local versions
        // of the id, so the caller still gets a full list.
        if (nuGetVersion != null && packageVersions.Count == 0)
            packageVersions = await DB.NuGet_GetPackageAsync(this.FeedId, packageId).ConfigureAwait(false);

        var results = new List<NuGetPackageV3>(packageVersions.Count);
        foreach (var pv in packageVersions)
            results.Add(new NuGetPackageV3(pv, this));

        // Connectors are asked for every version of the id, whatever version was requested.
        var otherResults = await this.AggregateConnectors2(c => c.GetPackageMetadataV3Async(packageId)).ToListAsync().ConfigureAwait(false);

        // Union drops connector entries that compare equal to local ones, and the combined list is
        // sorted by version.
        return results.Union(otherResults).OrderBy(p => p.Version).ToList();
    }

    public async Task<ISequenceSubset<string>> GetAutocompletePackageIds(string? searchTerm, int skip, int? maxResults)
    {
        // An empty search term is passed as null. All matching ids are fetched and paged here, so
        // the local total is the full match count.
        var allResults = await DB.NuGet_GetPackageIdsAsync(this.FeedId, searchTerm.NullIf(string.Empty));
        IEnumerable<NuGetPackagesV2_PackageIds> page = allResults.Skip(skip);
        if (maxResults != null)
            page = page.Take(maxResults.Value);

        var localResults = new SimpleResultSet<string>(page.Select(i => i.Package_Name), allResults.Count);

        // Connectors receive the same skip and maxResults, so each source pages its own list, and
        // Combine unions the pages and sums the totals.
        var otherResults = await this.AggregateConnectors(c => c.GetPackageIdAutocompleteResultsV3Async(searchTerm, skip, maxResults, true)).ConfigureAwait(false);

        return Combine(localResults, otherResults);
    }

    /// <summary>
    /// Returns the manifest of one exact version. A locally stored package is parsed from its
    /// database bytes; otherwise each connector is tried in order, an exception from one connector
    /// just moves on to the next, and null means no source had it.
    /// </summary>
    public async Task<NuGetPackageMetadata?> GetPackageManifestV3Async(string packageId, PackageVersion<NuGetVersion> version)
    {
        var packages = await DB.NuGet_GetPackageAsync(this.FeedId, packageId, version.ToNormalizedUniqueString()).ConfigureAwait(false);
        var package = packages.FirstOrDefault();
        if (package != null)
            return new NuGetPackageMetadata(package.Manifest_Bytes!);

        foreach (var connector in this.Connectors)
        {
            try
            {
                var metadata = await connector.DownloadPackageManifestV3Async(packageId, version).ConfigureAwait(false);
                if (metadata != null)
                    return metadata;
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Release notes and repository details come from the local manifest when the version is
    /// stored; otherwise the first connector with a non-null answer supplies them, skipping
    /// connectors that throw.
    /// </summary>
    public async Task<ExtendedNuGetPackageInfo?> GetExtendedPackageInfoAsync(string packageId, PackageVersion<NuGetVersion> version)
    {
        var packages = await DB.NuGet_GetPackageAsync(this.FeedId, packageId, version.ToNormalizedUniqueString()).ConfigureAwait(false);
        var package = packages.FirstOrDefault();
        if (package != null)
        {
            var metadata = new NuGetPackageMetadata(package.Manifest_Bytes!);
            return new ExtendedNuGetPackageInfo(metadata.ReleaseNotes, metadata.Repository);
        }

        foreach (var connector in this.Connectors)
        {
            try
            {
                var metadata = await connector.GetExtendedPackageInfoAsync(packageId, version).ConfigureAwait(false);
                if (metadata != null)
                    return metadata;
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// The catalog entry is built from the local row when present, otherwise taken from the first
    /// connector that returns one, ignoring connectors that throw.
    /// </summary>
    public async Task<NuGetPackageV3CatalogEntry?> GetCatalogEntryAsync(string packageId, PackageVersion<NuGetVersion> version)
    {
        var packages = await DB.NuGet_GetPackageAsync(this.FeedId, packageId, version.ToNormalizedUniqueString()).ConfigureAwait(false);
        var package = packages.FirstOrDefault();
        if (package != null)
        {
            var metadata = new NuGetPackageV3CatalogEntry(package, this);
            if (metadata != null)
                return metadata;
        }

        foreach (var connector in this.Connectors)
        {
            try
            {
                var metadata = await connector.GetCatalogEntryAsync(packageId, version).ConfigureAwait(false);
                if (metadata != null)
                    return metadata;
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Collects every known version of the id from the database and all connectors. The HashSet
    /// removes versions reported by more than one source, and the list is sorted ascending before
    /// it is returned.
    /// </summary>
    public async Task<IReadOnlyCollection<PackageVersion<NuGetVersion>>> GetPackageVersionsAsync(string packageId)
    {
        var packages = await DB.NuGet_GetPackageAsync(this.FeedId, packageId).ConfigureAwait(false);

        var versions = packages.Select(p => PackageVersion<NuGetVersion>.Parse(p.Package_Version)).ToHashSet();

        var otherVersions = await this.AggregateConnectors2(c => c.GetPackageVersionsV3Async(packageId)).ToListAsync().ConfigureAwait(false);

        versions.UnionWith(otherVersions);

        var results = versions.ToList();
        results.Sort();
        return results;
    }

    public async Task<Stream?> OpenSymbolPackageAsync(string id, PackageVersion<NuGetVersion> version)
    {
        // An empty id is rejected the same way as a null id.
        if (string.IsNullOrEmpty(id))
            throw new ArgumentNullException(nameof(id));
        ArgumentNullException.ThrowIfNull(version);
        // The symbol package row is looked up by the normalized version string, the same form used
        // in stored file names.
        var symbolPackage = await DB.NuGet_GetSymbolPackageAsync(this.FeedId, id, version.ToNormalizedUniqueString()).ConfigureAwait(false);
        var fs = await this.OpenLocalPackageAsync(id, version, false, symbolPackage != null).ConfigureAwait(false);
        return fs;
    }

    /// <summary>
    /// Removes the symbol package's database row first and then its file at
    /// "{id}/{id}.{UniquePart}.snupkg"; both use the version's UniquePart.
    /// </summary>
    public async Task DeleteSymbolPackageAsync(string id, NuGetVersion version)
    {
#pragma warning disable CA1510
        if (string.IsNullOrEmpty(id))
            throw new ArgumentNullException(nameof(id));
#pragma warning restore CA1510
        ArgumentNullException.ThrowIfNull(version);

        await DB.NuGet_DeleteSymbolPackageAsync(this.FeedId, id, version.UniquePart).ConfigureAwait(false);
        await this.FileSystem.DeleteFileAsync($"{id}/{id}.{version.UniquePart}.snupkg").ConfigureAwait(false);
    }

    /// <summary>
    /// When the parsed version has an alias, the only alternate file name is the .nupkg named with
    /// that alias; otherwise there are none.
    /// </summary>
    protected override IEnumerable<string> GetPotentialAlternateFileNames(NuGetFeedPackageVersions_Extended package)
    {
        var ver = PackageVersion<NuGetVersion>.Parse(package.Package_Version);
        var alias = ver.ParsedVersion?.GetAlias();
        if (alias != null)
            return [$"{package.Package_Name}/{package.Package_Name}.{alias}.nupkg"];

        return [];
    }

    /// <summary>
    /// Opens a stored package file, first by normalized version and then by version alias. Returns
    /// null when neither file can be opened, even though the declared type is not nullable, so
    /// callers check for null. randomAccess hints the file system and wraps the stream in a 32 KiB
    /// (32768-byte) buffer.
    /// </summary>
    internal async Task<Stream> OpenLocalPackageAsync(string id, PackageVersion<NuGetVersion> version, bool randomAccess = false, bool snupkg = false)
    {
        Stream? s = null;
        // path is assigned inside the try before any open, so the log messages below always show
        // the last path tried.
        string path = null!;
        var ext = snupkg ? "snupkg" : "nupkg";

        try
        {
            // Example: id "Foo", normalized version "1.2.3" and snupkg=false gives
            // "Foo/Foo.1.2.3.nupkg".
            path = $"{id}/{id}.{version.ToNormalizedUniqueString()}.{ext}";
            // Any exception from the first open is swallowed, and the alias path below is tried
            // instead.
            s = await this.FileSystem.OpenReadAsync(path, randomAccess ? FileAccessHints.RandomAccess : FileAccessHints.Default).ConfigureAwait(false);
        }
        catch
        {
        }

        if (s == null)
        {
            // Without an alias there is no second file name to try, and the warning below reports
            // the normalized path.
            var alias = version.ParsedVersion?.GetAlias();
            if (alias != null)
            {
                this.LogDebug($"Package file {path} not found in {this.FileSystem.GetType().Name}; checking alias...");
                path = $"{id}/{id}.{alias}.{ext}";
                try
                {
                    // A failure on the alias path is logged as an error; s stays null and the
                    // warning below still reports the missing file.
                    s = await this.FileSystem.OpenReadAsync(path, randomAccess ? FileAccessHints.RandomAccess : FileAccessHints.Default).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    this.LogError(ex.Message, ex);
                }
            }
        }

        if (s == null)
        {
            this.LogWarning($"Package file {path} not found in {this.FileSystem.GetType().Name}.");
        }
        else if (randomAccess)
        {
            s = new RandomAccessBufferedStream(s, 32 * 1024);
        }

        return s!;
    }

    /// <summary>
    /// The version is normalized before use, so equal versions written differently give the same
    /// identifier; the qualifier is left at its default.
    /// </summary>
    public static PackageVersionId CreatePUrl(string name, PackageVersion<NuGetVersion> version)
        => new(new PackageNameId(FeedType.NuGet, name), version.ToNormalizedUniqueString(), default);

    private protected override FeedConfig CreateFeedConfig(Data.Tables.Feeds f) => base.CreateFeedConfig(f).EnsureType<NuGetFeedConfig>();

    /// <summary>
    /// Uses purl.Version exactly as given, e.g. name "Foo" and version "1.2.3" gives
    /// "Foo/Foo.1.2.3.nupkg".
    /// </summary>
    protected override string GetStoragePath(PackageVersionId purl) => $"{purl.Name.Name}/{purl.Name.Name}.{purl.Version}.nupkg";

    /// <summary>
    /// Each local row is exposed through a NuGetPackageV3 view of that row, which supplies the
    /// description and icon data.
    /// </summary>
    protected override ICanonicalNuGetPackage GetLocalPackage(NuGetFeedPackageVersions_Extended row) => new LocalPackage(new NuGetPackageV3(row, this), this, row);

    /// <summary>
    /// Stores the NuGet-specific columns for a newly indexed version. The manifest must be a
    /// ParsedNuGetPackage, or the cast throws InvalidCastException. Symbols are flagged when at
    /// least one symbol file was found, and an empty target-frameworks string is stored as null.
    /// </summary>
    protected override Task AfterPackageIndexedAsync(DB.Context db, int packageNameId, int packageVersionId, NuGetPackageMetadata manifest, PackageInstallMetadata? installMetadata, CancellationToken cancellationToken)
    {
        var package = (ParsedNuGetPackage)manifest;
        return db.NuGet_CreateOrUpdatePackageVersionAsync(
            this.FeedId,
            packageVersionId,
            (YNIndicator)(package.SymbolFiles.Count > 0),
            (YNIndicator)package.HasSourceFiles,
            package.TargetFrameworks.NullIf(string.Empty),
            package.SymbolFiles
        );
    }

    /// <summary>
    /// Runs one paged query against every connector concurrently. No connectors gives an empty set
    /// with total 0, and a connector that throws counts as an empty set. A single result is
    /// returned as it is; several are folded pairwise with Combine, so items are unioned and totals
    /// summed, e.g. totals 5, 3 and 0 give 8.
    /// </summary>
    private async Task<ISequenceSubset<T>> AggregateConnectors<T>(Func<NuGetConnector, Task<ISequenceSubset<T>>> getResultsAsync)
    {
        if (this.Connectors.Count == 0)
            return new SimpleResultSet<T>([], 0);

        var tasks = new List<Task<ISequenceSubset<T>>>();
        foreach (var connector in this.Connectors)
            tasks.Add(getResultsSafeAsync(connector));

        var results = await Task.WhenAll(tasks).ConfigureAwait(false);
        if (results.Length == 1)
            return results[0];

        return results.Aggregate(Combine<T>);

        async Task<ISequenceSubset<T>> getResultsSafeAsync(NuGetConnector connector)
        {
            try
            {
                return await getResultsAsync(connector).ConfigureAwait(false);
            }
            catch
            {
                return new SimpleResultSet<T>([], 0);
            }
        }
    }

    /// <summary>
    /// Like AggregateConnectors but for streamed results: all connectors are read to completion
    /// before anything is yielded. A single connector's items are passed through with duplicates
    /// kept, while results from several connectors are flattened and deduplicated with Distinct.
    /// </summary>
    private async IAsyncEnumerable<T> AggregateConnectors2<T>(Func<NuGetConnector, IAsyncEnumerable<T>> getResultsAsync)
    {
        if (this.Connectors.Count == 0)
            yield break;

        var tasks = new List<Task<List<T>>>();
        foreach (var connector in this.Connectors)
            tasks.Add(getResultsSafeAsync(connector));

        var results = await Task.WhenAll(tasks).ConfigureAwait(false);
        if (results.Length == 1)
        {
            foreach (var item in results[0])
                yield return item;

            yield break;
        }

        foreach (var item in results.SelectMany(r => r).Distinct())
            yield return item;

        async Task<List<T>> getResultsSafeAsync(NuGetConnector connector)
        {
            try
            {
                // The whole stream is buffered in this try, so an exception in the middle of
                // enumeration is caught too and drops that connector's partial results.
                return await getResultsAsync(connector).ToListAsync().ConfigureAwait(false);
            }
            catch
            {
                return [];
            }
        }
    }

    /// <summary>
    /// Feed-aware view of a local row that adds NuGet description formatting and icon URLs on top
    /// of the base metadata.
    /// </summary>
    private sealed class LocalPackage : LocalPackageMetadata, ICanonicalNuGetPackage
    {
        public LocalPackage(NuGetPackageV3 package, NuGetFeed feed, NuGetFeedPackageVersions_Extended row)
            : base(row)
        {
            this.Feed = feed;
            this.NuGetPackage = package;
        }

        public NuGetFeed Feed { get; }
        public NuGetPackageV3 NuGetPackage { get; }
        /// <summary>
        /// Chocolatey feeds treat the description as Markdown; every other feed type shows it as
        /// plain text.
        /// </summary>
        public FormattedText Description => new(this.NuGetPackage.Description, this.Feed.FeedType == FeedType.Chocolatey ? TextFormat.Markdown : TextFormat.PlainText);
        /// <summary>
        /// A package with an embedded icon gets a URL to this feed's icon endpoint, with the id and
        /// normalized version escaped; otherwise the package's own IconUrl is used.
        /// </summary>
        public override string IconUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(this.NuGetPackage.Icon))
                    return $"{this.Feed.RelativeFeedApiUrl}icon/{Uri.EscapeDataString(this.NuGetPackage.Id)}/{Uri.EscapeDataString(this.NuGetPackage.Version.ToNormalizedUniqueString())}";

                return this.NuGetPackage.IconUrl;
            }
        }
    }

    /// <summary>
    /// Pairs a search result with the position of the first result seen for its id, so a
    /// replacement keeps the original place in the output order.
    /// </summary>
    private readonly struct SearchResultWrapper(NuGetPackageV3SearchResult package, int index)
    {
        public NuGetPackageV3SearchResult Package { get; } = package;
        public int Index { get; } = index;

        public SearchResultWrapper Replace(NuGetPackageV3SearchResult package) => new(package, this.Index);
    }

    /// <summary>
    /// A null side returns the other one unchanged. Union drops duplicate items, but TotalCount is
    /// the plain sum of both totals.
    /// </summary>
    private static ISequenceSubset<T> Combine<T>(ISequenceSubset<T>? seq1, ISequenceSubset<T>? seq2)
    {
        if (seq1 == null)
            return seq2!;
        else if (seq2 == null)
            return seq1;

        return new SimpleResultSet<T>(seq1.Union(seq2), seq1.TotalCount + seq2.TotalCount);
    }

    /// <summary>
    /// Merges two search result sets, grouping results that compare equal. Each group's first
    /// result is kept as the key, and the versions of every group member, its own included, are
    /// passed to MungeVersions on it. The Select is lazy, so the merging happens when the result
    /// set is enumerated. Totals are summed.
    /// </summary>
    private static ISequenceSubset<NuGetPackageV3SearchResult> Combine(ISequenceSubset<NuGetPackageV3SearchResult>? seq1, ISequenceSubset<NuGetPackageV3SearchResult>? seq2)
    {
        if (seq1 == null)
            return seq2!;
        else if (seq2 == null)
            return seq1;

        var grouped = seq1.Concat(seq2).GroupBy(p => p);
        NuGetPackageV3SearchResult getResult(IGrouping<NuGetPackageV3SearchResult, NuGetPackageV3SearchResult> grouping)
        {
            var list = grouping.ToList();
            if (list.Count > 0)
                grouping.Key.MungeVersions(list.SelectMany(v => v.Versions));

            return grouping.Key;
        }

        var results = grouped.Select(getResult);

        return new SimpleResultSet<NuGetPackageV3SearchResult>(results, seq1.TotalCount + seq2.TotalCount);
    }

    /// <summary>
    /// Keeps one result per id, compared case-insensitively, in the order each id first appeared. A
    /// later result replaces the kept one when its version is higher, or when the versions are
    /// equal and it is local. Example: remote Foo 2.0 followed by local Foo 2.0 keeps the local one
    /// in first place, while local Foo 1.0 followed by remote Foo 1.5 keeps the remote one.
    /// </summary>
    private static IEnumerable<NuGetPackageV3SearchResult> RemoveDuplicatesAndApplyFilters(IEnumerable<NuGetPackageV3SearchResult> source)
    {
        var packages = new Dictionary<string, SearchResultWrapper>(StringComparer.OrdinalIgnoreCase);

        foreach (var sr in source)
        {
            if (packages.TryGetValue(sr.Id, out var existing))
            {
                if (sr.Version > existing.Package.Version || (!sr.Remote && sr.Version == existing.Package.Version))
                {
                    packages[sr.Id] = existing.Replace(sr);
                }
            }
            else
            {
                packages[sr.Id] = new SearchResultWrapper(sr, packages.Count);
            }
        }

        return packages.Values.OrderBy(w => w.Index).Select(w => w.Package);
    }

    /// <summary>
    /// Copies a stored package into a temporary stream, rewrites the nuspec version, adds repackage
    /// history, removes the signature and then adds the result to the target feed. The temporary
    /// stream is disposed here only when building the new package fails.
    /// </summary>
    async Task IRepackageFeed.RepackageAsync(PackageVersionId purl, string newVersion, IRepackageFeed? toFeed, string? repackagedBy, string? comments, CancellationToken cancellationToken)
    {
        var output = new TemporaryStream();
        try
        {
            using (var packageStream = await this.OpenLocalPackageAsync(purl.Name.Name, PackageVersion<NuGetVersion>.Parse(purl.Version)).ConfigureAwait(false))
            {
                // OpenLocalPackageAsync returns null when no file is found under either name,
                // which is reported here as a missing package.
                if (packageStream == null)
                    throw new ArgumentException($"No such package: '{purl.Name.Name}' version '{purl.Version}' in feed '{this.FeedName}'");

                await packageStream.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }

            // leaveOpen is true so that output can still be read after the archive is disposed.
            using (var zip = new System.IO.Compression.ZipArchive(output, System.IO.Compression.ZipArchiveMode.Update, true))
            {
                // First throws when the package has no .nuspec entry.
                var nuspecEntry = zip.Entries.First(e => e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase));

                XDocument doc;
                using (var nuspecStream = nuspecEntry.Open())
                {
                    doc = XDocument.Load(nuspecStream);
                }

                var xns = doc.Root!.GetDefaultNamespace();
                doc.Root.Element(xns + "metadata")!
                    .Element(xns + "version")!
                    .SetValue(newVersion);

                // The entry is opened a second time and truncated, so a shorter document cannot
                // leave old bytes at its end.
                using (var nuspecStream = nuspecEntry.Open())
                {
                    nuspecStream.SetLength(0);
                    // CloseOutput is false because the surrounding using disposes the entry
                    // stream.
                    using (var writer = System.Xml.XmlWriter.Create(nuspecStream, new System.Xml.XmlWriterSettings { CloseOutput = false, Encoding = PrivobexLib.UTF8Encoding }))
                    {
                        doc.WriteTo(writer);
                    }
                }

                // History is written into the archive before it is disposed, so it is saved with
                // the rest of the changes.
                RepackMan.WriteRepackageHistory(zip, purl.Name.Name, purl.Version, repackagedBy, null, comments, null, null);

                // Remove any signature to avoid false-positives when verifying packages
                zip.GetEntry(".signature.p7s")?.Delete();
            }

            // Position is reset after the zip block, since disposing the archive writes
            // the central directory and leaves the position at the end of the stream.
            output.Position = 0;
        }
        catch
        {
            await output.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // With no target feed the new version is added back to this feed.
        toFeed ??= this;
        await toFeed.AddPackageAsync(output, InstallPackageOptions.Default, cancellationToken: cancellationToken).ConfigureAwait(false);

        // A promotion is recorded only when the package moves to a different feed, not when it is
        // repackaged in place.
        if (toFeed.FeedId != this.FeedId)
            await DB.Packages_RecordPackagePromotionAsync(purl.Name.Name, purl.Version, purl.Name.Group, this.FeedName, toFeed.FeedName, repackagedBy, comments, newVersion).ConfigureAwait(false);
    }

    /// <summary>
    /// Joins each legacy version to its package, attaches symbol rows matched on package id and
    /// case-insensitive version text, and imports each combined record through the database. Each
    /// record returns its new version id, parsed version and download count to the shared import
    /// routine. The symbol-package migration runs only after the whole import finishes.
    /// </summary>
    async Task ILegacyImportableFeed.ImportLegacyPackageDataAsync(ImportLegacyPackageDataContext context, CancellationToken cancellationToken)
    {
        var allPackages = await DB.Legacy_GetNuGetPackagesAsync(this.FeedId).ConfigureAwait(false);

        await this.ImportLegacyPackageDataAsync(
            context,
            (from v in allPackages.NuGetPackageVersionsV2
             join p in allPackages.NuGetPackagesV2 on v.NuGetPackageV2_Id equals p.NuGetPackageV2_Id
             select (v, p))
            .GroupJoin(
                allPackages.NuGetPackageSymbolsV2,
                a => new ImportedSymbolsKey(a.v.NuGetPackageV2_Id, a.v.Version_Text),
                s => new ImportedSymbolsKey(s.NuGetPackageV2_Id, s.Package_Version_Text),
                (a, symbols) => (
                    a.p.Package_Id,
                    a.v.Version_Text,
                    a.v.Published_Date,
                    a.v.Package_Size,
                    a.v.Download_Count,
                    a.v.LastDownloaded_Date,
                    a.v.Cached_Indicator,
                    a.v.Nuspec_Bytes,
                    a.v.Listed_Indicator,
                    a.v.PackageHash_SHA1_Bytes,
                    a.v.PackageHash_SHA512_Bytes,
                    a.v.Symbols_Indicator,
                    a.v.Source_Indicator,
                    a.v.TargetFrameworks_Text,
                    symbols
                )
            ),
            async old =>
            {
                // The identifier is built from the parsed version, so the normalized form is the
                // one used in the purl.
                var ver = PackageVersion<NuGetVersion>.Parse(old.Version_Text);
                var purl = CreatePUrl(old.Package_Id, ver);

                if (context.VerboseLogging)
                    this.LogInformation($"Importing {purl}...");

                var packageVersionId = await DB.NuGet_ImportPackageVersionAsync(
                    this.FeedId,
                    purl.Name.Type,
                    purl.Name.Group,
                    purl.Name.Name,
                    ver.ToString(),
                    (string)purl.Qualifier,
                    old.Published_Date,
                    old.Package_Size,
                    old.Download_Count,
                    old.LastDownloaded_Date,
                    old.Cached_Indicator,
                    old.Listed_Indicator,
                    old.Nuspec_Bytes,
                    null,
                    old.PackageHash_SHA1_Bytes,
                    null,
                    old.PackageHash_SHA512_Bytes,
                    old.Symbols_Indicator,
                    old.Source_Indicator,
                    old.TargetFrameworks_Text,
                    old.symbols.Select(s => new NuGetSymbolEntry
                    {
                        Symbol_Id = s.Symbol_Id,
                        Symbol_Age = s.Symbol_Age,
                        SymbolFileName_Text = s.SymbolFileName_Text,
                        Package_SymbolFilePath_Text = s.Package_SymbolFilePath_Text
                    })
                ).ConfigureAwait(false);

                // Download_Count is widened to long to match the tuple expected by the shared
                // import routine.
                return (packageVersionId.Value, ver, (long)old.Download_Count);
            },
            cancellationToken
        ).ConfigureAwait(false);

        // needs to be done after NuGetFeedPackageVersions has been updated
        this.LogInformation("Migrating legacy .snupkg tables...");
        await DB.Legacy_MigrateNuGetSymbolPackagesAsync(this.FeedId).ConfigureAwait(false);
        this.LogInformation(".snupkg migration complete.");
    }

    /// <summary>
    /// OrderByDescending on a bool puts .nupkg names (true) ahead of all others, and as a stable
    /// sort it keeps the original order within each group.
    /// </summary>
    protected override IEnumerable<string> SortBeforeImport(IEnumerable<string> fileNames)
    {
        // this is important that we sort NuGetFeedPackageVersions before other records
        return fileNames.OrderByDescending(f => f.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A file name ending in ".snupkg" sends the stream to the symbol package path, where options
    /// and the cancellation token are not used; everything else follows the base install.
    /// </summary>
    public override Task<ICanonicalNuGetPackage> AddPackageAsync(Stream stream, InstallPackageOptions options = InstallPackageOptions.Default, PackageInstallMetadata? installMetadata = null, CancellationToken cancellationToken = default)
    {
        if (installMetadata?.FileName?.EndsWith(".snupkg", StringComparison.OrdinalIgnoreCase) == true)
            return this.InstallOrUpdateSnupkgAsync(stream);

        return base.AddPackageAsync(stream, options, installMetadata, cancellationToken);
    }

    /// <summary>
    /// Id and title match on a case-insensitive substring, but tags must equal the term as a whole
    /// tag. Example: the term "json" matches id "Foo.Json" but not the tag "jsonparser".
    /// </summary>
    internal static bool MetadataContainsTerm(NuGetPackageMetadata metadata, string term)
    {
        if (metadata.Id.Contains(term, StringComparison.OrdinalIgnoreCase))
            return true;

        if (metadata.Title?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        if (metadata.Tags.Contains(term, StringComparer.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Join key for legacy symbol rows, with version text compared case-insensitively.
    /// </summary>
    private readonly struct ImportedSymbolsKey(int packageId, string? version) : IEquatable<ImportedSymbolsKey>
    {
        public int PackageId { get; } = packageId;
        public string? Version { get; } = version;

        public bool Equals(ImportedSymbolsKey other) => this.PackageId == other.PackageId && string.Equals(this.Version, other.Version, StringComparison.OrdinalIgnoreCase);
        public override bool Equals([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] object? obj)
        {
            return obj is ImportedSymbolsKey key && this.Equals(key);
        }
        /// <summary>
        /// The hash uses the same case-insensitive comparer as Equals so that keys which compare
        /// equal also hash the same; a null version is hashed as an empty string.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(this.PackageId, StringComparer.OrdinalIgnoreCase.GetHashCode(this.Version ?? ""));
    }

    /// <summary>
    /// Stores a symbol package beside its existing .nupkg. The stream is read twice and its Length
    /// is used, so a non-seekable stream is first copied to a temporary stream. The package must be
    /// a .snupkg and its id and version must already be stored, or InvalidPackageException is
    /// thrown. The publish date defaults to the current UTC time.
    /// </summary>
    public async Task<ICanonicalNuGetPackage> InstallOrUpdateSnupkgAsync(Stream stream, DateTime? publishDate = null)
    {
        TemporaryStream? tempStream = null;

        try
        {
            if (!stream.CanSeek)
            {
                tempStream = new TemporaryStream();
                await stream.CopyToAsync(tempStream).ConfigureAwait(false);
                tempStream.Position = 0;

                stream = tempStream;
            }

            var pkg = ParsedNuGetPackage.Read(stream);
            if (!pkg.Snupkg)
                throw new InvalidPackageException("Package is not a symbol package (.snupkg).");

            // The name and version from this row are used for the file path below, so the .snupkg
            // is stored under the same name and version as its .nupkg.
            var nupkg = (await DB.NuGet_GetPackageAsync(this.FeedId, pkg.Package.Id, pkg.Package.Version.ToNormalizedUniqueString()).ConfigureAwait(false)).FirstOrDefault()
                ?? throw new InvalidPackageException($"Package {pkg.Package.Id} {pkg.Package.Version} was not found; cannot add symbol package.");

            // Parsing moved the position, so it is reset before the full stream is copied into the
            // file.
            stream.Position = 0;
            using (var targetStream = await this.FileSystem.CreateFileAsync($"{nupkg.Package_Name}/{nupkg.Package_Name}.{nupkg.Package_Version}.snupkg").ConfigureAwait(false))
            {
                await stream.CopyToAsync(targetStream).ConfigureAwait(false);
            }

            // The same call creates or updates the row, so uploading a symbol package again for
            // the same version does not fail here.
            await DB.NuGet_CreateOrUpdateSymbolPackageAsync(this.FeedId, nupkg.PackageVersion_Id, publishDate ?? DateTime.UtcNow, stream.Length, pkg.SymbolFiles).ConfigureAwait(false);
            return this.GetLocalPackage(nupkg);
        }
        finally
        {
            if (tempStream is not null)
                await tempStream.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns null when there is no symbol package row or no readable stream; otherwise returns
    /// the open stream with the stored publish date.
    /// </summary>
    public override async Task<FeedReplicationPackageInfo25?> GetReplicationSymbolPackage25Async(PackageVersionId packageVersionId, CancellationToken cancellationToken)
    {
        var version = PackageVersion<NuGetVersion>.Parse(packageVersionId.Version);
        var package = await DB.NuGet_GetSymbolPackageAsync(this.FeedId, packageVersionId.Name.Name, version.ToNormalizedUniqueString()).ConfigureAwait(false);
        if (package == null)
            return null;

        var readStream = await this.OpenSymbolPackageAsync(packageVersionId.Name.Name, version).ConfigureAwait(false);
        if (readStream == null)
            return null;

        return new FeedReplicationPackageInfo25(packageVersionId, readStream, package.Published_Date);
    }

    /// <summary>
    /// Lists every symbol package row of this feed as a replication entry keyed by name, version
    /// and package version id.
    /// </summary>
    public override async IAsyncEnumerable<FeedReplicationSymbolPackage25> GetReplicationSymbolPackages25Async([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var packages = await DB.NuGet_GetSymbolPackageVersionsAsync(this.FeedId).ConfigureAwait(false);

        foreach (var package in packages)
        {
            yield return new FeedReplicationSymbolPackage25
            {
                Purl = new PUrl(FeedTypes.ToPUrlPackageType(FeedType.NuGet), package.Package_Name, package.Package_Version, null, null, package.PackageVersion_Id),
                PublishedDate = package.Published_Date
            };
        }
    }

    /// <summary>
    /// Serves a package file for feed sync. A "snupkg" file type is looked up in the symbol package
    /// table; any other type goes through the regular package lookup. A missing row, a missing
    /// stream or a FileNotFoundException gives null.
    /// </summary>
    public override async Task<FeedSyncPackageInfo?> GetReplicationPackageAsync(ReplicationPackageId packageId, FeedSyncContext context, CancellationToken cancellationToken)
    {
        if (packageId.FileType == "snupkg")
        {
            var version = PackageVersion<NuGetVersion>.Parse(packageId.Version);
            var package = await DB.NuGet_GetSymbolPackageAsync(this.FeedId, packageId.Name, version.ToNormalizedUniqueString()).ConfigureAwait(false);
            if (package == null)
                return null;

            var readStream = await this.OpenSymbolPackageAsync(packageId.Name, version).ConfigureAwait(false);
            if (readStream == null)
                return null;

            return new FeedSyncPackageInfo(packageId, readStream, null)
            {
                PublishDate = package.Published_Date
            };
        }
        else
        {
            // The file type is carried into the identifier as its qualifier for the version
            // lookup.
            PackageVersionId purl = new(new PackageNameId(this.FeedType, packageId.Name, packageId.Group), packageId.Version, packageId.FileType);
            var package = this.GetPackageVersion(purl);
            if (package == null)
                return null;

            try
            {
                // The stored name and version of the row are used to find the file, not the values
                // sent in packageId.
                var readStream = await this.OpenLocalPackageAsync(package.Package_Name, PackageVersion<NuGetVersion>.Parse(package.Package_Version)).ConfigureAwait(false);
                if (readStream == null)
                    return null;

                return new FeedSyncPackageInfo(packageId, readStream, null)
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
    }

    /// <summary>
    /// Symbol packages are installed with the publish date sent by the peer; all other file types
    /// use the base behaviour.
    /// </summary>
    public override Task InstallReplicationPackageAsync(FeedSyncPackageInfo package, FeedSyncContext context, CancellationToken cancellationToken)
    {
        if (package.PackageId.FileType == "snupkg")
            return this.InstallOrUpdateSnupkgAsync(package.PackageStream, package.PublishDate);
        else
            return base.InstallReplicationPackageAsync(package, context, cancellationToken);
    }

    public override Task DeleteReplicationPackageAsync(ReplicationPackageId packageId, FeedSyncContext context, CancellationToken cancellationToken)
    {
        // The version text is parsed directly with NuGetVersion so that its UniquePart names the
        // file to delete.
        if (packageId.FileType == "snupkg")
            return this.DeleteSymbolPackageAsync(packageId.Name, NuGetVersion.Parse(packageId.Version));
        else
            return base.DeleteReplicationPackageAsync(packageId, context, cancellationToken);
    }

    public override Task InstallSymbolReplicationPackage25Async(FeedReplicationPackageInfo25 package, CancellationToken cancellationToken)
    {
        return this.InstallOrUpdateSnupkgAsync(package.PackageStream, package.PublishDate);
    }
    
    /// <summary>
    /// Peers that send X-ProGet-NuGetSyncVersion as an integer of 2 or more get the NuGet-specific
    /// package list. A missing header, a non-numeric value or a value such as "1" falls back to the
    /// base list.
    /// </summary>
    public override async IAsyncEnumerable<Packages_FeedSync> GetReplicationPackagesAsync(FeedSyncContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (context.Headers.TryGetValue("X-ProGet-NuGetSyncVersion", out var versionString)
            && int.TryParse(versionString, out var version)
            && version >= 2
        )
        {
            foreach (var p in DB.Context.Default.NuGet_GetFeedSyncPackages(this.FeedId, (YNIndicator)true))
                yield return p;

            yield break;
        }

        await foreach (var p in base.GetReplicationPackagesAsync(context, cancellationToken).ConfigureAwait(false))
            yield return p;
    }
}

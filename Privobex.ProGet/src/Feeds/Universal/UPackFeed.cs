/*
 * Manages a feed of universal packages: it maps package identities to storage paths, wraps
 * database rows as package metadata, and serves package files. A virtual package is one whose
 * manifest lists contents drawn from other packages or from remote URLs. When a virtual package is
 * opened it is assembled into a zip in a temporary stream. That zip may be cached next to the
 * package file under a ".constructed" suffix, and the database records when the cache was built.
 * Repackaging copies each matching package into a temporary stream, rewrites the version in
 * upack.json, appends a history entry, and adds the result to a target feed.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Privobex.Data;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using static Privobex.ProGet.Data.DB;
using static Privobex.ProGet.Data.DB.Outputs;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Feeds.Universal.JsonModels;
using Privobex.UPack;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Feeds.Universal;

/// <summary>
/// Handles management and operations for UPack feeds.
/// </summary>
public sealed class UPackFeed : PackageFeed<UniversalFeedPackageVersions_Extended, SemanticVersion2, UPackManifest, IUniversalPackage, UPackConnector>, ILegacyImportableFeed, IRepackageFeed
{
    public UPackFeed(Data.Tables.Feeds f) : base(f)
    {
    }

    /// <summary>
    /// Wraps one database row as package metadata. The parsed manifest supplies the summary, icon,
    /// dependency and history views, and the row's virtual flag decides the package state.
    /// </summary>
    private sealed class LocalUniversalPackage(UniversalFeedPackageVersions_Extended row) : LocalPackageMetadata(row), IUniversalPackage
    {
        UPackJsonData IUniversalPackage.UPackMetadata => this.Manifest;

        /// <summary>
        /// Prefers the short description and falls back to the full description when the short one
        /// is null.
        /// </summary>
        public override string Summary => this.Manifest.ShortDescription ?? this.Manifest.Description!;

        public override string IconUrl
        {
            get
            {
                if (this.Manifest.Icon?.StartsWith("package://", StringComparison.OrdinalIgnoreCase) != true)
                    return this.Manifest.Icon!;

                return $"/upack/{this.Row.Feed_Name}/icons/{this.Name}/{this.Version}";
            }
        }
        /// <summary>
        /// The virtual flag is set when the package is indexed and its manifest has contents.
        /// OpenLocalPackageAsync checks for this state to decide whether to assemble the package
        /// instead of reading its stored file.
        /// </summary>
        public override FeedPackageState PackageState => this.Row.Virtual_Indicator == YNIndicator.Yes ? FeedPackageState.Virtual : base.PackageState;

        /// <summary>
        /// All parsed dependencies are shown in a single group named "Dependencies".
        /// </summary>
        IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups => [
            new("Dependencies", this.Manifest.GetParsedDependencies().Select(static d => new Dependency(d)))
        ];

        private sealed class Dependency(UniversalPackageDependency dep) : IDisplayableDependency
        {
            public string DisplayName => dep.Name;
            public string? DisplayVersion => dep.VersionRange.ToString();
            PackageVersionId? IDisplayableDependency.PackageVersionId
            {
                get
                {
                    // The link target is the range's upper bound, or its lower bound when there is
                    // no upper bound. For a range from 1.0.0 to 2.0.0 the link points to 2.0.0. If
                    // neither bound exists or the version text does not parse, no link is given.
                    var range = dep.VersionRange;
                    var version = range.UpperBound ?? range.LowerBound;
                    if (version != null && PackageVersion<SemanticVersion2>.TryParse(version.ToString(), null, out var parsed))
                        return new PackageVersionId(new PackageNameId(FeedType.Universal, dep.Name, dep.Group), parsed.OriginalString);

                    return null;
                }
            }
        }

        /// <summary>
        /// Each manifest history entry is converted, and entries that convert to null are dropped.
        /// A manifest with no repackage history gives an empty list.
        /// </summary>
        ValueTask<IReadOnlyCollection<RepackageHistory>> IPackageMetadata.GetRepackageHistoryAsync(CancellationToken cancellationToken) => ValueTask.FromResult<IReadOnlyCollection<RepackageHistory>>(this.Manifest.RepackageHistory?.Select(static r => r.ToRepackageHistory()).Where(static r => r != null)!.ToList() ?? []);
    }

    /// <summary>
    /// Gets the PackageFeed's list of supported package file extensions, including all
    /// versions which may have single or double extensions.
    /// </summary>
    /// <remarks>
    /// <para>Multi-extension names must be listed before their single extension versions. For example,
    /// the extensions for a NuGet feed would be <c>[ ".symbols.nupkg", ".nupkg" ]</c>.
    /// </para>
    /// <para>Additionally, trailing extensions must come before leading extensions (such as with the
    /// dev-ops admin tool extensions). For example, "1.0.0.upk.tgz" and "1.0.0.upk" must be listed as
    /// <c>[ ".upk.tgz", ".upk" ]</c>, since the similarity of the scenarios will cause the versions to
    /// collide when treated as (ex: name/version/extension) triples.
    /// </para>
    /// <para>Matching is done by searching for the first file extension that the name ends with, therefore
    /// one should return as specific a set as possible to avoid collisions of a generic version.
    /// </para>
    /// <para>For example, a hypothetical ".lib" feed type could support the extensions ".compiled.lib" and
    /// ".lib", which would collide for packages named (for example) "4.1.0.compiled" and "4.1.0". When the
    /// package file name "4.1.0.compiled.lib" was requested, the matching would consume the shortest
    /// version.</para>
    /// </remarks>
    public override IEnumerable<string> PackageFileExtensions => [".upack"];


    /// <summary>
    /// Gets the relative storage path for this universal feed.
    /// </summary>
    public override string DefaultRootStoragePath => ProGetConfig.Storage.ProGetPackagesLibrary;

    /// <summary>
    /// Specifies that ProGet cannot have multiple instances of a package with the same version number.
    /// </summary>
    public override bool HasMultiplePackagesPerVersion => false;

    /// <summary>
    /// Specifies the archive type
    /// </summary>
    protected override PackageFileArchiveType ArchiveType => PackageFileArchiveType.Zip;

    /// <summary>
    /// Gets the attributes for the feed.
    /// </summary>
    public new UniversalFeedConfig FeedConfig => (UniversalFeedConfig)base.FeedConfig;

    /// <summary>
    /// The base configuration is passed through EnsureType&lt;UniversalFeedConfig&gt;, and the
    /// FeedConfig property above casts it to that type.
    /// </summary>
    private protected override FeedConfig CreateFeedConfig(Data.Tables.Feeds f) => base.CreateFeedConfig(f).EnsureType<UniversalFeedConfig>();

    /// <summary>
    /// Gets the universal feed from the specified data.
    /// </summary>
    /// <param name="feedId">The ID of the feed to get.</param>
    /// <returns>Initialized UPackFeed for given feed.</returns>
    public static UPackFeed? GetUniversalFeed(FeedId feedId) => Feed.GetFeedOrNull(feedId) as UPackFeed;

    /// <summary>
    /// Creates a local package instance.
    /// </summary>
    /// <param name="row">The data row from the ProGet database.</param>
    /// <returns>The feed-specific local package instance.</returns>
    protected override IUniversalPackage GetLocalPackage(UniversalFeedPackageVersions_Extended row) => new LocalUniversalPackage(row);

    /// <summary>
    /// A blank or null group leaves the group folder out. Name "tool" at version "1.2.0" is stored
    /// at "tool/tool-1.2.0.upack"; with group "libs" it is "libs/tool/tool-1.2.0.upack". The
    /// virtual-package cache adds ".constructed" to this path.
    /// </summary>
    protected override string GetStoragePath(PackageVersionId purl)
    {
        return string.IsNullOrWhiteSpace(purl.Name.Group)
            ? string.Join("/", purl.Name.Name, $"{purl.Name.Name}-{purl.Version}.upack")
            : string.Join("/", purl.Name.Group, purl.Name.Name, $"{purl.Name.Name}-{purl.Version}.upack");
    }

    protected override Task AfterPackageIndexedAsync(DB.Context db, int packageNameId, int packageVersionId, UPackManifest manifest, PackageInstallMetadata installMetadata, CancellationToken cancellationToken)
    {
        // The package is marked virtual only when its manifest has at least one content entry. A
        // null manifest or null contents makes the comparison false.
        return db.Universal_CreateOrUpdatePackageVersionAsync(
            feedId: this.FeedId,
            packageVersionId: packageVersionId,
            virtualIndicator: manifest?.Contents?.Count > 0, // if manifest has contents, then it is a virtual
            constructedDate: default
        );
    }
    public override async Task DeletePackageAsync(PackageVersionId purl, bool purged = false, CancellationToken cancellationToken = default)
    {
        // The cached constructed file sits beside the package file under its own name, so it is
        // removed before the base deletion runs.
        var constructedPackage = this.GetStoragePath(purl) + ".constructed";
        if (await this.FileSystem.FileExistsAsync(constructedPackage, cancellationToken).ConfigureAwait(false))
        {
            await this.FileSystem.DeleteFileAsync(constructedPackage, cancellationToken).ConfigureAwait(false);
        }

        await base.DeletePackageAsync(purl, purged, cancellationToken).ConfigureAwait(false);
    }

    public override async Task<Stream> OpenLocalPackageAsync(PackageVersionId packageVersionId, OpenPackageOptions options = OpenPackageOptions.Default, CancellationToken cancellationToken = default)
    {
        // Callers pass NoVirtual to get the stored file. Virtual assembly uses it for source
        // packages so that they are read as stored rather than assembled again.
        if (!options.HasFlag(OpenPackageOptions.NoVirtual))
        {
            var package = await this.GetPackageAsync(packageVersionId, includeConnectors: false, cancellationToken).ConfigureAwait(false);
            // The lookup leaves out connectors, so only a local package in the Virtual state is
            // assembled. Anything else falls through to the base file read.
            if (package is LocalUniversalPackage { PackageState: FeedPackageState.Virtual } localPackage)
            {
                return await this.OpenLocalVirtualPackageAsync(localPackage, options, cancellationToken).ConfigureAwait(false);
            }
        }

        return await base.OpenLocalPackageAsync(packageVersionId, options, cancellationToken).ConfigureAwait(false);
    }

    private async Task<Stream> OpenLocalVirtualPackageAsync(LocalUniversalPackage localPackage, OpenPackageOptions options, CancellationToken cancellationToken)
    {
        var dbPackage = localPackage.Row;
        var metadata = localPackage.Manifest;

        Stream? stream = null;
        var storageRoot = this.GetStoragePath(localPackage.PUrl);
        var constructedStoragePath = storageRoot + ".constructed";
        // The cache is reused only when caching is on, a constructed date exists, that date is not
        // earlier than the published date, and the file exists. For example, a package published
        // at 10:00 with a cache built at 09:00 is assembled again.
        var returnCachedPackage = this.FeedConfig.CacheConstructedVirtualPackages
            && dbPackage.Constructed_Date is { } lastCachedDate
            && lastCachedDate >= dbPackage.Published_Date
            && await this.FileSystem.FileExistsAsync(constructedStoragePath, cancellationToken).ConfigureAwait(false);

        if (returnCachedPackage)
        {
            return await this.FileSystem.OpenReadAsync(constructedStoragePath, FileAccessHints.Default, cancellationToken).ConfigureAwait(false);
        }

        var tempStream = new TemporaryStream();

        try
        {
            // On failure the temporary stream is disposed and the error is wrapped as an invalid
            // package, keeping the original message.
            await AssembleVirtualPackageAsync(tempStream, this, localPackage, cancellationToken).ConfigureAwait(false);

            tempStream.Position = 0;
            stream = tempStream;
        }
        catch (Exception ex)
        {
            // clean up
            tempStream.Dispose();

            throw new InvalidPackageException("An error occurred while assembling virtual package: " + ex.Message, ex);
        }

        // Caching is best effort. If the write or the date update fails, the partial file is
        // removed where possible and the caller still receives the assembled stream.
        if (this.FeedConfig.CacheConstructedVirtualPackages)
        {
            try
            {
                using var cachedStream = await this.FileSystem.CreateFileAsync(constructedStoragePath, FileAccessHints.SequentialAccess, cancellationToken).ConfigureAwait(false);
                // This copy starts at position 0, which was set after assembly. The constructed
                // date is recorded only after the whole file has been written, so a later open
                // does not trust a cache that was never completed.
                await tempStream.CopyToAsync(cachedStream, cancellationToken).ConfigureAwait(false);

                // make sure the next time we open it, we use the updated date
                await DB.Universal_SetConstructedAsync(dbPackage.Feed_Id, dbPackage.PackageVersion_Id, DateTime.UtcNow).ConfigureAwait(false);
            }
            catch
            {
                // attempt to clean up the partially written file
                try
                {
                    await this.FileSystem.DeleteFileAsync(constructedStoragePath).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // The copy left the stream at its end, so it is rewound before being returned.
            tempStream.Position = 0;
        }

        return tempStream;
    }

    async Task ILegacyImportableFeed.ImportLegacyPackageDataAsync(ImportLegacyPackageDataContext context, CancellationToken cancellationToken)
    {
        var old = await DB.Legacy_GetUniversalPackagesAsync(this.FeedId).ConfigureAwait(false);

        // Legacy version rows are joined to their package rows by package ID. Each joined row is
        // imported as a current package version, keeping its dates, counts, flags, manifest bytes
        // and legacy hash.
        await this.ImportLegacyPackageDataAsync(
            context,
            from v in old.ProGetPackageVersions
            join p in old.ProGetPackages on v.ProGetPackage_Id equals p.ProGetPackage_Id
            select (p.Group_Name, p.Package_Name, v.Cached_Indicator, v.Constructed_Date, v.Download_Count, v.Listed_Indicator, v.PackageHash_Bytes, v.PackageMetadata_Bytes, v.Package_Size, v.Published_Date, v.Version_Text, v.Virtual_Indicator),
            async old =>
            {
                // The stored version text is kept as written for the identity and the database
                // row. The parsed version is only returned to the import routine.
                var ver = PackageVersion<SemanticVersion2>.Parse(old.Version_Text, null);
                var id = new PackageVersionId(new PackageNameId(FeedType.Universal, old.Package_Name, old.Group_Name), old.Version_Text);

                if (context.VerboseLogging)
                    this.LogInformation($"Importing {id}...");

                // The legacy hash goes into the SHA-1 column; the other hash columns and the
                // last-download date are left null.
                var packageVersionId = await DB.Universal_ImportPackageVersionAsync(
                    Feed_Id: this.FeedId,
                    PackageType_Name: id.Name.Type,
                    PackageGroup_Name: id.Name.Group,
                    Package_Name: id.Name.Name,
                    Package_Version: old.Version_Text,
                    Qualifier_Text: (string)id.Qualifier,
                    Published_Date: old.Published_Date,
                    Package_Size: old.Package_Size,
                    Download_Count: old.Download_Count,
                    LastDownloaded_Date: null,
                    Cached_Indicator: old.Cached_Indicator,
                    Listed_Indicator: old.Listed_Indicator,
                    Manifest_Bytes: old.PackageMetadata_Bytes,
                    Hash_MD5_Bytes: null,
                    Hash_SHA1_Bytes: old.PackageHash_Bytes,
                    Hash_SHA256_Bytes: null,
                    Hash_SHA512_Bytes: null,
                    Virtual_Indicator: old.Virtual_Indicator,
                    Constructed_Date: old.Constructed_Date
                ).ConfigureAwait(false);

                return (packageVersionId.Value, ver, Downloads: (long)old.Download_Count);
            },
            cancellationToken
        ).ConfigureAwait(false);
    }

    async Task IRepackageFeed.RepackageAsync(
        PackageVersionId purl,
        string newVersion,
        IRepackageFeed toFeed,
        string repackagedBy,
        string? comments,
        CancellationToken cancellationToken)
    {
        // Every package stream is prepared before any is added, so a download or manifest failure
        // stops the operation before the target feed changes.
        var files = new List<Stream>();

        await foreach (var package in this.GetPackagesAsync(purl.Name, purl.Version, true, cancellationToken).ConfigureAwait(false))
        {
            Stream? packageStream = null;
            var newPackageStream = new TemporaryStream();
            try
            {
                // Remote packages are downloaded through their connector. Local ones go through
                // OpenLocalPackageAsync without NoVirtual, so a virtual package is repackaged as
                // its assembled contents.
                if (package.PackageState == FeedPackageState.Remote)
                {
                    packageStream = await ((UPackConnector)package.Connector).DownloadPackageAsync(package.PUrl, cancellationToken).ConfigureAwait(false) ?? throw new InvalidPackageException("Package download failed.");
                }
                else
                {
                    packageStream = await this.OpenLocalPackageAsync(package.PUrl, cancellationToken: cancellationToken).ConfigureAwait(false) ?? throw new InvalidPackageException("Package file not found.");
                }
                // The package is copied into a writable, seekable temporary stream because the
                // manifest is rewritten in place, with the zip opened in update mode.
                await packageStream.CopyToAsync(newPackageStream).ConfigureAwait(false);
                packageStream.Dispose();

                newPackageStream.Position = 0;
                // this modifies the stream
                ModifyPackageManifest(package.PUrl, newPackageStream, newVersion, repackagedBy, comments);
                newPackageStream.Position = 0;

                files.Add(newPackageStream);
            }
            catch
            {
                packageStream?.Dispose();
                newPackageStream.Dispose();
                throw;
            }
        }

        // A null target repackages into this same feed.
        toFeed ??= this;
        // add in all the packages before adding them to the database
        foreach (var fileStream in files)
        {
            await toFeed.AddPackageAsync(fileStream, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        // A promotion is recorded only when the target is a different feed, using the original
        // identity and the new version.
        if (toFeed.FeedId != this.FeedId)
        {
            // already have the result, so just record it
            await DB.Packages_RecordPackagePromotionAsync(purl.Name.Name, purl.Version, purl.Name.Group, this.FeedName, toFeed.FeedName, repackagedBy, comments, newVersion).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Gets a list of the package versions in a package group and name.
    /// </summary>
    /// <param name="groupName">Group Name.</param>
    /// <param name="packageName">Package Name.</param>
    /// <returns>List of Universal Package Versions from the feed.</returns>
    public async IAsyncEnumerable<IUniversalPackage> GetVersionsAsync(
        string? groupName,
        string packageName,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Returns only versions stored in this feed's database, in the order the query gives them.
        // Connectors are not consulted.
        var dbVersions = await DB.Universal_GetPackageVersionsAsync(this.FeedId, groupName, packageName).ConfigureAwait(false);

        foreach (var pkg in dbVersions)
            yield return new LocalUniversalPackage(pkg);
    }

    /// <summary>
    /// Utility method that assembles the zip file for a virtual package.
    /// </summary>
    private static async Task AssembleVirtualPackageAsync(
        Stream outputStream,
        UPackFeed feed,
        LocalUniversalPackage localPackage,
        CancellationToken cancellationToken)
    {
        // Entry paths are tracked without regard to case, and the first entry written for a path
        // wins. Contents are walked in reverse, so for a duplicate path the item listed last in
        // the manifest takes effect.
        var addedContent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var metadata = localPackage.Manifest;

        // The output stream is left open so the caller can rewind and read it. Disposing the
        // archive writes the zip's central directory.
        using (var destZip = new ZipArchive(outputStream, ZipArchiveMode.Create, true))
        {
            var upackJson = destZip.CreateEntry("upack.json");

            // delete the contents and metacontents properties
            using (var s = upackJson.Open())
            {
                // The contents and metaContents lists are removed so that the assembled package is
                // not treated as virtual again. Group, name and version are filled in from the
                // package identity when the stored manifest lacks them.
                var manifest = (JsonObject)JsonNode.Parse(localPackage.Row.Manifest_Bytes)!;
                manifest.Remove("contents");
                manifest.Remove("metaContents");

                if (!manifest.ContainsKey("group"))
                    if (localPackage.PUrl.Name.Group is not null)
                        manifest["group"] = localPackage.PUrl.Name.Group;

                if (!manifest.ContainsKey("name"))
                    manifest["name"] = localPackage.PUrl.Name.Name;

                if (!manifest.ContainsKey("version"))
                    manifest["version"] = localPackage.Version.OriginalString;

                using var writer = new Utf8JsonWriter(s);
                manifest.WriteTo(writer);
                addedContent.Add("upack.json");
            }

            // Contents are placed under "package/"; meta contents are placed at the archive root.
            foreach (var content in metadata.Contents?.AsEnumerable()?.Reverse() ?? [])
            {
                await doAddContent(content, "package/").ConfigureAwait(false);
            }

            foreach (var content in metadata.MetaContents?.AsEnumerable()?.Reverse() ?? [])
            {
                await doAddContent(content, string.Empty).ConfigureAwait(false);
            }

            async Task doAddContent(VPackContentData content, string defaultRoot)
            {
                // For example, root "package/" with virtual path "/bin" gives "package/bin". A
                // null virtual path gives "package". For meta contents a null path gives an empty
                // string, which means the archive root.
                var targetPath = (defaultRoot + content.VirtualPath?.TrimStart('/', '\\')).Trim('/');

                if (content.Source is VPackContentPackageSourceData packageSource)
                {
                    // package (relative to upack.json), use forward slash due to upack.json dictating data format structure
                    var sourceRoot = (packageSource.PackagePath ?? defaultRoot).Replace('\\', '/');

                    // A missing source package or source file aborts the whole assembly.
                    // OpenLocalVirtualPackageAsync wraps that error as an invalid package.
                    var sourcePackage = await feed.GetPackageAsync(new PackageVersionId( new PackageNameId(FeedType.Universal, packageSource.Name, packageSource.Group), packageSource.Version), cancellationToken: cancellationToken).ConfigureAwait(false);
                    if (sourcePackage == null)
                        throw new InvalidOperationException($"Source package ({packageSource}) not found.");

                    using var packageStream = await feed.OpenLocalPackageAsync(sourcePackage.PUrl, OpenPackageOptions.NoVirtual, cancellationToken).ConfigureAwait(false);
                    if (packageStream == null)
                        throw new InvalidOperationException($"Source package file ({packageSource}) not found.");

                    using (var tempZip = new ZipArchive(new BufferedStream(packageStream, 65536), ZipArchiveMode.Read))
                    {
                        foreach (var entry in tempZip.Entries)
                        {
                            // The entry must start with the source root and be longer than it, so
                            // the root's own folder entry is skipped. For example, source root
                            // "package/", entry "package/lib/a.dll" and target "package/bin" give
                            // "package/bin/lib/a.dll".
                            if (entry.FullName.Length > sourceRoot.Length && entry.FullName.Replace('\\', '/').StartsWith(sourceRoot))
                            {
                                var entryPath = entry.FullName[sourceRoot.Length..].TrimStart('/', '\\');
                                if (!string.IsNullOrEmpty(targetPath))
                                    entryPath = targetPath + "/" + entryPath;

                                // use forward slash due to zip mandated format, this is done everywhere so all packages are equally formatted
                                entryPath = entryPath.Replace('\\', '/');

                                if (addedContent.Add(entryPath))
                                {
                                    var ntry = destZip.CreateEntry(entryPath, CompressionLevel.Fastest);
                                    ntry.LastWriteTime = entry.LastWriteTime;

                                    // Zero-length entries, such as folder entries, are created
                                    // without copying any data.
                                    if (entry.Length > 0)
                                    {
                                        using (var orgStream = entry.Open())
                                        using (var ntryStream = ntry.Open())
                                            orgStream.CopyTo(ntryStream);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (content.Source is VPackContentFileSourceData fileSource)
                {
                    // The file name is the last URL segment after trailing slashes are removed.
                    // For example, a URL ending in "/files/a.zip/" gives "a.zip". A URL without
                    // any "/" is rejected.
                    var url = fileSource.Url!.TrimEnd('/', '\\');
                    var i = url.LastIndexOf('/') + 1;
                    if (i <= 0)
                        throw new InvalidOperationException($"Expected a / in the url argument \"{url}\".");

                    var filename = url[i..];
                    if (string.IsNullOrEmpty(filename))
                        throw new InvalidOperationException($"Expected a filename in the url argument \"{url}\".");

                    var entryPath = string.IsNullOrEmpty(targetPath) ? filename : targetPath + "/" + filename;
                    // The remote file is downloaded only if its path has not already been filled
                    // by an entry processed earlier.
                    if (addedContent.Add(entryPath))
                    {
                        using (var remoteData = await openRemoteStreamAsync(fileSource).ConfigureAwait(false))
                        using (var packageStream = destZip.CreateEntry(entryPath).Open())
                            remoteData.CopyTo(packageStream);
                    }
                }
            }

            async Task<Stream> openRemoteStreamAsync(VPackContentFileSourceData fileSource)
            {
                var request = WebRequest.CreateHttp(fileSource.Url!);
                request.Headers.Add("X-NoVirtualPackages", "true");
                // The response body is streamed rather than buffered in memory.
                request.AllowReadStreamBuffering = false;

                var response = await GlobalExtensions.GetResponseAsync(request, cancellationToken).ConfigureAwait(false);
                // If getting the body fails, the response is disposed here. On success the
                // returned stream belongs to the caller, which disposes it after copying.
                try
                {
                    return response.GetResponseStream();
                }
                catch
                {
                    response.Dispose();
                    throw;
                }
            }
        }
    }

    /// <exception cref="InvalidPackageException">Invalid package or JSON.</exception>
    internal static void ModifyPackageManifest(PackageVersionId original, TemporaryStream newPackageStream, string newVersion, string repackagedBy, string? comments)
    {

        // The archive is opened in update mode over the temporary stream and left open. Disposing
        // it writes the changed entry back into the stream.
        using (var newPackageZip = new ZipArchive(newPackageStream, ZipArchiveMode.Update, true))
        {
            var upackManifestEntry = newPackageZip.GetEntry("upack.json") ?? throw new InvalidPackageException("upack.json not found");
            using (var upackManifestStream = upackManifestEntry.Open())
            {
                var upackManifest = JsonNode.Parse(upackManifestStream) as JsonObject ?? throw new InvalidPackageException("Unable to parse upack.json");
                // The version is replaced with the new version. The history ID joins group, name
                // and original version, with the leading colon removed when there is no group:
                // group "libs" gives "libs:tool:1.0.0", and no group gives "tool:1.0.0". The
                // "using" value is trimmed, so an empty repackagedBy leaves no trailing space. The
                // date is written in UTC.
                upackManifest["version"] = newVersion.ToString();
                var repackagedEntry = new JsonObject
                {
                    ["id"] = $"{original.Name.Group}:{original.Name.Name}:{original.Version}".TrimStart(':'),
                    ["using"] = ("ProGet/" + SDK.ProductVersion.ToString(3) + " " + repackagedBy).Trim(),
                    ["date"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };

                // add in comments only if has value, otherwise leave them out
                if (!string.IsNullOrEmpty(comments))
                    repackagedEntry["reason"] = comments;

                // Does the file already contain a repackage history entry? If not, create one
                if (!upackManifest.TryGetPropertyValue("repackageHistory", out var history) || history is not JsonArray)
                {
                    // A missing history, or one that is not an array, is replaced with a new
                    // array. Only the new entry goes in it; an existing non-array value is
                    // discarded.
                    history = new JsonArray();
                    upackManifest["repackageHistory"] = history;
                }
                history!.AsArray().Add(repackagedEntry);

                // write back to the same stream
                upackManifestStream.Position = 0;
                // The entry is overwritten from its start, and truncating it first stops shorter
                // JSON from leaving old bytes behind.
                upackManifestStream.SetLength(0);
                using (var upackManifestWriter = new Utf8JsonWriter(upackManifestStream))
                    upackManifest.WriteTo(upackManifestWriter);
            }
        }

        // Disposing the archive leaves the stream at an arbitrary position, so it is rewound for
        // the caller.
        newPackageStream.Position = 0;
    }
}

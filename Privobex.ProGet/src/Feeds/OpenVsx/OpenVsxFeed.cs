/*
 * Serves a package feed of Open VSX extensions (.vsix files), merging locally stored packages with
 * results from remote connectors, and exposes them through both the Open VSX API shape and the VS
 * Code Marketplace query shape. A single extension version can have several packages, one per
 * target platform, so each package is identified by group, name, version and a "platform="
 * qualifier. The feed keeps a signing key in its config: it is created when the feed is created,
 * used by AddPackageAsync to write a ".sigzip" signature archive beside each stored .vsix, and
 * exposed as a PEM public key asset. DeletePackageAsync removes that sidecar together with the
 * package.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;
using Privobex.ProGet.Feeds.OpenVsx.OpenVsxApi;
using Quartz;

namespace Privobex.ProGet.Feeds.OpenVsx;

public sealed class OpenVsxFeed(Data.Tables.Feeds f) : PackageFeed<
    Data.Tables.OpenVsxFeedPackageVersions_Extended,
    OpenVsxVersion,
    OpenVsxManifest,
    IOpenVsxPackage,
    OpenVsxConnector>(f)
{
    public override IEnumerable<string> PackageFileExtensions => [".vsix"];
    /// <summary>
    /// A version can hold one package per target platform, which is why the platform travels as a
    /// qualifier rather than being part of the version.
    /// </summary>
    public override bool HasMultiplePackagesPerVersion => true;
    public override string DefaultRootStoragePath => ProGetConfig.Storage.OpenVsxPackagesLibrary;

    /// <summary>
    /// Narrows the base config, which CreateFeedConfig guarantees is an OpenVsxFeedConfig.
    /// </summary>
    public OpenVsxFeedConfig FeedConfig => (OpenVsxFeedConfig)base.FeedConfig;

    protected override PackageFileArchiveType ArchiveType => PackageFileArchiveType.Zip;

    /// <summary>
    /// Creates a fresh key pair in the config and then persists the whole serialized config, so the
    /// key survives a restart. The key must be generated before serialization or the saved config
    /// would hold the old key. When no context is given, the default one is used.
    /// </summary>
    public void GenerateNewSigningKey(Data.DB.Context db = null)
    {
        this.FeedConfig.GenerateKey();

        db ??= ProGet.Data.DB.Context.Default;
        db.Feeds_SetFeedProperty(
            feedId: this.FeedId,
            feedConfig: Serialization.Persistence.SerializeToPersistedObjectXml(this.FeedConfig)
        );
    }
    /// <summary>
    /// Every newly created feed gets a signing key, so AddPackageAsync can sign packages from the
    /// first upload on.
    /// </summary>
    private protected override void InitializeAfterCreate(Data.DB.Context db)
    {
        this.GenerateNewSigningKey(db);
    }

    /// <summary>
    /// Finds extensions by any mix of namespace, name, version and platform, local matches first
    /// and then connector results, and reports the combined match count through setTotalCount.
    /// Unless includeAllVersions is set, only the latest version of each extension name is yielded.
    /// </summary>
    public async IAsyncEnumerable<IOpenVsxPackage> QueryExtensionsAsync(
        string? namespaceName = null,
        string? extensionName = null,
        string? extensionVersion = null,
        string? targetPlatform = null,
        int offset = 0,
        int maxCount = 50,
        bool includeAllVersions = false,
        Action<long>? setTotalCount = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Counts every match, including those skipped by offset. It is shared with the connector
        // callbacks, which add their own counts through Interlocked.Add.
        var totalSize = 0L;

        // PackageComparer decides which packages count as duplicates, so the same package from
        // local storage and a connector is kept once.
        var localPackages = new HashSet<IOpenVsxPackage>(PackageComparer.Instance);

        PackageVersion<OpenVsxVersion>? requestVersion = null;
        if (!string.IsNullOrEmpty(extensionVersion))
        {
            requestVersion = PackageVersion<OpenVsxVersion>.Parse(extensionVersion);
        }

        PackageNameId? requestName = null;
        // A name is only usable as a key when both the namespace and the extension name are given;
        // otherwise the filters below compare each part on its own.
        if (!string.IsNullOrEmpty(namespaceName) && !string.IsNullOrEmpty(extensionName))
        {
            requestName = new PackageNameId(FeedType.OpenVsx, extensionName, namespaceName);
        }

        // With name, version and platform all given, the package is fully identified and can be
        // fetched directly instead of scanning rows.
        if (requestName is not null && requestVersion is not null && !string.IsNullOrEmpty(targetPlatform))
        {
            // The version is normalized and the platform escaped so the id matches the form under
            // which packages are stored.
            var packagePUrl = new PackageVersionId(requestName, requestVersion.ToNormalizedUniqueString(), "platform=" + Uri.EscapeDataString(targetPlatform));
            var row = this.GetPackageVersion(packagePUrl);
            if (row is not null)
            {
                // Rows from the offset on are kept locally, while every match is counted toward the
                // total.
                if (totalSize >= offset)
                {
                    localPackages.Add(this.GetLocalPackage(row));
                }

                totalSize++;
            }
        }
        else
        {
            string? qualifier = null;
            if (!string.IsNullOrEmpty(targetPlatform))
            {
                qualifier = "platform=" + Uri.EscapeDataString(targetPlatform);
            }

            // With a full name, all versions of that extension are read; otherwise only the latest
            // version rows of the whole feed are scanned.
            IEnumerable<Data.Tables.OpenVsxFeedPackageVersions_Extended> rows = requestName is not null
                ? this.GetPackageVersions(requestName)
                : ProGet.Data.DB.Context.Default.OpenVsx_GetLatestPackageVersions(this.FeedId, null, null);

            foreach (var row in rows)
            {
                // Each filter is skipped when its argument is empty. Names and platform qualifiers
                // compare case-insensitively, while versions compare as parsed values, so "1.0.0"
                // and a differently written equal version both match.
                if (!string.IsNullOrEmpty(namespaceName) && !string.Equals(row.PackageGroup_Name, namespaceName, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!string.IsNullOrEmpty(extensionName) && !string.Equals(row.Package_Name, extensionName, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (requestVersion is not null && PackageVersion<OpenVsxVersion>.Parse(row.Package_Version) != requestVersion)
                    continue;
                if (qualifier is not null && !string.Equals(row.Qualifier_Text, qualifier, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (totalSize >= offset)
                {
                    localPackages.Add(this.GetLocalPackage(row));
                }

                totalSize++;
            }
        }

        // Captures how many local matches there were before connectors start adding to totalSize,
        // so the offset passed on below is not skewed by remote counts.
        var localCount = totalSize;

        foreach (var connector in this.Connectors)
        {
            // Connectors skip only the part of the offset that local matches did not use up. For
            // example, offset 10 with 4 local matches asks each connector to skip 6; offset 3 with
            // 4 local matches passes 0.
            await using var enumerator = connector.QueryExtensionsAsync(namespaceName, extensionName, extensionVersion, targetPlatform, Math.Max(offset - localCount, 0), includeAllVersions, count => Interlocked.Add(ref totalSize, count), cancellationToken).GetAsyncEnumerator();

            while (await enumerator.MoveNextAsync())
            {
                var package = enumerator.Current;

                // Connector results are added only while the set is below maxCount; once it is
                // reached, the rest of that connector's results are dropped.
                if (localPackages.Count >= maxCount)
                {
                    break;
                }

                localPackages.Add(package);
            }
        }

        // Invoked before anything is yielded, so the caller has the total even if it stops
        // enumerating early.
        setTotalCount?.Invoke(totalSize);

        if (includeAllVersions)
        {
            foreach (var package in localPackages)
            {
                yield return package;
            }

            yield break;
        }

        // Groups by name ignoring case and flattens what MaxByGroup returns for each group, keyed
        // on Version, so older versions of each extension are left out.
        var latestVersions = localPackages
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .SelectMany(g => g.MaxByGroup(p => p.Version));

        foreach (var package in latestVersions)
        {
            yield return package;
        }
    }

    /// <summary>
    /// Full-text search that merges local rows with connector results, applies the requested sort,
    /// and then pages the merged set with offset and size.
    /// </summary>
    public async IAsyncEnumerable<IOpenVsxPackage> SearchExtensionsAsync(
        string? query = null,
        string? category = null,
        string? targetPlatform = null,
        int size = 50,
        int offset = 0,
        string? sortOrder = null,
        string? sortBy = null,
        bool includeAllVersions = false,
        Action<long>? setTotalCount = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        IEnumerable<Data.Tables.OpenVsxFeedPackageVersions_Extended> rows;
        // When all versions are wanted, the query text is not passed to the database and only the
        // platform narrows the rows; the latest-version path passes the query text instead.
        if (includeAllVersions)
        {
            if (string.IsNullOrEmpty(targetPlatform))
                rows = this.GetPackageVersions(null);
            else
                rows = ProGet.Data.DB.Context.Default.OpenVsx_GetPackageVersionsByQualifier(this.FeedId, "platform=" + Uri.EscapeDataString(targetPlatform));
        }
        else
        {
            rows = ProGet.Data.DB.Context.Default.OpenVsx_GetLatestPackageVersions(this.FeedId, null, query);
        }

        var localQuery = rows.Select(this.GetLocalPackage);
        if (!string.IsNullOrEmpty(category))
        {
            // Category matching ignores case and works on the categories from each package's
            // manifest.
            localQuery = localQuery.Where(p => p.Extension.Categories.Contains(category, StringComparer.OrdinalIgnoreCase));
        }

        var localPackages = localQuery.ToHashSet(PackageComparer.Instance);
        long totalSize = localPackages.Count;

        foreach (var connector in this.Connectors)
        {
            // Connectors always get offset 0, because paging is applied after local and remote
            // results are merged and sorted.
            await using var enumerator = connector.SearchExtensionsAsync(query, category, targetPlatform, size, 0, sortOrder, sortBy, count => Interlocked.Add(ref totalSize, count), cancellationToken).GetAsyncEnumerator();

            while (await enumerator.MoveNextAsync())
            {
                var package = enumerator.Current;
                // Adding stops once the set holds more than size entries, so up to size + 1
                // packages are collected before paging.
                if (localPackages.Count > size)
                {
                    break;
                }

                localPackages.Add(package);
            }
        }

        // Only "desc" reverses the order. An unknown or missing sortBy leaves the set in its own
        // enumeration order, whatever sortOrder says.
        IEnumerable<IOpenVsxPackage> packages = sortOrder switch
        {
            "desc" => sortBy switch
            {
                "timestamp" => localPackages.OrderByDescending(p => p.Published),
                "rating" => localPackages.OrderByDescending(p => p.Extension.AverageRating),
                "downloadCount" => localPackages.OrderByDescending(p => p.Downloads),
                _ => localPackages
            },
            _ => sortBy switch
            {
                "timestamp" => localPackages.OrderBy(p => p.Published),
                "rating" => localPackages.OrderBy(p => p.Extension.AverageRating),
                "downloadCount" => localPackages.OrderBy(p => p.Downloads),
                _ => localPackages
            }
        };

        foreach (var v in packages.Skip(offset).Take(size))
        {
            yield return v;
        }

        // Runs after the last item is yielded, so a consumer that stops enumerating early never
        // receives the total.
        setTotalCount?.Invoke(totalSize);
    }

    /// <summary>
    /// Returns the named asset of a package, or null when the asset or file is not found.
    /// "publicKey" does not depend on the package; other assets come from the stored .vsix for
    /// local packages or are handed to the package's connector.
    /// </summary>
    public async Task<IOpenVsxPackageAsset?> GetPackageAssetAsync(IOpenVsxPackage package, string asset, CancellationToken cancellationToken = default)
    {
        if (asset == "publicKey")
        {
            var pk = this.FeedConfig.GetPublicKey();
            if (pk is null)
                return null;

            return new PublicKeyAsset(pk);
        }

        if (package is LocalVsxPackage localPackage)
        {
            // Maps the asset name to a path inside the .vsix. For example, a manifest icon
            // "\images\icon.png" becomes "extension/images/icon.png". An icon request with no icon
            // in the manifest falls through to null.
            var path = asset switch
            {
                "manifest" => "extension/package.json",
                "vsixmanifest" => "extension.vsixmanifest",
                "icon" when !string.IsNullOrEmpty(localPackage.Manifest.Icon) => "extension/" + localPackage.Manifest.Icon.Replace('\\', '/').TrimStart('/'),
                "readme" => localPackage.Manifest.ReadmePath,
                "changelog" => localPackage.Manifest.ChangeLogPath,
                "license" => localPackage.Manifest.LicensePath,
                "signature" => GetStoragePath(package.PUrl)[..^4] + "sigzip",
                _ => null,
            };

            if (path is null)
            {
                return null;
            }

            // The signature is the sidecar archive stored beside the package, not a file inside it.
            if (asset == "signature")
                return await this.FileSystem.OpenReadAsync(path, cancellationToken: cancellationToken) is { } sigzip ? new SignatureAsset(sigzip) : null;

            // Ownership of the opened file passes to the returned asset, which disposes it.
            if (await this.GetFileWithinPackageAsync(package.PUrl, path!, cancellationToken) is not { } f)
            {
                return null;
            }

            return new LocalVsxAsset(f);
        }
        else if (package.Connector is OpenVsxConnector connector)
        {
            return await connector.GetPackageAssetAsync(package, asset, cancellationToken);
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Adapts a stored package version row to IOpenVsxPackage, reading its details from the
    /// manifest kept with the row.
    /// </summary>
    private sealed class LocalVsxPackage : LocalPackageMetadata, IOpenVsxPackage
    {
        private readonly string apiBaseUrl;

        public LocalVsxPackage(Data.Tables.OpenVsxFeedPackageVersions_Extended row, string apiBaseUrl) : base(row)
        {
            this.apiBaseUrl = apiBaseUrl;
            // Built once here, so every read of Extension returns the same object.
            this.Extension = this.GetExtensionItem();
        }

        public ExtensionItem Extension { get; }

        public FormattedText Description => new FormattedText(this.Manifest.Description, TextFormat.Text);
        public override PackageVersion Version => this.Manifest.Version;
        public override string? Summary => this.Manifest.Description;

        /// <summary>
        /// Points at the feed's icon endpoint rather than a file path. Publisher and name are
        /// lowercased and every segment is escaped, so the URL stays valid for mixed-case or
        /// unusual names.
        /// </summary>
        public override string? IconUrl
        {
            get
            {
                if (string.IsNullOrEmpty(this.Manifest.Icon))
                    return null;

                return this.apiBaseUrl + $"api/-/icons/{Uri.EscapeDataString(this.Manifest.Publisher.ToLowerInvariant())}/{Uri.EscapeDataString(this.Manifest.Name.ToLowerInvariant())}/{Uri.EscapeDataString(this.Manifest.Version.ToNormalizedUniqueString())}/{Uri.EscapeDataString(this.Manifest.TargetPlatform)}";
            }
        }
        public Guid? MarketplaceId => this.Row.ExtensionId_Text;

        /// <summary>
        /// Returns the readme as Markdown when the manifest names one. Any failure while opening or
        /// reading it yields null instead of an exception, the same as a missing readme.
        /// </summary>
        async ValueTask<FormattedText?> IPackageMetadata.GetDescriptionAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(this.Manifest.ReadmePath))
                {
                    // Looks the feed up by the row's feed id, since this package holds no
                    // reference to the feed that created it, and disposes it when done.
                    using var feed = (OpenVsxFeed)Feed.GetFeed(this.Row.Feed_Id)!;
                    using var file = await feed.GetFileWithinPackageAsync(this.PUrl, this.Manifest.ReadmePath, cancellationToken);
                    if (file is not null)
                    {
                        using var stream = file.Open();
                        using var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding);

                        var readmeText = await reader.ReadToEndAsync(cancellationToken);

                        return new FormattedText(readmeText, TextFormat.Markdown);
                    }
                }
            }
            catch { }

            return null;
        }

        private ExtensionItem GetExtensionItem()
        {
            return new ExtensionItem
            {
                Name = this.Manifest.Name,
                Namespace = this.Manifest.Publisher,
                Timestamp = this.Row.Published_Date,
                PublishedBy = new PublishingUser { LoginName = AH.CoalesceString(this.Row.PublishedBy_User_Name, "SYSTEM") },
                Version = this.Manifest.Version.OriginalString!,
                License = this.Manifest.License,
                Prerelease = this.Manifest.Prerelease,
                Description = this.Manifest.Description,
                DisplayName = this.Manifest.DisplayName,
                DownloadCount = this.Row.Download_Count,
                TargetPlatform = this.Manifest.TargetPlatform,
                Categories = this.Manifest.Categories,
                Tags = this.Manifest.Tags,
                Engines = this.Manifest.Engines
            };
        }
    }

    /// <summary>
    /// Wraps a file read from inside a .vsix. The content type is derived from the file's
    /// extension, and disposing the asset disposes the file.
    /// </summary>
    private sealed class LocalVsxAsset(PackageFileInfo file) : IOpenVsxPackageAsset
    {
        public string ContentType => MimeMapping.GetMimeMapping(file.FullName);
        public long? ContentLength => file.Length;
        public string FileName => PathEx.GetFileName(file.FullName);

        public Stream GetContent() => file.Open();

        public void Dispose() => file.Dispose();
    }

    /// <summary>
    /// Wraps the sidecar signature archive. Its length is reported as unknown, and each GetContent
    /// call returns the same stream, so it can be read only once.
    /// </summary>
    private sealed class SignatureAsset(Stream stream) : IOpenVsxPackageAsset
    {
        public string ContentType => "application/zip";
        public long? ContentLength => null;
        public string FileName => "signature.sigzip";

        public Stream GetContent() => stream;

        public void Dispose() => stream.Dispose();
    }

    /// <summary>
    /// Serves the feed's public key as PEM text with the "PUBLIC KEY" label.
    /// </summary>
    private sealed class PublicKeyAsset : IOpenVsxPackageAsset
    {
        private readonly byte[] pemData;

        public PublicKeyAsset(byte[] publicKey)
        {
            this.pemData = System.Security.Cryptography.PemEncoding.WriteUtf8("PUBLIC KEY"u8, publicKey);
        }

        public string ContentType => "text/plain";
        public long? ContentLength => this.pemData.Length;
        public string? FileName => null;

        /// <summary>
        /// Each call returns a new read-only stream over the same bytes, so the asset can be read
        /// more than once and holds nothing to dispose.
        /// </summary>
        public Stream GetContent()
        {
            return new MemoryStream(this.pemData, false);
        }

        public void Dispose()
        {
            // no-op
        }
    }

    /// <summary>
    /// Builds one Marketplace entry for an extension from all its local versions plus the latest
    /// item of every connector that includes the name. Returns null when neither side has any
    /// version.
    /// </summary>
    public async Task<MarketplaceExtension?> GetLatestMarketplaceItemAsync(PackageNameId nameId, CancellationToken cancellationToken = default)
    {
        MarketplaceExtensionPackageBuilder? builder = null;

        foreach (var localVersion in this.GetPackageVersions(nameId).Select(this.GetLocalPackage))
        {
            // The first local version seeds the extension-level details; later versions only add
            // to the version list.
            builder ??= new(GetMarketplaceExtension(localVersion), this.ApiEndpointUrl);
            builder.AddVersion(localVersion);
        }

        foreach (var connector in this.Connectors)
        {
            // Connectors whose package filter excludes this name are not asked at all.
            if (!connector.IsPackageIncluded(nameId.Name))
            {
                continue;
            }

            var remoteVersion = await connector.GetLatestMarketplaceItemAsync(nameId.Group!, nameId.Name, cancellationToken);
            if (remoteVersion?.Versions is not null)
            {
                // Remote data seeds the entry only when no local version did. Because versions are
                // added with TryAdd, a local version wins over a remote one with the same version
                // and platform.
                builder ??= new(remoteVersion, this.ApiEndpointUrl);

                foreach (var version in remoteVersion.Versions)
                {
                    builder.AddVersion(version);
                }
            }
        }

        return builder?.Build();
    }

    /// <summary>
    /// Answers a Marketplace extension query from the first filter only. Exactly one of three forms
    /// is supported: search text alone, extension IDs alone, or a single extension name; other
    /// combinations throw NotSupportedException, and no filter at all returns null.
    /// </summary>
    public async Task<MarketplaceExtensionQueryResults?> MarketplaceQueryAsync(MarketplaceExtensionQuery query, CancellationToken cancellationToken = default)
    {
        Dictionary<string, MarketplaceExtensionPackageBuilder> localPackages = new(StringComparer.OrdinalIgnoreCase);

        if (query.Filters.Length == 0)
        {
            return null;
        }

        var filter = query.Filters[0];

        // Guid.Parse throws FormatException for any ID criterion that is not a valid GUID.
        var ids = filter.Criteria
            .Where(c => c.FilterType == MarketplaceFilterType.ExtensionId)
            .Select(c => Guid.Parse(c.Value))
            .ToHashSet();

        var names = filter.Criteria
            .Where(c => c.FilterType == MarketplaceFilterType.ExtensionName)
            .Select(c => c.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        IEnumerable<IOpenVsxPackage> packages;

        if (ids.Count == 0 && names.Count == 0)
        {
            // Without IDs or names, the filter must carry a SearchText criterion, since its Value
            // is read directly.
            var q = filter.Criteria.FirstOrDefault(c => c.FilterType == MarketplaceFilterType.SearchText)!.Value;

            packages = ProGet.Data.DB.Context.Default.OpenVsx_GetLatestPackageVersions(this.FeedId, true, q).Select(this.GetLocalPackage);
        }
        else if (ids.Count > 0 && names.Count == 0)
        {
            // IDs are sent to the database as one comma-separated string in the "N" format (32 hex
            // digits without hyphens).
            packages = ProGet.Data.DB.Context.Default.OpenVsx_GetPackageVersionsByExtensionId(this.FeedId, string.Join(',', ids.Select(i => i.ToString("N")))).Select(this.GetLocalPackage);
        }
        else if (ids.Count == 0 && names.Count == 1)
        {
            // Splits at the first dot only, so "publisher.my.ext" gives group "publisher" and name
            // "my.ext". A name without a dot throws InvalidDataException.
            var parts = names.First().Split('.', 2);
            if (parts.Length != 2)
            {
                throw new InvalidDataException("Invalid package name in query: " + names.First());
            }

            var nameId = new PackageNameId(FeedType.OpenVsx, parts[1], parts[0]);

            packages = this.GetPackageVersions(nameId).Select(this.GetLocalPackage);
        }
        else
        {
            throw new NotSupportedException("Query not supported.");
        }

        // The Category criterion's Value is read directly, so the filter is expected to carry one;
        // an empty value skips the category filter.
        var category = filter.Criteria.FirstOrDefault(c => c.FilterType == MarketplaceFilterType.Category)!.Value;
        if (!string.IsNullOrEmpty(category))
        {
            packages = packages.Where(p => p.Extension.Categories.Contains(category, StringComparer.OrdinalIgnoreCase));
        }

        // Local versions are grouped into one builder per package name, ignoring case.
        foreach (var package in packages)
        {
            if (!localPackages.TryGetValue(package.Name, out var builder))
            {
                builder = new(GetMarketplaceExtension(package), this.ApiEndpointUrl);
                localPackages.Add(package.Name, builder);
            }

            builder.AddVersion(package);
        }

        foreach (var connector in this.Connectors)
        {
            var result = await connector.MarketplaceQueryAsync(query, cancellationToken);
            if (result?.Extensions?.Length > 0)
            {
                foreach (var remotePackage in result.Extensions)
                {
                    if (remotePackage.Versions?.Length > 0)
                    {
                        // Remote extensions are keyed as "publisher/name". Each remote version is
                        // added with TryAdd, so an existing entry with the same version and
                        // platform is kept.
                        if (!localPackages.TryGetValue(remotePackage.Publisher?.PublisherName + "/" + remotePackage.ExtensionName, out var builder))
                        {
                            builder = new(remotePackage, this.ApiEndpointUrl);
                            localPackages.Add(remotePackage.Publisher?.PublisherName + "/" + remotePackage.ExtensionName, builder);
                        }

                        foreach (var remoteVersion in remotePackage.Versions)
                        {
                            builder.AddVersion(remoteVersion);
                        }
                    }
                }
            }
        }

        // TotalCount is the number of distinct extensions returned, not the number of versions.
        return new MarketplaceExtensionQueryResults(
            Extensions: [.. localPackages.Values.Select(b => b.Build())],
            ResultMetadata:
            [
                new MarketplaceResultMetadata("ResultCount",
                [
                    new MarketplaceResultMetadataItem("TotalCount", localPackages.Count)
                ])
            ]);
    }

    protected override IOpenVsxPackage GetLocalPackage(Data.Tables.OpenVsxFeedPackageVersions_Extended row)
    {
        // Local packages carry the feed's relative API URL, so the links they build are relative
        // to the feed.
        return new LocalVsxPackage(row, this.RelativeFeedApiUrl);
    }

    /// <summary>
    /// Lays out storage as group/name/file, with the platform from the qualifier after "@" in the
    /// file name. Packages without a group cannot be stored and throw ArgumentException.
    /// </summary>
    protected override string GetStoragePath(PackageVersionId purl)
    {
        if (string.IsNullOrWhiteSpace(purl.Name.Group))
        {
            throw new ArgumentException("Group is required.");
        }

        return string.Join('/', [purl.Name.Group, purl.Name.Name, $"{purl.Name.Group}.{purl.Name.Name}-{purl.Version}@{AH.CoalesceString(purl.Qualifier["platform"], "universal")}.vsix"]);
    }

    protected override Task AfterPackageIndexedAsync(Data.DB.Context db, int packageNameId, int packageVersionId, OpenVsxManifest manifest, PackageInstallMetadata? installMetadata, CancellationToken cancellationToken)
    {
        // Makes sure the extension has a Marketplace extension ID once a version has been indexed,
        // so ID-based queries can find it.
        return db.MarketplaceExtensionIds_EnsureExtensionIdAsync(packageNameId);
    }

    /// <summary>
    /// Records two versions for the package: the highest of all versions, and the highest among
    /// versions whose manifest is not marked prerelease. The second is null when every version is
    /// prerelease.
    /// </summary>
    protected override void SetLatestVersions(Data.DB.Context db, int packageNameId, IEnumerable<Data.IFeedPackageVersionTable> packageVersions)
    {
        var all = packageVersions.ToList();

        var latestVersion = all.Max(v => PackageVersion<OpenVsxVersion>.Parse(v.Package_Version));
        var latestPrerelease = all
            .Where(v => !OpenVsxManifest.ReadMetadataFromDataRow(v).Prerelease)
            .Select(v => PackageVersion<OpenVsxVersion>.Parse(v.Package_Version))
            .ToList() is { Count: > 0 } pre
            ? pre.Max()
            : null;

        db.FeedPackages_SetLatestVersions(this.FeedId, packageNameId, latestVersion.ToNormalizedUniqueString(), latestPrerelease?.ToNormalizedUniqueString());
    }

    public override async Task DeletePackageAsync(PackageVersionId purl, bool purged = false, CancellationToken cancellationToken = default)
    {
        // The package is deleted first; its signature sidecar is removed afterwards through the
        // same path derivation used when it was written.
        await base.DeletePackageAsync(purl, purged, cancellationToken);
        await this.FileSystem.DeleteFileAsync(GetStoragePath(purl)[..^4] + "sigzip", cancellationToken);
    }

    public override async Task<IOpenVsxPackage> AddPackageAsync(Stream stream, InstallPackageOptions options = InstallPackageOptions.Default, PackageInstallMetadata? installMetadata = null, CancellationToken cancellationToken = default)
    {
        var package = await base.AddPackageAsync(stream, options, installMetadata, cancellationToken);
        // Every added package gets a signature sidecar, written after the base class has stored
        // the package.
        await this.BuildSignatureSidecarAsync(package, cancellationToken);

        return package;
    }

    private protected override FeedConfig CreateFeedConfig(Data.Tables.Feeds f)
    {
        return base.CreateFeedConfig(f).EnsureType<OpenVsxFeedConfig>();
    }

    /// <summary>
    /// Writes the ".sigzip" archive for a stored package: a JSON manifest of sizes and SHA-256
    /// digests for the package and for each entry, an empty ".signature.p7s" entry, and
    /// ".signature.sig" holding the feed key's signature over the full package bytes. Nothing is
    /// written when the stored package cannot be opened.
    /// </summary>
    private async Task BuildSignatureSidecarAsync(IOpenVsxPackage package, CancellationToken cancellationToken)
    {
        // The whole package is read into memory at its recorded size, because both the entry list
        // and the signature need the complete bytes.
        using var buffer = new BigSignableBuffer((int)package.Size!.Value);

        {
            await using var stream = await this.OpenLocalPackageAsync(package.PUrl);
            if (stream is null)
                return;

            await stream.ReadExactlyAsync(buffer.Memory, cancellationToken);
        }

        using var tempStream = new TemporaryStream();

        // The output archive leaves tempStream open, so it can still be copied after the archive
        // is disposed; disposing it is what writes the zip's central directory.
        using (var tempZip = new ZipArchive(tempStream, ZipArchiveMode.Create, leaveOpen: true))
        using (var contentZip = new ZipArchive(buffer.GetStream()))
        {
            var manifestFile = tempZip.CreateEntry(".signature.manifest");

            using (var manifestStream = manifestFile.Open())
            using (var jsonWriter = new Utf8JsonWriter(manifestStream))
            {
                jsonWriter.WriteStartObject();

                jsonWriter.WriteStartObject("package");
                jsonWriter.WriteNumber("size", package.Size!.Value);
                jsonWriter.WriteStartObject("digests");
                jsonWriter.WriteBase64String("sha256", package.SHA256);
                jsonWriter.WriteEndObject();
                jsonWriter.WriteEndObject();

                jsonWriter.WriteStartObject("entries");
                foreach (var entry in contentZip.Entries)
                {
                    // Entry names are Base64-encoded UTF-8 bytes, which keeps any characters in
                    // zip paths valid as JSON property names.
                    jsonWriter.WriteStartObject(Convert.ToBase64String(PrivobexLib.UTF8Encoding.GetBytes(entry.FullName)));
                    jsonWriter.WriteNumber("size", entry.Length);
                    jsonWriter.WriteStartObject("digests");
                    using (var entryStream = entry.Open())
                        jsonWriter.WriteBase64String("sha256", SHA256.HashData(entryStream));
                    jsonWriter.WriteEndObject();
                    jsonWriter.WriteEndObject();
                }

                jsonWriter.WriteEndObject();

                jsonWriter.WriteEndObject();
            }

            tempZip.CreateEntry(".signature.p7s");

            // Signs the raw package bytes, not the manifest.
            var signature = this.FeedConfig.SignData(buffer.Span);

            var sigFile = tempZip.CreateEntry(".signature.sig");

            using (var sigStream = sigFile.Open())
            {
                sigStream.Write(signature);
            }
        }

        // Rewinds the finished archive so the copy below starts at its first byte.
        tempStream.Position = 0;

        // Uses the same "vsix" to "sigzip" path swap as GetPackageAssetAsync and
        // DeletePackageAsync, so all three agree on where the sidecar lives.
        await using var sigzipStream = await this.FileSystem.CreateFileAsync(GetStoragePath(package.PUrl)[..^4] + "sigzip", cancellationToken: cancellationToken);
        await tempStream.CopyToAsync(sigzipStream, cancellationToken);
    }

    /// <summary>
    /// Maps a package to Marketplace extension-level details. A missing publish date or download
    /// count becomes the type's default, and the namespace doubles as the publisher display name
    /// when none is set.
    /// </summary>
    private static MarketplaceExtension GetMarketplaceExtension(IOpenVsxPackage package)
    {
        return new MarketplaceExtension
        {
            ExtensionId = package.MarketplaceId.ToString()!,
            ExtensionName = package.Extension.Name,
            Publisher = new MarketplacePublisher
            {
                PublisherName = package.Extension.Namespace,
                DisplayName = package.Extension.NamespaceDisplayName ?? package.Extension.Namespace,
            },
            LastUpdated = package.Published.GetValueOrDefault(),
            PublishedDate = package.Published.GetValueOrDefault(),
            ShortDescription = package.Extension.Description,
            DisplayName = package.Extension.DisplayName,
            Categories = package.Extension.Categories,
            Tags = package.Extension.Tags,
            Flags = string.Empty,
            Statistics =
            [
                new MarketplaceStatistic("install", package.Downloads.GetValueOrDefault())
            ],
        };
    }

    /// <summary>
    /// Identifies a version entry in a builder; a null platform is stored as "universal", so
    /// unplatformed versions share one key.
    /// </summary>
    private readonly record struct VersionKey(PackageVersion Version, string TargetPlatform);

    /// <summary>
    /// Collects the versions of one extension and produces a Marketplace entry whose file links all
    /// point back at this feed's API.
    /// </summary>
    private sealed class MarketplaceExtensionPackageBuilder(MarketplaceExtension marketplaceExtension, string apiBaseUrl)
    {
        private readonly Dictionary<VersionKey, MarketplaceExtensionVersion> versions = [];
        private readonly string apiBaseUrl = apiBaseUrl;

        public MarketplaceExtension Extension { get; } = marketplaceExtension;

        /// <summary>
        /// Returns a copy of the seed extension with the collected versions; the seed itself is
        /// left unchanged.
        /// </summary>
        public MarketplaceExtension Build() => this.Extension with
        {
            Versions = [.. this.versions.Values]
        };

        /// <summary>
        /// Adds a local version under its version and platform key; a key already present keeps its
        /// first entry. The VSIX link uses the package's own file name, and the icon link uses the
        /// builder's publisher and extension names.
        /// </summary>
        public void AddVersion(IOpenVsxPackage localVersion)
        {
            var packageId = localVersion.PUrl;
            var assetUri = this.apiBaseUrl + $"api/{localVersion.Extension.Namespace}/{localVersion.Extension.Name}/{localVersion.Extension.TargetPlatform}/{localVersion.Extension.Version}/file/";
            var iconUri = this.apiBaseUrl + $"api/-/icons/{this.Extension.Publisher.PublisherName}/{this.Extension.ExtensionName}/{localVersion.Version}/{localVersion.Extension.TargetPlatform}";
            var vsixUri = this.apiBaseUrl + $"api/{localVersion.Extension.Namespace}/{localVersion.Extension.Name}/{localVersion.Extension.TargetPlatform}/{localVersion.Extension.Version}/file/{localVersion.FileName}";

            // AssetUri and FallbackAssetUri are the same URL built from the package id.
            this.versions.TryAdd(
                new VersionKey(localVersion.Version, localVersion.Extension.TargetPlatform ?? "universal"),
                new MarketplaceExtensionVersion
                {
                    LastUpdated = localVersion.Published.GetValueOrDefault(),
                    TargetPlatform = localVersion.Extension.TargetPlatform,
                    Version = localVersion.Extension.Version,
                    AssetUri = $"{this.apiBaseUrl}asset/{packageId.Name.Group}/{packageId.Name.Name}/{packageId.Version}",
                    FallbackAssetUri = $"{this.apiBaseUrl}asset/{packageId.Name.Group}/{packageId.Name.Name}/{packageId.Version}",
                    Files = [
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Code.Manifest", assetUri + "package.json"),
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Services.Content.Details", assetUri + "readme.md"),
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Services.Content.License", assetUri + "LICENSE.txt"),
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Services.Icons.Default", iconUri),
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Services.VSIXPackage", vsixUri),
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Services.VsixManifest", assetUri + "extension.vsixmanifest"),
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Services.VsixSignature", assetUri + "signature.sigzip"),
                    ],
                    Properties = [
                        new KeyValuePair<string, string>("Microsoft.VisualStudio.Services.Branding.Color", string.Empty),
                        new KeyValuePair<string, string>("Microsoft.VisualStudio.Services.Branding.Theme", string.Empty),
                        new KeyValuePair<string, string>("Microsoft.VisualStudio.Services.Links.Source", string.Empty),
                        new KeyValuePair<string, string>("Microsoft.VisualStudio.Code.SponsorLink", string.Empty),
                        new KeyValuePair<string, string>("Microsoft.VisualStudio.Code.Engine", localVersion.Extension.Engines?.Vscode ?? string.Empty),
                        new KeyValuePair<string, string>("Microsoft.VisualStudio.Code.ExtensionDependencies", string.Empty),
                        new KeyValuePair<string, string>("Microsoft.VisualStudio.Code.ExtensionPack", string.Empty),
                        new KeyValuePair<string, string>("Microsoft.VisualStudio.Code.LocalizedLanguages", string.Empty),
                        new KeyValuePair<string, string>("Microsoft.VisualStudio.Code.PreRelease", localVersion.Extension.Prerelease ? "true" : "false")
                    ]
                }
            );
        }

        public void AddVersion(MarketplaceExtensionVersion remoteVersion)
        {
            var assetUri = this.apiBaseUrl + $"api/{Extension.Publisher.PublisherName}/{Extension.ExtensionName}/{remoteVersion.TargetPlatform}/{remoteVersion.Version}/file/";
            var iconUri = this.apiBaseUrl + $"api/-/icons/{Extension.Publisher.PublisherName}/{Extension.ExtensionName}/{remoteVersion.Version}/{remoteVersion.TargetPlatform}";

            this.versions.TryAdd(
                new VersionKey(PackageVersion<OpenVsxVersion>.Parse(remoteVersion.Version), remoteVersion.TargetPlatform ?? "universal"),
                new MarketplaceExtensionVersion
                {
                    LastUpdated = remoteVersion.LastUpdated,
                    TargetPlatform = remoteVersion.TargetPlatform,
                    Version = remoteVersion.Version,
                    AssetUri = this.apiBaseUrl + $"asset/{Extension.Publisher.PublisherName}/{Extension.ExtensionName}/{remoteVersion.Version}",
                    FallbackAssetUri = this.apiBaseUrl + $"asset/{Extension.Publisher.PublisherName}/{Extension.ExtensionName}/{remoteVersion.Version}",
                    Files = [
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Code.Manifest", assetUri + "package.json"),
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Services.Content.Details", assetUri + "readme.md"),
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Services.Content.License", assetUri + "LICENSE.txt"),
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Services.Icons.Default", iconUri),
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Services.VSIXPackage", $"{assetUri}{Extension.Publisher.PublisherName}.{Extension.ExtensionName}-{remoteVersion.Version}@{remoteVersion.TargetPlatform}.vsix"),
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Services.VsixManifest", assetUri + "extension.vsixmanifest"),
                        new MarketplaceExtensionFile("Microsoft.VisualStudio.Services.VsixSignature", assetUri + "signature.sigzip"),
                    ],
                    Properties = remoteVersion.Properties,
                    Flags = remoteVersion.Flags,
                }
            );
        }
    }
}

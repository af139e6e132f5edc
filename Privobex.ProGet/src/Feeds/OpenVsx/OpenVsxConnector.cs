/*
 * Connects a feed to an Open VSX registry over HTTP. It pages through the query and search
 * endpoints, wraps each JSON extension entry as a package, fetches download streams and per-file
 * assets, and calls the VS Code gallery-style marketplace endpoints. Each paging loop follows the
 * same steps: build a URL from the current arguments, read a cached response into a QueryResult,
 * filter the entries with IsPackageIncluded, and advance the offset by the page length until it
 * reaches TotalSize. The nested package type maps extension fields to package metadata and reads
 * the readme only on demand, while the asset type keeps its response open until disposed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;
using Privobex.ProGet.Feeds.OpenVsx.OpenVsxApi;
using Privobex.ProGet.Licenses;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.OpenVsx;

public sealed class OpenVsxConnector : Connector<OpenVsxVersion>, IConnector<IOpenVsxPackage, OpenVsxConnector>
{
    /// <summary>
    /// IsPublicRepository compares the connector URL against this prefix.
    /// </summary>
    public const string OpenVsxOrgUrl = "https://open-vsx.org";

    public OpenVsxConnector(Data.Tables.Connectors data)
        : base(data)
    {
    }

    public OpenVsxConnector(string url)
        : base(url, FeedType.OpenVsx)
    {
    }

    /// <summary>
    /// The prefix match ignores letter case, so a URL starting with this constant in any case
    /// counts as public, and mirrors on other hosts do not.
    /// </summary>
    public override bool IsPublicRepository => this.ConnectorUrl.StartsWith(OpenVsxOrgUrl, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Casting a null base feed yields null rather than throwing, and IconUrl checks for that.
    /// </summary>
    private OpenVsxFeed Feed => (OpenVsxFeed)base.Feed!;

    /// <summary>
    /// These static factories let generic connector code build this type through the interface
    /// without knowing its constructors.
    /// </summary>
    static OpenVsxConnector IConnector<IOpenVsxPackage, OpenVsxConnector>.Create(string url, FeedType feedType) => new(url);
    static OpenVsxConnector IConnector<IOpenVsxPackage, OpenVsxConnector>.Create(Data.Tables.Connectors data) => new(data);

    public async Task<Stream?> DownloadPackageAsync(IOpenVsxPackage package, CancellationToken cancellationToken = default)
    {
        // Only packages made by this connector carry the raw extension entry. A missing Files map,
        // a missing "download" key or an empty URL all return null.
        if (package is not RemoteVsxPackage vsxPackage || vsxPackage.Extension.Files?.TryGetValue("download", out var url) != true || string.IsNullOrEmpty(url))
            return null;
        var response = await this.GetDirectResponseAsync(url, cancellationToken);
        if (response is null)
            return null;
        return new PositionStream(response.GetContentStream(), response.ContentLength);
    }

    public async Task<IOpenVsxPackage?> GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken = default)
    {
        // The platform qualifier is required. PUrl always writes one, using "universal" when the
        // extension has none, so identifiers produced here can be looked up again.
        var platform = purl.Qualifier["platform"];
        if (string.IsNullOrEmpty(platform))
            return null;
        // Since FirstOrDefaultAsync stops enumerating after one item, no page beyond the first is
        // requested.
        var package = await this.QueryExtensionsAsync(purl.Name.Group, purl.Name.Name!, purl.Version, platform, 0, cancellationToken: cancellationToken).FirstOrDefaultAsync(cancellationToken);
        return package;
    }

    public IAsyncEnumerable<IOpenVsxPackage> GetPackagesAsync(PackageNameId name, string? version = null, CancellationToken cancellationToken = default)
    {
        // The lazy sequence stops fetching pages once 100 packages have been yielded.
        return this.QueryExtensionsAsync(name.Group, name.Name, version, includeAllVersions: true, cancellationToken: cancellationToken).Take(100);
    }

    public IAsyncEnumerable<IOpenVsxPackage> SearchPackagesAsync(string? query = null, int? maxCount = null, int? skip = null, CancellationToken cancellationToken = default)
    {
        // A null skip becomes offset 0. maxCount becomes the search size, which both sets the page
        // size sent to the server and caps how many packages are yielded.
        return this.SearchExtensionsAsync(query: query, size: maxCount, offset: skip ?? 0, cancellationToken: cancellationToken);
    }

    public async IAsyncEnumerable<IOpenVsxPackage> QueryExtensionsAsync(string? namespaceName = null, string? extensionName = null, string? extensionVersion = null, string? targetPlatform = null, long offset = 0, bool includeAllVersions = false, Action<long>? setTotalCount = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The name is checked before any request is made. The key is "namespace/extension" when
        // both are given, otherwise whichever one is present; for example, namespace "ms-python"
        // alone checks "ms-python". When both are empty, no early check happens.
        if ((!string.IsNullOrEmpty(namespaceName) || !string.IsNullOrEmpty(extensionName))
            && !this.IsPackageIncluded(string.IsNullOrEmpty(namespaceName) ? extensionName : string.IsNullOrEmpty(extensionName) ? namespaceName : $"{namespaceName}/{extensionName}"))
        {
            yield break;
        }

        // The flag ensures setTotalCount runs once, with the total from the first successfully
        // parsed page.
        var first = true;

        // Cancellation ends the loop quietly at a page boundary. Inside a page, the same token is
        // passed to the request and the parser.
        while (!cancellationToken.IsCancellationRequested)
        {
            // The URL is rebuilt on every pass because the local function reads the current
            // offset.
            using var response = await this.GetCachedResponseAsync(this.ResolveUrl(ConstructQueryUrl()), cancellationToken);
            using var stream = response.GetContentStream();

            var obj = await JsonSerializer.DeserializeAsync(stream, OpenVsxJsonContext.Default.QueryResult, cancellationToken);
            if (first && obj is not null && setTotalCount is not null)
            {
                setTotalCount(obj.TotalSize);
                first = false;
            }

            if (obj?.Extensions?.Length is > 0)
            {
                foreach (var ext in obj.Extensions)
                {
                    // Entries that are filtered out still count toward the offset, because the
                    // offset tracks raw server entries.
                    if (!this.IsPackageIncluded(ext.Namespace + "/" + ext.Name))
                        continue;

                    yield return new RemoteVsxPackage(this, ext);
                }

                // Page size comes from the server. With TotalSize 250 and pages of 100, the offset
                // goes 100, 200, then 300, which is at least 250, so the loop stops.
                offset += obj.Extensions.Length;
                if (offset >= obj.TotalSize)
                    yield break;
            }
            else
            {
                // A null or empty page also ends the loop, so paging cannot continue forever when
                // TotalSize overstates the results.
                yield break;
            }
        }

        string ConstructQueryUrl()
        {
            var args = new List<string>();
            AddIf(namespaceName);
            AddIf(extensionName);
            AddIf(extensionVersion);
            AddIf(targetPlatform);
            AddIf(offset);
            AddIf(includeAllVersions);
            // When no argument is set, the bare endpoint is requested.
            return args.Count <= 0 ? "api/-/query" : "api/-/query?" + string.Join('&', args);

            // CallerArgumentExpression turns the argument text into the query key, so
            // AddIf(offset) adds "offset=200". Default values are skipped, meaning null strings,
            // offset 0 and false, but an empty string is still added. A true bool is written as
            // "True".
            void AddIf<T>(T value, [CallerArgumentExpression(nameof(value))] string? name = null)
            {
                if (!EqualityComparer<T>.Default.Equals(value, default))
                    args.Add(name + "=" + Uri.EscapeDataString(value?.ToString() ?? string.Empty));
            }
        }
    }

    public async IAsyncEnumerable<IOpenVsxPackage> SearchExtensionsAsync(string? query = null, string? category = null, string? targetPlatform = null, int? size = null, int offset = 0, string? sortOrder = null, string? sortBy = null, Action<long>? setTotalCount = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // count tracks packages actually yielded after filtering, which is what the size cap
        // measures.
        var first = true;
        var count = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            using var response = await this.GetCachedResponseAsync(this.ResolveUrl(ConstructQueryUrl()), cancellationToken);
            using var stream = response.GetContentStream();

            var obj = await JsonSerializer.DeserializeAsync(stream, OpenVsxJsonContext.Default.QueryResult, cancellationToken);
            if (first && obj is not null && setTotalCount is not null)
            {
                setTotalCount(obj.TotalSize);
                first = false;
            }

            if (obj?.Extensions?.Length is > 0)
            {
                foreach (var ext in obj.Extensions)
                {
                    if (!this.IsPackageIncluded(ext.Namespace + "/" + ext.Name))
                        continue;

                    yield return new RemoteVsxPackage(this, ext);
                    count++;
                    // The cap can end enumeration partway through a page. If filtering drops
                    // entries, reaching a size of 10 may take several pages.
                    if (size is int limit && count >= limit)
                        yield break;
                }

                offset += obj.Extensions.Length;

                // Both the server total and the yield cap are checked again after each full page.
                if (offset >= obj.TotalSize || size is int maxCount && count >= maxCount)
                    yield break;
            }
            else
            {
                yield break;
            }
        }

        string ConstructQueryUrl()
        {
            var args = new List<string>();
            AddIf(query);
            AddIf(category);
            AddIf(targetPlatform);
            // size is sent as the page size only when it is set; a null size is left out.
            AddIf(size);
            AddIf(offset);
            AddIf(sortOrder);
            AddIf(sortBy);
            return args.Count <= 0 ? "api/-/search" : "api/-/search?" + string.Join('&', args);

            void AddIf<T>(T value, [CallerArgumentExpression(nameof(value))] string? name = null)
            {
                if (!EqualityComparer<T>.Default.Equals(value, default))
                    args.Add(name + "=" + Uri.EscapeDataString(value?.ToString() ?? string.Empty));
            }
        }
    }

    public async Task<IOpenVsxPackageAsset?> GetPackageAssetAsync(IOpenVsxPackage package, string asset, CancellationToken cancellationToken = default)
    {
        if (package is not RemoteVsxPackage vsxPackage)
            return null;

        // The asset name selects an entry in the extension's Files map. A missing map, a missing
        // key or a blank URL gives null.
        if ((vsxPackage.Extension.Files?.TryGetValue(asset, out var url) ?? false) && !string.IsNullOrWhiteSpace(url))
        {
            // The URL is resolved against the connector first, so relative file links also work.
            // The file name is the last segment of the URL path.
            url = this.ResolveUrl(url);
            var uri = new Uri(url);
            var response = await this.GetCachedResponseAsync(url, cancellationToken);
            // Ownership of the response passes to the asset, which disposes it when the asset is
            // disposed.
            return new RemoteVsxAsset(response, PathEx.GetFileName(uri.AbsolutePath));
        }
        else
        {
            return null;
        }
    }

    public async Task<MarketplaceExtensionQueryResults?> MarketplaceQueryAsync(MarketplaceExtensionQuery query, CancellationToken cancellationToken = default)
    {
        // The query is sent as a JSON POST body to the gallery endpoint, and compressed responses
        // are decoded automatically.
        var request = await this.CreateWebRequestAsync(this.ResolveUrl("vscode/gallery/extensionquery"));
        request.Method = "POST";
        request.ContentType = "application/json";
        request.AutomaticDecompression = DecompressionMethods.All;

        // The request stream must be closed to finish the body before the response is requested.
        using (var requestStream = await request.GetRequestStreamAsync(cancellationToken))
        {
            await JsonSerializer.SerializeAsync(requestStream, query, OpenVsxJsonContext.Default.MarketplaceExtensionQuery, cancellationToken);
        }

        using var response = await request.GetResponseAsync(cancellationToken);
        using var responseStream = response.GetResponseStream();

        var res = await JsonSerializer.DeserializeAsync(responseStream, OpenVsxJsonContext.Default.MarketplaceResultWrapperMarketplaceExtensionQueryResults, cancellationToken);
        // Only the first result set of the wrapper is returned.
        return res.Results.FirstOrDefault();
    }

    public async Task<MarketplaceExtension?> GetLatestMarketplaceItemAsync(string publisher, string name, CancellationToken cancellationToken = default)
    {
        // Any failure, including a missing extension, a parse error or cancellation, comes back as
        // null.
        try
        {
            using var response = await this.GetCachedResponseAsync(this.ResolveUrl($"vscode/gallery/{publisher}/{name}/latest"), cancellationToken);
            using var stream = response.GetContentStream();

            return await JsonSerializer.DeserializeAsync(stream, OpenVsxJsonContext.Default.MarketplaceExtension, cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Wraps one extension entry from a query or search response and exposes it as package metadata
    /// that points back to this connector.
    /// </summary>
    private sealed class RemoteVsxPackage(OpenVsxConnector connector, ExtensionItem extension) : Connector<OpenVsxVersion>.RemotePackage(connector), IOpenVsxPackage
    {
        public ExtensionItem Extension { get; } = extension;
        /// <summary>
        /// The namespace becomes the group, the version is normalized, and the platform qualifier
        /// defaults to "universal". GetPackageAsync reads these values back.
        /// </summary>
        public override PackageVersionId PUrl => new(new PackageNameId(FeedType.OpenVsx, this.Extension.Name, this.Extension.Namespace), this.Version.ToNormalizedUniqueString(), "platform=" + Uri.EscapeDataString(AH.CoalesceString(this.Extension.TargetPlatform, "universal")));
        public override string Name => this.Extension.Name!;
        public override FormattedText Description => new(this.Extension.Description, TextFormat.Text);
        public override long? Downloads => this.Extension.DownloadCount;
        public DateTime? Published => this.Extension.Timestamp;
        public override string? PublishedBy => this.Extension.PublishedBy?.LoginName;
        /// <summary>
        /// The version is parsed again on every access; nothing is cached.
        /// </summary>
        public override PackageVersion Version => PackageVersion<OpenVsxVersion>.Parse(this.Extension.Version, null);
        public override string? Summary => this.Extension.Description!;
        public override string? IconUrl
        {
            get
            {
                // An icon URL is produced only when Files has a non-empty "icon" entry and the
                // connector's feed is available.
                if ((this.Extension.Files?.TryGetValue("icon", out var icon) ?? false) && !string.IsNullOrEmpty(icon)
                    && (this.Connector as OpenVsxConnector)?.Feed is { } feed)
                {
                    // The URL is built from the feed's API endpoint instead of the Files link.
                    // Namespace and name are lowercased, and an empty platform becomes
                    // "universal".
                    return $"{feed.ApiEndpointUrl}api/-/icons/{Uri.EscapeDataString(this.Extension.Namespace.ToLowerInvariant())}/{Uri.EscapeDataString(this.Extension.Name.ToLowerInvariant())}/{Uri.EscapeDataString(this.Extension.Version)}/{Uri.EscapeDataString(AH.CoalesceString(this.Extension.TargetPlatform, "universal"))}";
                }

                return null;
            }
        }
        public PackageLicenseDeclaration LicenseDeclaration => OpenVsxManifest.GetLicenseDeclaration(this.Extension.License);
        public Guid? MarketplaceId { get; set; }

        /// <summary>
        /// Open VSX query results give no package size here, so the size is reported as unknown.
        /// </summary>
        long? IPackageMetadata.Size => null;

        async ValueTask<FormattedText?> IPackageMetadata.GetDescriptionAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The readme is fetched through the connector's cache, decoded as UTF-8 and
                // returned as Markdown. A missing entry or any failure returns null.
                if (this.Extension.Files?.TryGetValue("readme", out var url) ?? false)
                {
                    using var response = await this.Connector.GetCachedResponseAsync(url, cancellationToken);
                    using var stream = response.GetContentStream();
                    using var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding);

                    var readme = await reader.ReadToEndAsync(cancellationToken);
                    return new FormattedText(readme, TextFormat.Markdown);
                }
            }
            catch
            {
            }

            return null;
        }
        bool IPackageMetadata.TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
        {
            // This type exposes no extra named properties.
            value = null;
            return false;
        }
    }
    /// <summary>
    /// Holds a live response for a single asset. Each GetContent call asks the response for its
    /// content stream, and Dispose releases the response.
    /// </summary>
    private sealed class RemoteVsxAsset(Response response, string fileName) : IOpenVsxPackageAsset, IDisposable
    {
        public string? ContentType => response.ContentType;
        public long? ContentLength => response.ContentLength;
        public string? FileName { get; } = fileName;

        public Stream GetContent() => response.GetContentStream();
        public void Dispose() => response.Dispose();
    }
}

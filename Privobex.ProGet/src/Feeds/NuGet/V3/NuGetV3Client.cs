/*
 * Connects to a NuGet v3 feed and queries it. ConnectAsync reads the service index at the given
 * URL and picks the search, registrations, package-content, autocomplete and legacy-gallery
 * resource URLs from it. It keeps them in a ServiceUrls object, which also goes into the
 * process-wide MemoryCache for four hours, keyed by the index URL. The async query methods await
 * ConnectAsync first, directly or through GetPackageMetadataAsync. They then build request URLs
 * from those service URLs, read JSON through the connector's cached responses and wrap the
 * elements in result objects.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using static Privobex.ProGet.Feeds.Connector;
using Privobex;
using Privobex.IO;
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.Feeds.NuGet.V3;

/// <summary>
/// Represents an authenticated connection to a remote NuGet v3 API.
/// </summary>
internal sealed class NuGetV3Client
{
    private readonly NuGetConnector connector;
    private readonly string indexUrl;
    /// <summary>
    /// Null until ConnectAsync has filled it from the cache or the service index, so every
    /// URL-building method relies on ConnectAsync having run first.
    /// </summary>
    private ServiceUrls urls;
    /// <summary>
    /// Set only after every required resource has been found, so a failed connect is retried on the
    /// next call.
    /// </summary>
    private bool connected;

    public NuGetV3Client(string indexUrl, NuGetConnector connector)
    {
        this.connector = connector;
        this.indexUrl = indexUrl;
    }

    /// <summary>
    /// Null before a connect, and also when the index lists no LegacyGallery resource.
    /// </summary>
    public string V2ApiUrl => this.urls?.V2ApiUrl;

    /// <summary>
    /// Queries the remote NuGet v3 API URL for a fresh set of services that the server exposes.
    /// </summary>
    public async ValueTask ConnectAsync()
    {
        if (this.connected)
            return;

        // A cached entry for the same index URL skips the network request and the version check
        // entirely.
        if (TryGetServicesFromCache(this.indexUrl, out var urls))
        {
            this.urls = urls;
            return;
        }

        // The document is disposed when the method returns, so GetServiceUrl below can only be
        // used within this method.
        using var serviceIndex = await GetJsonDocumentResponseAsync(this.indexUrl).ConfigureAwait(false);
        if (!serviceIndex.RootElement.TryGetProperty("version", out var versionValue))
            throw new InvalidDataException("Unsupported API: missing \"version\" property in service index.");

        // Only the major part is checked, so "3.0.0" passes and "2.0.0" throws.
        var version = SemanticVersion2.Parse(versionValue.ToString());
        if (version.Major != 3)
            throw new InvalidDataException("Unsupported API: expected major version 3.");

        // Returns the @id of the first resource whose @type matches the name exactly, or null when
        // none does or "resources" is not an array; a match without an @id string makes
        // GetProperty or GetString throw.
        string GetServiceUrl(string serviceName)
        {
            if (serviceIndex.RootElement.TryGetProperty("resources", out var resources) && resources.ValueKind == JsonValueKind.Array)
            {
                foreach (var r in resources.EnumerateArray())
                {
                    if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("@type", out var typeValue) && typeValue.ValueEquals(serviceName))
                    {
                        return r.GetProperty("@id").GetString();
                    }
                }
            }

            return null;
        }

        // Versioned names are tried only after the plain name, and rc before beta; the first
        // non-null URL wins.
        var searchServiceUrl = GetServiceUrl("SearchQueryService")
            ?? GetServiceUrl("SearchQueryService/3.0.0-rc")
            ?? GetServiceUrl("SearchQueryService/3.0.0-beta")
            ?? throw new InvalidDataException("Unsupported API: missing \"SearchQueryService\" resource in service index.");

        // Here the order is reversed: the newest versioned registrations resource is preferred and
        // the plain name is the last fallback.
        var metadataServiceUrl = GetServiceUrl("RegistrationsBaseUrl/3.6.0")
            ?? GetServiceUrl("RegistrationsBaseUrl/3.4.0")
            ?? GetServiceUrl("RegistrationsBaseUrl")
            ?? throw new InvalidDataException("Unsupported API: missing \"RegistrationsBaseUrl\" resource in service index.");

        var packageDownloadServiceUrl = GetServiceUrl("PackageBaseAddress/3.0.0")
            ?? throw new InvalidDataException("Unsupported API: missing \"PackageBaseAddress\" resource in service index.");

        // Legacy gallery and autocomplete are optional and stay null when the index lacks them,
        // without throwing.
        var v2LegacyGalleryUrl = GetServiceUrl("LegacyGallery")
            ?? GetServiceUrl("LegacyGallery/2.0.0");

        var autoCompleteServiceUrl = GetServiceUrl("SearchAutocompleteService")
            ?? GetServiceUrl("SearchAutocompleteService/3.0.0-rc")
            ?? GetServiceUrl("SearchAutocompleteService/3.0.0-beta");

        this.connected = true;
        var serviceUrls = new ServiceUrls(searchServiceUrl, packageDownloadServiceUrl, autoCompleteServiceUrl, metadataServiceUrl, v2LegacyGalleryUrl);
        this.urls = serviceUrls;

        // MemoryCache.Add leaves an existing entry in place, so a concurrent connect for the same
        // index does not replace it; the entry expires four hours after this call.
        _ = System.Runtime.Caching.MemoryCache.Default.Add("NuGetV3-svc-" + this.indexUrl, serviceUrls, DateTimeOffset.UtcNow.AddHours(4), null);
    }

    /// <summary>
    /// Queries the V3 search API for packages
    /// </summary>
    public async Task<ISequenceSubset<NuGetPackageV3SearchResult>> SearchAsync(string query, int skip, int? take, bool prerelease)
    {
        await this.ConnectAsync().ConfigureAwait(false);

        // Capacity covers the at most five arguments added below.
        List<string> args = new(5);

        if (!string.IsNullOrEmpty(query))
            args.Add("q=" + Uri.EscapeDataString(query));
        // Zero or negative skip is left out, while take is sent whenever it has a value, including
        // 0.
        if (skip > 0)
            args.Add($"skip={skip}");
        if (take != null)
            args.Add($"take={take}");
        if (prerelease)
            args.Add("prerelease=true");
        args.Add("semVerLevel=2.0.0");

        // For query "json", skip 20, take 10 and no prerelease, this gives
        // "{SearchUrl}?q=json&skip=20&take=10&semVerLevel=2.0.0".
        var searchUrl = $"{this.urls.SearchUrl}?{string.Join('&', args)}";

        using var jsonDoc = await GetJsonDocumentResponseAsync(searchUrl).ConfigureAwait(false);
        var totalHits = jsonDoc.RootElement.GetInt32OrNull("totalHits");
        if (jsonDoc.RootElement.TryGetProperty("data", out var dataArray) && dataArray.ValueKind == JsonValueKind.Array)
        {
            // ToList runs every constructor while the document is still open; the using disposes
            // it when the method returns.
            var packages = dataArray.EnumerateArray()
                .Select(o => new NuGetPackageV3SearchResult(o, this.connector, null))
                .ToList();

            return new SimpleResultSet<NuGetPackageV3SearchResult>(packages, totalHits);
        }
        else
        {
            // A missing or non-array "data" still returns the server's totalHits, with an empty
            // page.
            return new SimpleResultSet<NuGetPackageV3SearchResult>([], totalHits);
        }
    }

    /// <summary>
    /// Queries the V3 versioning API for package details
    /// </summary>
    public async Task<IReadOnlyCollection<NuGetPackageV3>> GetPackageMetadataAsync(string id)
    {
        await this.ConnectAsync().ConfigureAwait(false);

        // RegistrationsUrl has no trailing slash, so id "Newtonsoft.Json" becomes
        // "{RegistrationsUrl}/newtonsoft.json/index.json".
        var indexUrl = $"{this.urls.RegistrationsUrl}/{Uri.EscapeDataString(id.ToLowerInvariant())}/index.json";

        using var indexObj = await this.GetJsonDocumentResponseAsync(indexUrl).ConfigureAwait(false);

        // Leaves stream from inline and fetched pages; ParseLeaf returns null for leaves without a
        // catalogEntry object, and those are dropped. The whole list is built before indexObj is
        // disposed.
        return await this.ReadMetadataPagesAsync(indexObj.RootElement)
            .Select(this.ParseLeaf)
            .Where(p => p != null)
            .ToListAsync()
            .ConfigureAwait(false);
    }

    public async IAsyncEnumerable<PackageVersion<NuGetVersion>> GetPackageVersionsAsync(string id)
    {
        await this.ConnectAsync().ConfigureAwait(false);
        var url = $"{this.urls.PackageBaseAddressUrl}/{Uri.EscapeUriString(id.ToLowerInvariant())}/index.json";
        // A 404 yields a null document and so an empty sequence rather than an exception.
        using var jsonDoc = await this.GetJsonDocumentResponseAsync(url, returnNullOn404: true).ConfigureAwait(false);

        if (jsonDoc != null && jsonDoc.RootElement.TryGetProperty("versions", out var versionsArray) && versionsArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var verProp in versionsArray.EnumerateArray())
            {
                yield return PackageVersion<NuGetVersion>.Parse(verProp.ToString());
            }
        }
    }

    /// <summary>
    /// Queries the V3 package base API url for the .nupkg file.
    /// </summary>
    public async Task<Stream> DownloadPackageAsync(string id, PackageVersion<NuGetVersion> version)
    {
        await this.ConnectAsync().ConfigureAwait(false);
        // For id "Foo.Bar" and normalized version v, this gives
        // "{PackageBaseAddressUrl}/foo.bar/v/foo.bar.v.nupkg".
        var packageUrl = $"{this.urls.PackageBaseAddressUrl}/{id.ToLowerInvariant()}/{version.ToNormalizedUniqueString()}/{id.ToLowerInvariant()}.{version.ToNormalizedUniqueString()}.nupkg";
        // Uses a direct response rather than the cached one that the JSON queries use.
        var response = await this.connector.GetDirectResponseAsync(packageUrl).ConfigureAwait(false);
        // The response is not disposed here; it is handed to DisposingStream with its content, and
        // the caller owns the returned stream.
        return new DisposingStream(response.GetContentStream(), response);
    }

    /// <summary>
    /// Queries the V3 package base API url for the inner .nuspec file.
    /// </summary>
    public async Task<NuGetPackageMetadata> DownloadPackageManifestAsync(string id, PackageVersion<NuGetVersion> version)
    {
        await this.ConnectAsync().ConfigureAwait(false);

        // Any failure, whether request, status or nuspec parsing, ends in null instead of an
        // exception.
        try
        {
            var nuspecUrl = $"{this.urls.PackageBaseAddressUrl}/{id.ToLowerInvariant()}/{version.ToNormalizedUniqueString()}/{id.ToLowerInvariant()}.{version.ToNormalizedUniqueString()}.nuspec";
            using var manifestStream = await this.GetResponseStreamAsync(nuspecUrl).ConfigureAwait(false);
            return NuGetPackageMetadata.ReadFromNuspecFile(manifestStream);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Queries the V3 autocomplete API for package name suggestions.
    /// </summary>
    /// <param name="query">String fragment of the package name to look for. Optional.</param>
    /// <param name="skip">Number of entries to skip. Use to get more results. Optional.</param>
    /// <param name="take">How many objects to retrieve on this page. Must be between 0 and 1000, inclusive. Optional.</param>
    /// <param name="prerelease">Whether to include prerelease versions of packages that match the query.</param>
    /// <returns>A set of package name results.</returns>
    public async Task<ISequenceSubset<string>> GetPackageIdAutocompleteResultsAsync(string query, int skip, int? take, bool prerelease)
    {
        await this.ConnectAsync().ConfigureAwait(false);

        // Unlike search, q is always present, so a null query is sent as an empty one.
        List<string> args = new(5)
        {
            "q=" + Uri.EscapeDataString(query ?? string.Empty)
        };
        if (skip > 0)
            args.Add($"skip={skip}");
        if (take != null)
            args.Add($"take={take}");
        if (prerelease)
            args.Add("prerelease=true");
        args.Add("semVerLevel=2.0.0");

        // With a null query and defaults, this gives "{AutoCompleteUrl}?q=&semVerLevel=2.0.0".
        var autocompleteUrl = $"{this.urls.AutoCompleteUrl}?{string.Join('&', args)}";

        using var jsonDoc = await GetJsonDocumentResponseAsync(autocompleteUrl).ConfigureAwait(false);
        var totalHits = jsonDoc.RootElement.GetInt32OrNull("totalHits");
        if (jsonDoc.RootElement.TryGetProperty("data", out var dataArray) && dataArray.ValueKind == JsonValueKind.Array)
        {
            // Each element of "data" is taken through ToString as a package id.
            var ids = dataArray.EnumerateArray()
                .Select(i => i.ToString())
                .ToList();

            return new SimpleResultSet<string>(ids, totalHits);
        }
        else
        {
            return new SimpleResultSet<string>([], totalHits);
        }
    }

    /// <summary>
    /// Queries the V3 autocomplete API for package version suggestions.
    /// </summary>
    /// <param name="id">The unique identifier of the NuGet package.</param>
    /// <param name="prerelease">Whether to include prerelease versions of packages that match the query.</param>
    /// <returns>A set of package version results.</returns>
    public async IAsyncEnumerable<PackageVersion<NuGetVersion>> GetPackageVersionsAutocompleteResultsAsync(string id, bool prerelease)
    {
        await this.ConnectAsync().ConfigureAwait(false);

        // Sends id instead of q, with no skip or take, which asks the autocomplete service for the
        // versions of that one package; capacity matches the three possible arguments.
        List<string> args = new(3)
        {
            "id=" + Uri.EscapeDataString(id.ToLowerInvariant())
        };
        if (prerelease)
            args.Add("prerelease=true");
        args.Add("semVerLevel=2.0.0");

        var autocompleteUrl = $"{this.urls.AutoCompleteUrl}?{string.Join('&', args)}";

        using var jsonDoc = await GetJsonDocumentResponseAsync(autocompleteUrl).ConfigureAwait(false);
        // A root that is not a JSON object ends the sequence with no versions.
        if (jsonDoc.RootElement.ValueKind != JsonValueKind.Object)
            yield break;

        if (jsonDoc.RootElement.TryGetProperty("data", out var dataArray) && dataArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var verObj in dataArray.EnumerateArray())
            {
                yield return PackageVersion<NuGetVersion>.Parse(verObj.ToString());
            }
        }
    }

    /// <summary>
    /// Relies on GetPackageMetadataAsync to connect, so it fetches every registration leaf of the
    /// package just to find one version.
    /// </summary>
    public async Task<NuGetPackageV3CatalogEntry> GetCatalogEntryAsync(string id, PackageVersion<NuGetVersion> version)
    {
        var packageVersions = await this.GetPackageMetadataAsync(id).ConfigureAwait(false);
        // Picks the first leaf whose Version compares equal with ==, and returns null when none
        // matches or that leaf has no catalog entry URL.
        var package = packageVersions.FirstOrDefault(p => p.Version == version);
        if (package == null || string.IsNullOrWhiteSpace(package.ExternalCatalogEntryUrl))
            return null;

        using var catalogEntryDocument = await this.GetJsonDocumentResponseAsync(package.ExternalCatalogEntryUrl).ConfigureAwait(false);
        if (catalogEntryDocument.RootElement.ValueKind != JsonValueKind.Object)
            return null;

        // The leaf's content URL is passed on, because the catalog document itself is not where it
        // comes from.
        return new NuGetPackageV3CatalogEntry(catalogEntryDocument.RootElement, this.connector, package.RemoteContentUrl);
    }

    private NuGetPackageV3 ParseLeaf(JsonElement leafObj)
    {
        if (leafObj.TryGetProperty("catalogEntry", out var catalogEntryValue) && catalogEntryValue.ValueKind == JsonValueKind.Object)
        {
            return new NuGetPackageV3(catalogEntryValue, this.connector, leafObj.GetProperty("packageContent").GetString(), null, leafObj.GetProperty("@id").GetString());
        }
        else
        {
            return null;
        }
    }

    private async IAsyncEnumerable<JsonElement> ReadMetadataPagesAsync(JsonElement indexObj)
    {
        HashSet<string> requestedUrls = null;

        if (indexObj.ValueKind == JsonValueKind.Object && indexObj.TryGetProperty("items", out var pages) && pages.ValueKind == JsonValueKind.Array)
        {
            foreach (var page in pages.EnumerateArray())
            {
                if (page.TryGetProperty("items", out var leaves))
                {
                    foreach (var leaf in leaves.EnumerateArray())
                    {
                        yield return leaf;
                    }

                    continue;
                }

                var pageUrl = page.GetProperty("@id").GetString();
                if (string.IsNullOrEmpty(pageUrl) || pageUrl.Contains('#'))
                    continue; // skip this if pageUrl is null or empty or contains a '#' which means that it is not a real URL, but a JSON path

                // Created lazily, just before the first remote page fetch; the local function
                // below reads it and is only reached after this line.
                requestedUrls ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                await foreach (var leaf in ReadMetadataPageItemsAsync(pageUrl).ConfigureAwait(false))
                {
                    yield return leaf;
                }
            }
        }

        // Anything from a '#' on is cut off, and a URL already in the set, compared
        // case-insensitively, yields nothing, so each distinct page is fetched at most once per
        // call.
        async IAsyncEnumerable<JsonElement> ReadMetadataPageItemsAsync(string url)
        {
            // Some v3 endpoints seem to produce multiple copies of the same page
            // alongside the non-duplicated page
            var urlWithoutFragment = url.IndexOf('#');
            var urlWithoutFragmentString = urlWithoutFragment < 0 ? url : url[..urlWithoutFragment];
            if (string.IsNullOrEmpty(urlWithoutFragmentString) || !requestedUrls.Add(urlWithoutFragmentString))
                yield break;

            var pageJson = await this.GetJsonDocumentResponseAsync(urlWithoutFragmentString).ConfigureAwait(false);
            // A fetched page without "items" contributes no leaves.
            if (!pageJson.RootElement.TryGetProperty("items", out var leaves))
                yield break;

            foreach (var leafProp in leaves.EnumerateArray())
                yield return leafProp;
        }
    }

    /// <summary>
    /// The response goes into DisposingStream together with its content stream, and reads are
    /// buffered in 65536-byte blocks.
    /// </summary>
    private async Task<Stream> GetResponseStreamAsync(string url)
    {
        var response = await this.connector.GetCachedResponseAsync(url).ConfigureAwait(false);
        return new BufferedStream(new DisposingStream(response.GetContentStream(), response), 65536);
    }
    /// <summary>
    /// Queries the specified URL for a remote JSON response.
    /// </summary>
    /// <remarks>
    /// Each individual v3 HTTP API returns JSON with slightly different structure,
    /// so it's not easy to create an object model for them. Basic utility methods
    /// for API operations like gettting a string or array out of the result are
    /// defined as extension methods.
    /// </remarks>
    private async Task<JsonDocument> GetJsonDocumentResponseAsync(string url, bool returnNullOn404 = false)
    {
        try
        {
            // JsonDocument.ParseAsync reads the whole stream, so the response and stream can be
            // disposed as soon as it returns.
            using var response = await this.connector.GetCachedResponseAsync(url).ConfigureAwait(false);
            using var stream = response.GetContentStream();
            return await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
        }
        catch (System.Net.WebException ex) when (returnNullOn404 && ((System.Net.HttpWebResponse)ex.Response).StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    private static bool TryGetServicesFromCache(string url, out ServiceUrls serviceUrls)
    {
        // The key must match the one that ConnectAsync adds; the cache is process-wide, so all
        // clients with the same index URL share the entry.
        if (System.Runtime.Caching.MemoryCache.Default.Get("NuGetV3-svc-" + url) is ServiceUrls cached)
        {
            serviceUrls = cached;
            return true;
        }

        serviceUrls = null;
        return false;
    }

    /// <summary>
    /// An immutable snapshot of the chosen resource URLs. Trailing slashes are trimmed from the two
    /// bases that get "/" paths appended, while search and autocomplete are used as-is before "?".
    /// </summary>
    private sealed class ServiceUrls
    {
        public ServiceUrls(string searchUrl, string packageBaseAddressUrl, string autoCompleteUrl, string registrationsUrl, string v2ApiUrl)
        {
            this.SearchUrl = searchUrl;
            this.PackageBaseAddressUrl = packageBaseAddressUrl?.TrimEnd('/');
            this.AutoCompleteUrl = autoCompleteUrl;
            this.RegistrationsUrl = registrationsUrl?.TrimEnd('/');
            this.V2ApiUrl = v2ApiUrl;
        }

        public string SearchUrl { get; }
        public string PackageBaseAddressUrl { get; }
        public string AutoCompleteUrl { get; }
        public string RegistrationsUrl { get; }
        public string V2ApiUrl { get; }
    }
}

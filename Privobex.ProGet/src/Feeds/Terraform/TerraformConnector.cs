/*
 * Adapts a Terraform module registry to the generic connector interface: it fetches single
 * modules, lists versions, searches, and downloads a module archive that it rebuilds as a
 * universal package. Relative registry paths go through ResolveModuleUrlAsync, which finds the
 * modules API base by service discovery and caches it per connector URL. Listing and search pages
 * come from EnumerateResults, which follows meta.next_url, and each module JSON object becomes a
 * RegistryModule. A download reads the X-Terraform-Get header, copies the archive it points to
 * into a temporary stream, then rewrites it into a second temporary stream handed to the caller.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex;
using Privobex.IO;
using Privobex.ProGet.Data.Tables;
using Privobex.UPack;
using Privobex.UPack.Packaging;

namespace Privobex.ProGet.Feeds.Terraform;

public sealed class TerraformConnector : Connector<SemanticVersion2>, IConnector<ITerraformModule, TerraformConnector>
{
    /// <summary>
    /// Static, so discovered API bases are shared by every connector instance; entries are keyed by
    /// connector URL and expire after five minutes without use.
    /// </summary>
    private static readonly System.Runtime.Caching.MemoryCache cachedDiscovery = new("TerraformConnector_ServiceDiscovery");
    public const string HashiCorpRegistryUrl = "https://registry.terraform.io/";
    /// <summary>
    /// Case-insensitive prefix match against the public registry URL with its trailing slash
    /// trimmed, so a connector URL written with or without that slash counts as public.
    /// </summary>
    public override bool IsPublicRepository => this.ConnectorUrl.AsSpan().StartsWith(HashiCorpRegistryUrl.AsSpan().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    public TerraformConnector(Connectors data) : base(data)
    {
    }
    public TerraformConnector(string url) : base(url, FeedType.Terraform)
    {
    }

    /// <summary>
    /// Turns a registry-relative path into a full URL by prefixing the modules API base; absolute
    /// http or https URLs are returned unchanged.
    /// </summary>
    private async ValueTask<string> ResolveModuleUrlAsync(string url, CancellationToken cancellationToken)
    {
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return url;

        var cacheKey = this.ConnectorUrl;
        if (cachedDiscovery.Get(cacheKey) is not string registryApiBase)
        {
            // A connector URL that does not parse, or that has a path other than "/", is taken to
            // already be the API base, so discovery only runs for bare host URLs.
            if (!Uri.TryCreate(this.ConnectorUrl, UriKind.RelativeOrAbsolute, out var registryUrl) || registryUrl.AbsolutePath != "/")
            {
                registryApiBase = this.ConnectorUrl;
            }
            else
            {
                var discoveryResponse = await this.GetDirectResponseAsync(new Uri(registryUrl, "/.well-known/terraform.json").ToString(), cancellationToken).ConfigureAwait(false);
                using JsonDocument? discoveryDocument = await JsonDocument.ParseAsync(discoveryResponse.GetContentStream(), cancellationToken: cancellationToken).ConfigureAwait(false);
                // When discovery gives no "modules.v1" entry, the bare connector URL is returned
                // without the requested path appended, and nothing is cached.
                if (discoveryDocument == null)
                    return this.ConnectorUrl;

                if (!discoveryDocument.RootElement.TryGetProperty("modules.v1", out var moduleOrigin))
                    return this.ConnectorUrl;

                // The discovered value may be relative; it is resolved against the registry URL,
                // so a "/v1/modules/" entry becomes that path on the registry's host.
                registryApiBase = new Uri(registryUrl, moduleOrigin.ToString()).ToString();
                cachedDiscovery.Add(cacheKey, registryApiBase, new System.Runtime.Caching.CacheItemPolicy { SlidingExpiration = TimeSpan.FromMinutes(5) });
            }
        }
        // Trimming the base's trailing slash avoids a double slash, since callers' paths start
        // with "/": a base ending in "/v1/modules/" plus "/acme/vpc/aws/1.0.0" joins as
        // ".../v1/modules/acme/vpc/aws/1.0.0".
        return $"{registryApiBase.TrimEnd('/')}{url}";
    }
    private async Task<ITerraformModule?> GetModuleAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        // Package names hold module and provider joined by a dot: "vpc.aws" gives "vpc" and "aws",
        // while "vpc" or "a.b.c" give no lookup and a null result.
        var splitModuleName = purl.Name.Name.Split('.');
        if (splitModuleName.Length != 2)
            return null;
        var url = await this.ResolveModuleUrlAsync($"/{purl.Name.Group}/{splitModuleName[0]}/{splitModuleName[1]}/{purl.Version}", cancellationToken).ConfigureAwait(false);
        var response = await this.GetCachedResponseAsync(ResolveUrl(url), cancellationToken).ConfigureAwait(false);
        using var stream = response.GetContentStream();
        var doc = JsonDocument.Parse(stream);

        return new RegistryModule(this, doc.RootElement);
    }
    /// <summary>
    /// Reads the "modules" array from each result page; a page without that property ends the whole
    /// enumeration, not just that page.
    /// </summary>
    private async IAsyncEnumerable<ITerraformModule> EnumerateModules(string url, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var el in this.EnumerateResults(url, cancellationToken).ConfigureAwait(false))
        {
            if (!el.TryGetProperty("modules", out var modules))
                yield break;

            foreach (var module in modules.EnumerateArray())
                yield return new RegistryModule(this, module);
        }
    }
    /// <summary>
    /// Yields each page's root JSON, following meta.next_url until a page has no meta, no next_url,
    /// or a link outside this connector, capped at maxRequests pages.
    /// </summary>
    private async IAsyncEnumerable<JsonElement> EnumerateResults(string url, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        const int maxRequests = 100;//arbitrary limit to prevent infinite loop
        for (var i = 0; i < maxRequests; i++)
        {
            url = await this.ResolveModuleUrlAsync(url, cancellationToken).ConfigureAwait(false);
            using (var response = await this.GetCachedResponseAsync(url, cancellationToken).ConfigureAwait(false))
            using (var stream = response.GetContentStream())
            using (var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false))
            {
                // Cloned because the document is disposed when the using block ends, which happens
                // before the consumer has finished with the element.
                yield return json.RootElement.Clone();

                if (!json.RootElement.TryGetProperty("meta", out var meta))
                    yield break;

                if (!meta.TryGetProperty("next_url", out var nextUrl))
                    yield break;

                var nextUrlvalue = nextUrl.GetString();
                if (string.IsNullOrEmpty(nextUrlvalue) || !nextUrlvalue.StartsWith(this.ConnectorUrl))
                    yield break;

                // The next link is cut back to a path by removing the connector URL prefix, then
                // resolved again on the next pass through ResolveModuleUrlAsync.
                url = "/" + nextUrlvalue[this.ConnectorUrl.Length..].TrimStart('/');
            }
        }
    }

    static TerraformConnector IConnector<ITerraformModule, TerraformConnector>.Create(string url, FeedType feedType) => new(url);
    static TerraformConnector IConnector<ITerraformModule, TerraformConnector>.Create(Connectors data) => new(data);
    /// <summary>
    /// Returns null when no usable archive location is found; on success the caller owns the
    /// returned package stream, while the downloaded archive stream is always disposed here.
    /// </summary>
    async Task<Stream?> IConnector<ITerraformModule, TerraformConnector>.DownloadPackageAsync(ITerraformModule packageMetadata, CancellationToken cancellationToken)
    {
        var contentStream = new TemporaryStream();
        TemporaryStream? packageStream = null;
        try
        {
            if (!await GetModuleTarball().ConfigureAwait(false))
                return null;

            // Rewound so that ZipArchive reads the archive from its start after the copy left the
            // position at the end.
            contentStream.Position = 0;

            packageStream = new TemporaryStream();
            await TranscodeToUniversalPackage().ConfigureAwait(false);
            packageStream.Position = 0;
            return packageStream;
        }
        finally
        {
            contentStream?.Dispose();
        }

        // Asks the download endpoint for the archive location, which the registry gives in the
        // X-Terraform-Get header rather than in the response body.
        async Task<bool> GetModuleTarball()
        {
            var url = await this.ResolveModuleUrlAsync(
                $"/{packageMetadata.Namespace}/{packageMetadata.ModuleName}/{packageMetadata.Provider}/{packageMetadata.Version}/download",
                cancellationToken
            ).ConfigureAwait(false);

            var response = await this.GetDirectResponseAsync(url, cancellationToken).ConfigureAwait(false);

            var value = response.HttpResponse.Headers["X-Terraform-Get"];
            if (string.IsNullOrEmpty(value))
                return false;

            string redirectUrl = null;

            if (value.StartsWith("git::https://github.com/"))
            {
                redirectUrl = value.Substring("git::".Length).Replace("?ref=", "/archive/") + ".zip";
            }
            else if(value.StartsWith("http://") || value.StartsWith("https://"))
            {
                redirectUrl = value;
            }

            if (redirectUrl == null)
                return false;

            var tarBallStream = await this.GetDirectResponseAsync(redirectUrl, cancellationToken).ConfigureAwait(false);
            using var stream = tarBallStream.GetContentStream();

            await stream.CopyToAsync(contentStream, cancellationToken).ConfigureAwait(false);

            return true;
        }

        async Task TranscodeToUniversalPackage()
        {
            var upackMetadata = CreateMetadata();
            // Every archive is read as a zip, whichever URL form it came from.
            using (var packageBuilder = new UniversalPackageBuilder(packageStream, upackMetadata, true))
            using (var zip = new ZipArchive(contentStream, ZipArchiveMode.Read))
            {
                // First pass: if every entry sits under the same top folder as the first entry,
                // that folder is stripped, so "vpc-1.2/main.tf" is stored as "main.tf"; any entry
                // at the archive root cancels the stripping.
                string filelessRoot = null;
                foreach (var entry in zip.Entries)
                {
                    var delimiterPos = entry.FullName.IndexOfAny(['/', '\\']);
                    if (delimiterPos == -1)
                    {
                        filelessRoot = null;
                        break;
                    }
                    else if (filelessRoot == null)
                    {
                        //took the first one as root dir
                        filelessRoot = entry.FullName.Substring(0, delimiterPos);
                    }
                    else if (!entry.FullName.StartsWith(filelessRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        filelessRoot = null;
                        break;
                    }
                }

                foreach (var entry in zip.Entries)
                {
                    var fileName = filelessRoot == null ? entry.FullName : entry.FullName.Substring(filelessRoot.Length + 1);
                    // The top folder's own entry, such as "vpc-1.2/", becomes empty after
                    // stripping and is skipped.
                    if (string.IsNullOrEmpty(fileName))
                        continue;
                    if (entry.IsDirectory())
                    {
                        packageBuilder.AddEmptyDirectory(fileName);
                    }
                    else
                    {
                        using var entryStream = entry.Open();
                        await packageBuilder.AddFileAsync(entryStream, fileName, entry.LastWriteTime, cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            // Builds the package identity from the module: namespace as group, "module.provider"
            // as name, and the version from its original string so its text form is kept as given.
            UniversalPackageMetadata CreateMetadata()
            {
                var obj = new UniversalPackageMetadata
                {
                    Group = packageMetadata.Namespace,
                    Name = packageMetadata.ModuleName + "." + packageMetadata.Provider,
                    Version = UniversalPackageVersion.Parse(packageMetadata.Version.OriginalString)
                };
                // Packaging details are stored under "modulePackaging": the time of packaging, the
                // product version, and, when known, the source registry and the registry's raw
                // JSON for the module.
                var connectorData = new JsonObject
                {
                    ["packagedDate"] = DateTime.UtcNow,
                    ["using"] = $"ProGet/{SDK.ProductVersion:3}",
                };
                if (packageMetadata.Connector != null)
                {
                    connectorData["registry"] = this.ConnectorUrl;
                }
                if (packageMetadata.ConnectorRegistryInfo.HasValue)
                {
                    connectorData["registryMetadata"] = JsonObject.Create(packageMetadata.ConnectorRegistryInfo.Value);
                }
                obj["modulePackaging"] = connectorData;
                return obj;
            }
        }
    }
    Task<ITerraformModule?> IConnector<ITerraformModule, TerraformConnector>.GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken) => this.GetModuleAsync(purl, cancellationToken);
    /// <summary>
    /// With a version, this is a single lookup that yields at most one module; without one, it
    /// lists versions from the versions endpoint.
    /// </summary>
    async IAsyncEnumerable<ITerraformModule> IConnector<ITerraformModule, TerraformConnector>.GetPackagesAsync(PackageNameId name, string version, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var splitModuleName = name.Name.Split('.');
        if (splitModuleName.Length != 2)
            yield break;
        if (version != null)
        {
            if (await this.GetModuleAsync(new(name, version), cancellationToken).ConfigureAwait(false) is var mod && mod != null)
                yield return mod;
        }
        else
        {
            var uri = $"/{name.Group}/{splitModuleName[0]}/{splitModuleName[1]}/versions";
            await foreach (var module in this.EnumerateResults(uri, cancellationToken).ConfigureAwait(false))
            {
                // Pages without a non-empty "modules" array are skipped rather than ending the
                // listing, and only the first module entry's versions are read.
                if (!module.TryGetProperty("modules", out var modules) || modules.ValueKind != JsonValueKind.Array || modules.GetArrayLength() == 0)
                    continue;
                var el = modules[0];
                if (!el.TryGetProperty("versions", out var versions) || versions.ValueKind != JsonValueKind.Array)
                    continue;
                foreach (var ver in versions.EnumerateArray())
                {
                    if (!ver.TryGetProperty("version", out var verString) || verString.ValueKind != JsonValueKind.String)
                        continue;
                    // These entries carry only identity; summary, readme, downloads and registry
                    // JSON stay unset, unlike modules built from a full JSON object.
                    yield return new RegistryModule(this, name.Group, splitModuleName[0], splitModuleName[1], verString.ToString());
                }
            }
        }
    }
    IAsyncEnumerable<ITerraformModule> IConnector<ITerraformModule, TerraformConnector>.SearchPackagesAsync(string query, int? maxCount, int? skip, CancellationToken cancellationToken)
    {
        // An empty query lists modules and any other query searches; "vpc aws" gives
        // "/search?q=vpc%20aws&limit=100", with "&offset=" added when skip is set.
        var path = string.IsNullOrEmpty(query) ? "?limit=100" : "/search?q=" + Uri.EscapeDataString(query) + "&limit=100";
        if (skip is not null)
            path += $"&offset={skip}";
        var results = this.EnumerateModules(path, cancellationToken);

        // Take stops the paging in EnumerateResults once maxCount modules are yielded, so later
        // pages are never requested.
        if (maxCount != null)
            results = AsyncEnumerable.Take(results, maxCount.Value);
        return results;
    }
    private sealed class RegistryModule : RemotePackage, ITerraformModule
    {
        /// <summary>
        /// Identity-only module used for version listings; all descriptive properties remain null.
        /// </summary>
        public RegistryModule(Connector connector, string @namespace, string moduleName, string provider, string version)
             : base(connector)
        {
            this.ModuleName = moduleName;
            this.Provider = provider;
            this.PUrl = new PackageVersionId(new PackageNameId(FeedType.Terraform, moduleName + "." + provider, @namespace), version);
        }
        /// <summary>
        /// Builds a module from a registry JSON object, throwing InvalidPackageException when name,
        /// provider, namespace or version is missing or yields no string.
        /// </summary>
        public RegistryModule(Connector connector, JsonElement el)
            : base(connector)
        {
            string ParseProperty(string name)
            {
                return el.TryGetProperty(name, out var value) ? value.GetString().CoalesceString() ?? throw new InvalidPackageException($"Property \"{name}\" is null or empty")
                    : throw new InvalidPackageException($"Missing required \"{name}\" property");
            }
            this.ConnectorRegistryInfo = el;
            this.ModuleName = ParseProperty("name");
            this.Provider = ParseProperty("provider");
            var @namespace = ParseProperty("namespace");
            var version = ParseProperty("version");
            this.PUrl = new PackageVersionId(new(FeedType.Terraform, this.ModuleName + "." + this.Provider, @namespace), version);

            // Optional fields are read leniently: a value that is missing or fails to parse leaves
            // its property null instead of failing the module.
            if (el.TryGetProperty("published_at", out var publish) && DateTime.TryParse(publish.ToString(), out var published))
                this.Published = published;
            if (el.TryGetProperty("description", out var description) && !string.IsNullOrEmpty(description.ToString()))
                this.Summary = description.ToString();
            if (el.TryGetProperty("downloads", out var downloads) && long.TryParse(downloads.ToString(), out var downloadCount))
                this.Downloads = downloadCount;
            if (el.TryGetProperty("root", out var root) && root.TryGetProperty("readme", out var readme) && readme.ToString() is { } readmeText)
                this.Readme = new FormattedText(readmeText, TextFormat.Markdown);
        }

        public JsonElement? ConnectorRegistryInfo { get; }
        public FormattedText? Readme { get; }
        public override PackageVersionId PUrl { get; }
        public string Provider { get; }
        public string ModuleName { get; }
        public DateTime? Published { get; }
        public override long? Downloads { get; }

        public override string Summary { get; }
    }
}

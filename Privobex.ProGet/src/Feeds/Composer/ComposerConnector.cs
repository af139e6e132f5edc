/*
 * Reads a Composer registry over HTTP, fetching its packages.json to learn the metadata, list and
 * search URL templates, then using them to stream per-version manifests, package names and search
 * hits. GetManifestsAsync is the central path: package lookup, download and the interface's
 * per-version enumeration all go through it and wrap its manifests in RemotePackage. Every public
 * entry point fetches the registry configuration first, so each call makes that request through
 * GetCachedResponseAsync before its own. Responses are disposed in finally blocks once enumeration
 * ends or is abandoned, which is why JSON handed out is copied into standalone elements first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Extensions;
using Privobex.IO;
using Privobex.ProGet.Licenses;

#nullable enable

namespace Privobex.ProGet.Feeds.Composer;

public sealed class ComposerConnector : Connector<ComposerVersion>, IConnector<IComposerPackage, ComposerConnector>
{
    public const string PackagistUrl = "https://packagist.org";

    public ComposerConnector(Data.Tables.Connectors data)
        : base(data)
    {
    }

    public ComposerConnector(string url)
        : base(url, FeedType.Composer)
    {
    }

    /// <summary>
    /// The feedType argument is not read; the url constructor always supplies FeedType.Composer.
    /// </summary>
    public static ComposerConnector Create(string url, FeedType feedType) => new(url);
    public static ComposerConnector Create(Data.Tables.Connectors data) => new(data);

    /// <summary>
    /// Yields one manifest per version entry in the package's metadata document, optionally only
    /// the one matching version. A 404 ends the sequence silently, other fetch failures are logged
    /// and also end it, while a malformed document throws InvalidDataException.
    /// </summary>
    public async IAsyncEnumerable<ComposerManifest> GetManifestsAsync(PackageNameId nameId, string? version, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var registry = await this.GetRegistryConfigAsync(cancellationToken).ConfigureAwait(false);

        // For group "acme" and name "tools" this is "acme/tools", used both in place of %package%
        // in metadata-url and as the key under "packages".
        var packageRadical = $"{nameId.Group}/{nameId.Name}";

        ComposerManifest? manifest = null;

        var url = this.ResolveUrl(registry.MetadataUrl.Replace("%package%", packageRadical));
        Response? response = null;
        try
        {
            try
            {
                manifest = null;
                response = await this.GetCachedResponseAsync(url, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only a WebException carrying a 404 status is treated as "no such package" and
                // left unlogged; any other exception, of any type, is logged.
                if (ex is not WebException wex || (wex.Response as HttpWebResponse)?.StatusCode != HttpStatusCode.NotFound)
                    this.LogError(ex.Message, ex);
                response?.Dispose();
                yield break;
            }

            using var doc = await JsonDocument.ParseAsync(response.GetContentStream(), cancellationToken: cancellationToken).ConfigureAwait(false);

            if (!doc.RootElement.TryGetProperty("packages", out var packagesElement) || packagesElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Expected \"packages\" property on from " + url);

            if (!packagesElement.TryGetProperty(packageRadical, out var versionsElement) || versionsElement.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Expected \"packages::" + packageRadical + "\" property on from " + url);

            // A null, empty or whitespace version means no filter; otherwise it is parsed once and
            // compared against every entry.
            var v = string.IsNullOrWhiteSpace(version) ? null : PackageVersion<ComposerVersion>.Parse(version);
            // In the minified composer/2.0 format each array entry holds only the fields that
            // changed from the previous entry, and the string "__unset" removes a field, so
            // entries must be merged in array order.
            var isMinified = doc.RootElement.TryGetProperty("minified", out var minifiedElement) && minifiedElement.ValueEquals("composer/2.0");

            var currentVersions = isMinified ? new Dictionary<string, JsonElement>() : null;
            foreach (var item in versionsElement.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.Object))
            {
                // Entries without a non-empty string version are skipped before merging, so in
                // minified mode none of their fields carry forward to later entries.
                if (!item.TryGetProperty("version", out var itemVersionElement)
                    || itemVersionElement.ValueKind != JsonValueKind.String
                    || string.IsNullOrEmpty(itemVersionElement.GetString()))
                {
                    continue;
                }

                JsonObject obj;
                if (currentVersions is not null)
                {
                    foreach (var prop in item.EnumerateObject())
                    {
                        if (prop.Value.ValueKind == JsonValueKind.String && prop.Value.ValueEquals("__unset"))
                        {
                            currentVersions.Remove(prop.Name);
                        }
                        else
                        {
                            currentVersions[prop.Name] = prop.Value;
                        }
                    }
                    // Each value is re-parsed from raw text, so the new object owns its nodes and
                    // later changes to currentVersions do not affect it.
                    obj = new JsonObject(currentVersions.ToDictionary(k => k.Key, v => JsonNode.Parse(v.Value.GetRawText())));
                }
                else
                {
                    obj = (JsonObject)JsonNode.Parse(item.GetRawText())!;
                }

                // Filtering happens after merging, so non-matching versions still contribute
                // fields to later minified entries. A leading 'v' is stripped only from the entry,
                // so "v1.2.0" matches a requested "1.2.0".
                if (v is not null && v != PackageVersion<ComposerVersion>.Parse(itemVersionElement.GetString()!.TrimStart('v')))
                    continue;

                // Serializing and re-parsing, then cloning the root, gives the manifest an element
                // that outlives both this document, disposed at the end of the iteration, and the
                // response document.
                using var clone = JsonDocument.Parse(obj.ToJsonString());
                manifest = new ComposerManifest(clone.RootElement.Clone(), itemVersionElement.GetString()!);

                yield return manifest;
            }
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// Yields the registry's package names, or nothing when packages.json declares no "list" URL;
    /// non-string array entries are skipped.
    /// </summary>
    public async IAsyncEnumerable<string> GetPackageListAsync(string? filter, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var registry = await this.GetRegistryConfigAsync(cancellationToken).ConfigureAwait(false);
        if (registry.List is null)
            yield break;

        var url = this.ResolveUrl((registry.List ?? "list.json") + (filter == null ? string.Empty : "?filter=" + filter));

        string? packageName;

        Response? response = null;
        try
        {
            response = await this.GetCachedResponseAsync(url, cancellationToken).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(response.GetContentStream(), cancellationToken: cancellationToken).ConfigureAwait(false);

            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("packageNames", out var element) || element.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Expected root packageNames array");

            foreach (var v in element.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String))
            {
                packageName = v.GetString();
                yield return packageName!;
            }
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// Uses the package's own manifest when it has one, otherwise the first manifest found for its
    /// name and version; returns null when there is none or it has no dist URL. The returned stream
    /// carries the response with it and must be disposed by the caller.
    /// </summary>
    async Task<Stream?> IConnector<IComposerPackage, ComposerConnector>.DownloadPackageAsync(IComposerPackage package, CancellationToken cancellationToken)
    {
        var manifest = package.Manifest ?? await this.GetManifestsAsync(package.PUrl.Name, package.PUrl.Version, cancellationToken).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (manifest == null || manifest.DistUrl == null)
            return null;

        // The archive is fetched with GetDirectResponseAsync rather than the cached fetch used for
        // metadata.
        var response = await this.GetDirectResponseAsync(this.ResolveUrl(manifest.DistUrl), cancellationToken).ConfigureAwait(false);
        return new DisposingStream(
            response.GetContentStream(),
            response
        );
    }

    /// <summary>
    /// Returns the first matching manifest wrapped as a package, or null when none is found,
    /// including after a 404.
    /// </summary>
    async Task<IComposerPackage?> IConnector<IComposerPackage, ComposerConnector>.GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        return await this.GetManifestsAsync(purl.Name, purl.Version, cancellationToken)
            .Select(p => new RemotePackage(this, p))
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }
    IAsyncEnumerable<IComposerPackage> IConnector<IComposerPackage, ComposerConnector>.GetPackagesAsync(PackageNameId name, string? version, CancellationToken cancellationToken)
    {
        return this.GetManifestsAsync(name, version, cancellationToken).Select(p => new RemotePackage(this, p));
    }

    /// <summary>
    /// Yields nothing when the registry declares no search URL; a null or blank query becomes "*".
    /// </summary>
    async IAsyncEnumerable<IComposerPackage> IConnector<IComposerPackage, ComposerConnector>.SearchPackagesAsync(string query, int? maxCount, int? skip, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var registry = await this.GetRegistryConfigAsync(cancellationToken).ConfigureAwait(false);
        if (registry.Search is null)
            yield break;

        query ??= "*";
        if (string.IsNullOrWhiteSpace(query))
            query = "*";

        var url = new StringBuilder();

        // With a %query% placeholder the escaped query is substituted; otherwise "q=" is appended
        // after "?" or "&" depending on whether the URL already has a query, e.g. "search.json"
        // and "foo bar" give "search.json?q=foo%20bar".
        if (registry.Search.Contains("%query%"))
        {
            url.Append(registry.Search.Replace("%query%", Uri.EscapeDataString(query)));
        }
        else
        {
            url.Append(registry.Search);
            url.Append(registry.Search.Contains('?') ? "&" : "?");
            url.Append("q=");
            url.Append(Uri.EscapeDataString(query));
        }

        string? name;
        string? description;
        long dependents;

        IComposerPackage? pkg;

        Response? response = null;
        try
        {
            pkg = null;
            response = await this.GetCachedResponseAsync(url.ToString(), cancellationToken).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(response.GetContentStream(), cancellationToken: cancellationToken).ConfigureAwait(false);
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Expected \"results\" array property on " + url + ".");

            // Each result needs "name", "description" and an integer "downloads"; GetProperty
            // throws when one is missing. The name is split at its first '/', so "acme/tools"
            // gives group "acme" and name "tools".
            foreach (var res in results.EnumerateArray())
            {
                name = res.GetProperty("name").GetString()!;
                description = res.GetProperty("description").GetString();
                dependents = res.GetProperty("downloads").GetInt64();

                var parts = name.IndexOf('/');

                pkg = new RemoteSearchPackage(this, name[..parts], name[(parts + 1)..], description, dependents);
                yield return pkg;
            }
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// Reads packages.json resolved against the connector URL; a JSON null result throws
    /// InvalidOperationException, and a missing metadata-url fails deserialization because the
    /// property is required.
    /// </summary>
    private async Task<ComposerRegistryConfig> GetRegistryConfigAsync(CancellationToken cancellationToken)
    {
        var url = this.ResolveUrl("/packages.json");
        using var response = await this.GetCachedResponseAsync(url, cancellationToken).ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<ComposerRegistryConfig>(response.GetContentStream(), options: null, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("Unable to parse registry configuration at " + url);
    }

    /// <summary>
    /// Search and List are optional and decide whether search and listing produce anything at all.
    /// </summary>
    private sealed class ComposerRegistryConfig
    {
        [JsonPropertyName("metadata-url")]
        public required string MetadataUrl { get; init; }
        [JsonPropertyName("search")]
        public string? Search { get; init; }
        [JsonPropertyName("list")]
        public string? List { get; init; }
    }

    /// <summary>
    /// A search hit carries no manifest, size, publish date or license, only what the search result
    /// supplied.
    /// </summary>
    private sealed class RemoteSearchPackage(ComposerConnector connector, string group, string name, string? description, long downloads) : Connector<ComposerVersion>.RemotePackage(connector), IComposerPackage, IPackageMetadata
    {
        public ComposerManifest? Manifest => null;
        public override string Summary => description!;
        public override FormattedText Description => new(description!, TextFormat.Text);

        /// <summary>
        /// PackageNameId takes the name before the group; the version is the literal "unspecified"
        /// because search results carry no version.
        /// </summary>
        public override PackageVersionId PUrl => new(new PackageNameId(FeedType.Composer, name, group), "unspecified");

        public long? Size => null;
        public PackageLicenseDeclaration LicenseDeclaration => new PackageLicenseDeclaration.None();
        public DateTime? Published => null;
        public override long? Downloads => downloads;

        /// <summary>
        /// No extra metadata properties are exposed; every lookup reports absence.
        /// </summary>
        bool IPackageMetadata.TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// Wraps one version's manifest, from which summary, license, publish date and identity are all
    /// read.
    /// </summary>
    private sealed class RemotePackage(ComposerConnector connector, ComposerManifest manifest) : Connector<ComposerVersion>.RemotePackage(connector), IComposerPackage, IPackageMetadata
    {
        public ComposerManifest Manifest => manifest;
        public override string Summary => this.Manifest.Description;
        public override FormattedText Description => new(this.Manifest.Description, TextFormat.Text);

        /// <summary>
        /// The version comes from the parsed manifest version, not from the raw version string in
        /// the metadata.
        /// </summary>
        public override PackageVersionId PUrl => new(new PackageNameId(FeedType.Composer, manifest.Name, manifest.Group), manifest.Version.ToString());

        public long? Size => null;
        public PackageLicenseDeclaration LicenseDeclaration => this.Manifest.LicenseDeclaration;
        public DateTime? Published => this.Manifest.Published;

        /// <summary>
        /// As with search hits, no extra metadata properties are exposed.
        /// </summary>
        bool IPackageMetadata.TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
        {
            value = null;
            return false;
        }
    }
}

/*
 * Talks to a Cargo registry by first reading its config.json for the download address and the
 * web-API base, then fetching crate data either from the index files or through the web API.
 * Version lookups read a crate's index file, which holds one JSON object per line and one line per
 * version, and keep the matching entries. Each entry is paired with the matching item from the
 * API's versions list when that call succeeds, and both are wrapped in a RemotePackage. Search
 * pages through the API's crates endpoint by following next_page. Downloads build a URL from the
 * config and return a stream tied to the HTTP response.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Cargo;

#nullable enable

public class CargoConnector : Connector<SemanticVersion2>, IConnector<ICargoPackage, CargoConnector>
{
    public const string CratesIoUrl = "https://index.crates.io";

    public CargoConnector(Data.Tables.Connectors data) : base(data)
    {
    }
    public CargoConnector(string url) : base(url, FeedType.Cargo)
    {
    }

    /// <summary>
    /// The feedType argument is not used, because the url constructor always passes FeedType.Cargo.
    /// </summary>
    public static CargoConnector Create(string url, FeedType feedType) => new(url);
    public static CargoConnector Create(Data.Tables.Connectors data) => new(data);

    public async Task<Stream> DownloadPackageAsync(ICargoPackage package, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);

        // The config is loaded on every call so that DownloadUrl reflects the registry this
        // connector points at.
        var config = await GetIndexConfigAsync(cancellationToken);
        // A DownloadUrl with placeholders is filled in with the name, version, prefix and hex
        // checksum. Without placeholders, the default path is appended, so a base ending in "/"
        // plus crate serde 1.0.0 gives base + "/serde/1.0.0/download".
        var url = config.DownloadUrl.Contains('{')
            ? config.DownloadUrl.Replace("{crate}", package.Name).Replace("{crate}", package.Name).Replace("{version}", package.Version.ToString()).Replace("{prefix}", GetPrefix(package.Name)).Replace("{lowerprefix}", GetPrefix(package.Name).ToLowerInvariant()).Replace("{sha256-checksum}", AH.FormatHex(package.SHA256, false))
            : config.DownloadUrl.TrimEnd('/') + $"/{package.Name}/{package.Version}/download";

        var response = await this.GetDirectResponseAsync(this.ResolveUrl(url), cancellationToken).ConfigureAwait(false);
        // The response is handed to the wrapper rather than disposed here, because the caller
        // still reads its content stream after this method returns.
        return new DisposingStream(response.GetContentStream(), response);
    }
    public async Task<ICargoPackage> GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken = default)
    {
        // Any failure in the API request below is swallowed, leaving apiJson null, so the package
        // is then built from index data alone and Size and Published come out null.
        var config = await GetIndexConfigAsync(cancellationToken);
        var url = config.ApiBaseUrl.TrimEnd('/') + "/api/v1/crates/" + purl.Name.Name + "/versions";
        JsonElement? apiJson = null;
        try
        {
            using var apiResponse = await GetCachedResponseAsync(url, cancellationToken).ConfigureAwait(false);
            using var apiDoc = await JsonDocument.ParseAsync(apiResponse.GetContentStream(), default, cancellationToken).ConfigureAwait(false);
            // The root is cloned because apiDoc is disposed at the end of this block, and an
            // element taken from a disposed document can no longer be read.
            apiJson = apiDoc?.RootElement.Clone();
        }
        catch { }


        // The index path is built from the lowercased prefix and name, so "Serde" resolves to
        // "se/rd/serde".
        var path = this.ResolveUrl(GetPrefix(purl.Name.Name).ToLowerInvariant() + "/" + purl.Name.Name.ToLowerInvariant());
        using var response = await this.GetCachedResponseAsync(path, cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(response.GetContentStream());

        var cargoVersions = new List<JsonElement?>();
        // Each non-blank line is a separate JSON document, so lines are parsed one at a time and
        // cloned before their document is disposed.
        while (reader.Peek() > -1)
        {
            var json = reader.ReadLine();
            if (string.IsNullOrWhiteSpace(json))
                continue;

            using var doc = JsonDocument.Parse(json);
            cargoVersions.Add(doc.RootElement.Clone());
        }

        // Versions are compared as parsed semantic versions rather than as text, and the first
        // index line whose "vers" matches the requested version is used.
        var filteredVersion = cargoVersions.FirstOrDefault(v => PackageVersion<SemanticVersion2>.Parse(v!.Value.GetProperty("vers")!.ToString()!, null).Equals(purl.ToVersion()));
        if (filteredVersion == null)
            throw new InvalidOperationException($"Cannot find {purl.Name.Name} {purl.Version}");

        // The API entry is matched on its "num" field in the same way, and it stays null when the
        // API call failed or no entry matches.
        var apiSection = apiJson?.GetProperty("versions").EnumerateArray().Cast<JsonElement?>().FirstOrDefault(v => PackageVersion<SemanticVersion2>.Parse(v!.Value.GetProperty("num").ToString()!, null).Equals(purl.ToVersion()))?.Clone();
        var metadata = new CargoMetadata(filteredVersion.Value, apiSection);

        var result = new RemotePackage(this, filteredVersion, apiSection, purl.Name.Name, purl.Version.ToString(), metadata);
        return result;
    }
    public async IAsyncEnumerable<ICargoPackage> GetPackagesAsync(PackageNameId name, string? version = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var config = await GetIndexConfigAsync(cancellationToken);
        var url = config.ApiBaseUrl.TrimEnd('/') + "/api/v1/crates/" + name.Name + "/versions";
        JsonElement? apiJson = null;
        try
        {
            using var apiResponse = await GetCachedResponseAsync(url, cancellationToken).ConfigureAwait(false);
            using var apiDoc = await JsonDocument.ParseAsync(apiResponse.GetContentStream(), default, cancellationToken).ConfigureAwait(false);
            apiJson = apiDoc?.RootElement.Clone();
        }
        catch { }


        var path = this.ResolveUrl(GetPrefix(name.Name).ToLowerInvariant() + "/" + name.Name.ToLowerInvariant());

        using var response = await this.GetCachedResponseAsync(path, cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(response.GetContentStream());

        var cargoVersions = new List<JsonElement?>();
        while (reader.Peek() > -1)
        {
            var json = reader.ReadLine();
            if (string.IsNullOrWhiteSpace(json))
                continue;

            using var doc = JsonDocument.Parse(json);
            cargoVersions.Add(doc.RootElement.Clone());
        }

        // A blank version means every line of the index file is yielded; otherwise only lines
        // whose "vers" parses equal to this value are kept.
        var parsedVersion = string.IsNullOrWhiteSpace(version) ? null : PackageVersion<SemanticVersion2>.Parse(version, null);

        var filteredVersions = cargoVersions.Where(v => string.IsNullOrWhiteSpace(version) || PackageVersion<SemanticVersion2>.Parse(v!.Value.GetProperty("vers").GetString()!, null).Equals(parsedVersion)).ToList();
        // This throws when the filter leaves nothing, which also covers an index file with no
        // non-blank lines.
        if (filteredVersions.Count <= 0)
            throw new InvalidOperationException($"Cannot find {name.Name} {version}");
        foreach (var filteredVersion in filteredVersions)
        {
            // Each index line is paired with its own API entry by comparing the parsed "num" and
            // "vers" values.
            var apiSection = apiJson?.GetProperty("versions").EnumerateArray().Cast<JsonElement?>().Where(v => PackageVersion<SemanticVersion2>.Parse(v!.Value.GetProperty("num").GetString()!, null).Equals(PackageVersion<SemanticVersion2>.Parse(filteredVersion!.Value.GetProperty("vers").GetString()!, null))).FirstOrDefault()?.Clone();
            var metadata = new CargoMetadata(filteredVersion!.Value.Clone(), apiSection);
            yield return new RemotePackage(this, filteredVersion, apiSection, name.Name, filteredVersion!.Value.GetProperty("vers").ToString(), metadata);
        }
    }

    // https://doc.rust-lang.org/cargo/reference/registry-web-api.html#search
    public async IAsyncEnumerable<ICargoPackage> SearchPackagesAsync(string? query = null, int? maxCount = null, int? skip = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var config = await GetIndexConfigAsync(cancellationToken);
        var apiBaseUrl = config.ApiBaseUrl.TrimEnd('/') + "/api/v1/crates";

        // per_page is only sent when maxCount is above zero, and a blank query sorts by downloads.
        // For example, query "serde" with maxCount 10 requests "?q=serde&per_page=10".
        using var response = await this.GetDirectResponseAsync($"{apiBaseUrl}?q={query}{(maxCount.GetValueOrDefault() > 0 ? ("&per_page=" + maxCount) : string.Empty)}{(string.IsNullOrWhiteSpace(query) ? "&sort=downloads" : string.Empty)}", cancellationToken).ConfigureAwait(false);
        var searchResponse = await JsonSerializer.DeserializeAsync<CargoSearchResponse>(response.GetContentStream(), cancellationToken: cancellationToken);

        // The default of 1000 is applied after the first request, so it caps only how many results
        // are returned, not the requested page size.
        maxCount ??= 1000;

        var returned = 0;

        var previousCrates = searchResponse!.Crates;
        for (var i = 0; i < previousCrates.Length; i++)
        {
            var crate = previousCrates[i];
            yield return new RemotePackage(this, null, null, crate.Name, crate.MaxVersion, new CargoMetadata(crate.Name, crate.MaxVersion, crate.Description));

            returned++;
            if (returned > maxCount)
                yield break;
        }

        // next_page is appended directly to the crates endpoint, so it is used as a query-string
        // suffix.
        var next = searchResponse.Metadata?.NextPage;

        // Further pages are fetched only while fewer than maxCount crates have been returned and
        // the server still reports a next page.
        while (returned < maxCount && !string.IsNullOrWhiteSpace(next))
        {
            using var searchNextResponse = await this.GetDirectResponseAsync(apiBaseUrl + next, cancellationToken).ConfigureAwait(false);
            var searchNextPageResponse = await JsonSerializer.DeserializeAsync<CargoSearchResponse>(searchNextResponse.GetContentStream(), cancellationToken: cancellationToken);

            var nextCrates = searchNextPageResponse!.Crates;
            for (var i = 0; i < nextCrates.Length; i++)
            {
                var crate = nextCrates[i];
                yield return new RemotePackage(this, null, null, crate.Name, crate.MaxVersion, null!);

                returned++;
            }

            next = searchNextPageResponse.Metadata?.NextPage;
        }
    }

    /// <summary>
    /// Every public method calls this first to learn DownloadUrl and ApiBaseUrl, and the response
    /// goes through the cached path.
    /// </summary>
    private async Task<CargoIndexConfig> GetIndexConfigAsync(CancellationToken cancellationToken = default)
    {
        using var response = await this.GetCachedResponseAsync(this.ResolveUrl("config.json"), cancellationToken);
        var result = await JsonSerializer.DeserializeAsync<CargoIndexConfig>(response.GetContentStream(), cancellationToken: cancellationToken);
        // A JSON null body deserializes to null, and that is turned into an
        // InvalidOperationException here.
        return result ?? throw new InvalidOperationException("Cannot load or parse the config.json for the specified Cargo registry.");
    }

    /// <summary>
    /// Names of length 1 and 2 map to fixed folders, length 3 adds the first character, and longer
    /// names use the first two and next two characters. For example, "a" gives "1", "syn" gives
    /// "3/s", and "serde" gives "se/rd". An empty name falls to the last branch, where Substring
    /// throws.
    /// </summary>
    private static string GetPrefix(string name) => name.Length switch // https://doc.rust-lang.org/cargo/reference/registry-index.html#index-files
    {
        1 => "1",
        2 => "2",
        3 => "3/" + name[0],
        _ => name.Substring(0, 2) + "/" + name.Substring(2, 2)
    };

    /// <summary>
    /// This is the shape of the API search reply, and only Crates and Metadata.NextPage are read by
    /// the search loop.
    /// </summary>
    private class CargoSearchResponse
    {
        [JsonPropertyName("meta")]
        public CargoSearchMetadata Metadata { get; set; } = null!;
        [JsonPropertyName("crates")]
        public CargoSearchResult[] Crates { get; set; } = [];
    }
    private class CargoSearchMetadata
    {
        [JsonPropertyName("total")]
        public int TotalOnServer { get; set; }
        [JsonPropertyName("next_page")]
        public string? NextPage { get; set; }
        [JsonPropertyName("prev_page")]
        public string? PreviousPage { get; set; }
    }

    private class CargoSearchResult
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = null!;
        [JsonPropertyName("max_version")]
        public string MaxVersion { get; set; } = null!;
        [JsonPropertyName("description")]
        public string? Description { get; set; }
        [JsonPropertyName("exact_match")]
        public bool ExactMatch { get; set; }
    }

    /// <summary>
    /// Search results pass null for both JSON values, so for those packages Size, Published and
    /// SHA256 are null and Listed is true.
    /// </summary>
    private class RemotePackage(CargoConnector connector, JsonElement? indexJson, JsonElement? apiJson, string name, string version, CargoMetadata metadata) : Connector<SemanticVersion2>.RemotePackage(connector), ICargoPackage, IPackageMetadata
    {
        public CargoMetadata Manifest => metadata;
        public override FormattedText? Description => metadata?.Description is not null ? new FormattedText(metadata.Description, TextFormat.Text) : null;
        public override string? Summary => metadata?.Description;
        /// <summary>
        /// crate_size comes from the API entry, and a missing or JSON-null value yields null.
        /// </summary>
        public long? Size => apiJson?.TryGetProperty("crate_size", out var value) == true && value.ValueKind != JsonValueKind.Null ? value.GetInt64() : null;
        public PackageLicenseDeclaration LicenseDeclaration => metadata?.LicenseDeclaration ?? new PackageLicenseDeclaration.None();
        /// <summary>
        /// pubtime takes precedence, and updated_at is used only when pubtime is missing or null.
        /// </summary>
        public DateTime? Published => apiJson?.TryGetProperty("pubtime", out var value) == true && value.ValueKind != JsonValueKind.Null ? value.GetDateTime() : apiJson?.TryGetProperty("updated_at", out var value2) == true && value2.ValueKind != JsonValueKind.Null ? value2.GetDateTime() : null;
        public override PackageVersionId PUrl => new(new PackageNameId(FeedType.Cargo, name), version);
        /// <summary>
        /// A package counts as listed when there is no index entry, the entry has no "yanked"
        /// field, or that field is false.
        /// </summary>
        public override bool Listed => indexJson?.TryGetProperty("yanked", out var value) != true || value.GetBoolean() == false;
        /// <summary>
        /// The index "cksum" hex string is converted to bytes, and the result is null when there is
        /// no index entry or no checksum.
        /// </summary>
        public override byte[]? SHA256 => indexJson?.TryGetProperty("cksum", out var value) == true && value.GetString() != null ? AH.ParseHex(value.GetString()) : null;

        /// <summary>
        /// Property lookup is delegated to the CargoMetadata held as Manifest.
        /// </summary>
        public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object? value)
        {
            return this.Manifest.TryGetProperty(name, out value);
        }
    }
}

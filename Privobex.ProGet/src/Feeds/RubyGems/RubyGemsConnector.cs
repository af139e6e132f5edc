/*
 * Connects to a RubyGems-compatible registry, resolving relative paths against the connector URL
 * and reading three kinds of data. JSON API answers (versions, search) become RemoteRubyGemPackage
 * objects that read their fields from a kept JsonElement on each access. Compact-index text files
 * (info, names, versions) are read line by line after a "---" marker line. Ruby Marshal files
 * (quick gemspecs, dependencies, the specs.4.8.gz lists) are decompressed and turned into objects
 * by RubyMarshal. GetPackagesAsync fetches a gemspec only when a version is requested, and the
 * package then prefers the gemspec's dependencies and required versions over the JSON fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Privobex.IO;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems.Marshal;
using Privobex.ProGet.Licenses;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.Feeds.RubyGems;

/// <summary>
/// Represents a connector for a RubyGems registry.
/// </summary>
public sealed class RubyGemsConnector : Connector<RubyGemVersion>, IConnector<IRubyGemPackage, RubyGemsConnector>
{
    public const string RubyGemsOrgUrl = "https://api.rubygems.org/";
    public RubyGemsConnector(Connectors data)
        : base(data)
    {
    }
    public RubyGemsConnector(string url)
        : base(url, FeedType.RubyGems)
    {
    }

    public override bool IsPublicRepository => this.ConnectorUrl.StartsWith(RubyGemsOrgUrl);

    public static RubyGemsConnector Create(string url, FeedType feedType) => new RubyGemsConnector(url);
    public static RubyGemsConnector Create(Privobex.ProGet.Data.Tables.Connectors data) => new RubyGemsConnector(data);

    public async Task<Stream> DownloadPackageAsync(IRubyGemPackage package, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package, nameof(package));

        // Only packages made by this connector are accepted, because the download path is built
        // from their name, version and platform.
        if (package is not RemoteRubyGemPackage)
            throw new ArgumentException("Package is not a remote package.");

        // Builds the same name as RemoteRubyGemPackage.FileName, e.g. rails 7.1.0 on "ruby" gives
        // gems/rails-7.1.0.gem and nokogiri 1.16.0 on x86_64-linux gives
        // gems/nokogiri-1.16.0-x86_64-linux.gem; unlike FileName, the "ruby" check here is
        // case-sensitive.
        var filename = $"gems/{package.Name}-{package.Version}";

        if (!string.IsNullOrWhiteSpace(package.Platform) && package.Platform != "ruby")
        {
            filename += "-" + package.Platform;
        }

        filename += ".gem";

        var dr = await this.GetDirectResponseAsync(ResolveUrl(filename)).ConfigureAwait(false);
        // The response is handed to the DisposingStream along with its content, so the caller must
        // dispose the returned stream to release the response.
        return new DisposingStream(dr.GetContentStream(), dr);
    }

    public async Task<IRubyGemPackage?> GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken = default)
    {
        // Passing a version makes GetPackagesAsync fetch a gemspec for each matching platform
        // entry.
        var packages = await this.GetPackagesAsync(purl.Name, purl.Version, cancellationToken).ToListAsync(cancellationToken);
        // Picks the requested platform (default "ruby"), then "ruby", then any entry; e.g. a
        // request for "java" when only "ruby" and "x86_64-linux" exist returns the "ruby" build,
        // and an unknown version returns null.
        return packages.Where(p => p.Platform == (purl.Qualifier["platform"] ?? "ruby")).FirstOrDefault()
            ?? packages.Where(p => p.Platform == "ruby").FirstOrDefault()
            ?? packages.FirstOrDefault();
    }

    public async IAsyncEnumerable<RubyGemInfo?> GetGemInfosAsync(string gemName, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(gemName, nameof(gemName));

        using var reader = await this.GetCachedTextReaderAsync(this.ResolveUrl("info/" + Uri.EscapeDataString(gemName)), cancellationToken: cancellationToken);
        while (true)
        {
            // The file must start with a "---" line, otherwise nothing is yielded; after the inner
            // loop hits the end of the file, this read returns null and ends the outer loop.
            if (await reader.ReadLineAsync(cancellationToken) != "---")
                break;

            while (true)
            {
                var line = await reader.ReadLineAsync(cancellationToken);
                if (line is null)
                    break;

                // Lines that RubyGemInfo cannot parse are skipped without error.
                if (RubyGemInfo.TryParse(line, out var gemInfo))
                {
                    yield return gemInfo;
                }
            }
        }
    }

    public async IAsyncEnumerable<IRubyGemPackage> GetPackagesAsync(PackageNameId name, string? version = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(name, nameof(name));

        // https://guides.rubygems.org/rubygems-org-api/#gem-version-information

        using var response = await this.GetCachedResponseAsync(this.ResolveUrl($"api/v1/versions/{Uri.EscapeDataString(name.Name)}.json"), cancellationToken).ConfigureAwait(false);
        using var stream = response.GetContentStream();
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

        foreach (var elem in doc.RootElement.EnumerateArray())
        {
            // Entries are read from either a "version" or a "number" property; one lacking both
            // throws and ends the whole enumeration.
            var ver = elem.TryGetProperty("version", out var versionElem) ? versionElem.GetString()
                : elem.TryGetProperty("number", out var numberElem) ? numberElem.GetString()
                : throw new InvalidOperationException("Cannot find package version");

            // Compares parsed versions rather than raw strings, so any spellings that
            // PackageVersion treats as equal match.
            if (version is not null && PackageVersion<RubyGemVersion>.Parse(version) != PackageVersion<RubyGemVersion>.Parse(ver))
                continue;

            // A gemspec is fetched only when filtering to one version, costing one extra request
            // per matching entry; when it fails, spec is null and the package uses its JSON
            // fields.
            var spec = version is null ? null : await this.TryGetGemSpecAsync(new PackageVersionId(name, ver));
            // Clone lets the element outlive the JsonDocument disposed when this method ends. The
            // "name" property wins when present, else the requested name is used.
            yield return new RemoteRubyGemPackage(this, elem.Clone(), elem.TryGetProperty("name", out var nameElem) ? nameElem.GetString()! : name.Name, ver, spec);
        }
    }

    public async IAsyncEnumerable<IRubyGemPackage> SearchPackagesAsync(string? query = null, int? maxCount = null, int? skip = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // https://guides.rubygems.org/rubygems-org-api/#gem-version-information

        using var response = string.IsNullOrWhiteSpace(query)
            ? await this.GetCachedResponseAsync(this.ResolveUrl("api/v1/activity/just_updated.json")).ConfigureAwait(false)
            : await this.GetCachedResponseAsync(this.ResolveUrl("api/v1/search.json?query=" + Uri.EscapeDataString(query))).ConfigureAwait(false);

        using var stream = response.GetContentStream();
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

        foreach (var elem in doc.RootElement.EnumerateArray())
        {
            var version = elem.GetProperty("version").GetString();
            var name = elem.GetProperty("name").GetString();

            // No gemspec is fetched here, so dependencies and Ruby version requirements come only
            // from the JSON element.
            yield return new RemoteRubyGemPackage(this, elem.Clone(), name!, version!);
        }
    }

    /// <summary>
    /// Attempts to fetch the Ruby gem specifications.
    /// </summary>
    /// <param name="purl">The gem name and version to fetch specifications for.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task<RubyGemSpec?> TryGetGemSpecAsync(PackageVersionId purl)
    {
        ArgumentNullException.ThrowIfNull(purl, nameof(purl));

        string url;
        // A "ruby" or empty platform uses the file name without a suffix, e.g. rake 13.0.6 gives
        // quick/Marshal.4.8/rake-13.0.6.gemspec.rz.
        if (purl.Qualifier["platform"] == "ruby" || string.IsNullOrEmpty(purl.Qualifier["platform"]))
        {
            url = ResolveUrl($"quick/Marshal.4.8/{Uri.EscapeDataString(purl.Name.Name)}-{Uri.EscapeDataString(purl.Version)}.gemspec.rz");
        }
        else
        {
            url = ResolveUrl($"quick/Marshal.4.8/{Uri.EscapeDataString(purl.Name.Name)}-{Uri.EscapeDataString(purl.Version)}-{Uri.EscapeDataString(purl.Qualifier["platform"]!)}.gemspec.rz");
        }

        // Fetch the gemspec.rz file for the specified gem and version

        try
        {
            using var response = await this.GetCachedResponseAsync(url).ConfigureAwait(false);
            using var stream = response.GetContentStream();
            // The .rz gemspec files are zlib-compressed, which InflaterInputStream reads before
            // Marshal decoding.
            using var deflateStream = new InflaterInputStream(stream);
            return (RubyGemSpec?)RubyMarshal.Deserialize(deflateStream, [RubyGemSpec.Marshaller]);
        }
        catch
        {
            return null;
        }
    }


    /// <summary>
    /// Writes the compact gem versions to a stream.
    /// </summary>
    /// <param name="stream">The stream to write to.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task WriteCompactGemVersionsAsync(Stream stream)
    {
        // https://guides.rubygems.org/rubygems-org-compact-index-api/#get-versions
        // N.B. Looks sort of similar to Debian Sources file format

        using var response = await this.GetCachedResponseAsync(this.ResolveUrl("versions")).ConfigureAwait(false);
        using var source = response.GetContentStream();

        // Everything up to and including the "---" line is consumed; the copy below writes only
        // what follows it, and if the marker is missing nothing is written.
        var startFinder = new StreamSearcher("---\n"u8.ToArray());
        if (startFinder.FindNext(source) < 0)
            return;

        await source.CopyToAsync(stream).ConfigureAwait(false);
    }

    internal async Task<IEnumerable<MarshaledDependencyRow>> FetchDependenciesAsync(IEnumerable<string> gems)
    {
        // Names are joined with commas and then escaped as one string, so the commas go out as
        // %2C.
        var request = await CreateWebRequestAsync(ResolveUrl("api/v1/dependencies?gems=" + Uri.EscapeDataString(string.Join(",", gems))));

        // Do not buffer as the returned content is Ruby marshalled data, not JSON.
        request.AllowReadStreamBuffering = false;

        using var response = await request.GetResponseAsync().ConfigureAwait(false);
        using var responseStream = response.GetResponseStream();

        var results = new List<MarshaledDependencyRow>();

        // The reply must decode to a collection of hashes; any other shape makes the cast throw.
        var deserializedRows = (ICollection<object>)RubyMarshal.Deserialize(responseStream, [RubyGemDependency.Marshaller, RubyGemRequirement.Marshaller, RubyGemVersionConverter.Instance])!;
        foreach (IReadOnlyDictionary<object, object?> row in deserializedRows.Cast<IReadOnlyDictionary<object, object?>>())
        {
            // Each row must have name, number, platform and dependencies values of these exact
            // types, or the casts throw.
            results.Add(new MarshaledDependencyRow((string)row["name"]!, (string)row["number"]!, (string)row["platform"]!, (object[])row["dependencies"]!));
        }

        return results;
    }

    public async IAsyncEnumerable<string> GetGemNamesAsync()
    {
        using var reader = await this.GetCachedTextReaderAsync(this.ResolveUrl("names")).ConfigureAwait(false);
        while (true)
        {
            // Same "---" framing as GetGemInfosAsync: no marker yields nothing, and every later
            // line, empty ones included, is yielded as a name.
            if (await reader.ReadLineAsync().ConfigureAwait(false) != "---")
                break;

            string? line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                yield return line;
            }
        }
    }

    /// <summary>
    /// The three spec lists differ only by file; each is decoded by FetchSpecsInternalAsync, and
    /// the row count it returns is not passed on by these wrappers.
    /// </summary>
    internal Task FetchAllSpecsAsync(Action<string, PackageVersion<RubyGemVersion>, string?>? action) => FetchSpecsInternalAsync("specs.4.8.gz", action);
    internal Task FetchPrereleaseSpecsAsync(Action<string, PackageVersion<RubyGemVersion>, string?>? action) => FetchSpecsInternalAsync("prerelease_specs.4.8.gz", action);
    internal Task FetchLatestSpecsAsync(Action<string, PackageVersion<RubyGemVersion>, string?>? action) => FetchSpecsInternalAsync("latest_specs.4.8.gz", action);

    private async Task<int> FetchSpecsInternalAsync(string url, Action<string, PackageVersion<RubyGemVersion>, string?>? action)
    {
        var request = await CreateWebRequestAsync(ResolveUrl(url));

        // Do not auto-decompress or buffer as the returned content is Ruby marshalled data, not JSON.
        request.AutomaticDecompression = DecompressionMethods.None;
        request.AllowReadStreamBuffering = false;

        using var response = await request.GetResponseAsync().ConfigureAwait(false);
        using var responseStream = response.GetResponseStream();
        // The 64 KB buffer turns the deserializer's many small reads into fewer reads from the
        // gzip stream.
        using var gzipStream = new BufferedStream(new GZipStream(responseStream, CompressionMode.Decompress), 65536);

        int results = 0;

        var deserializedRows = (IEnumerable)RubyMarshal.Deserialize(gzipStream, [RubyGemVersionConverter.Instance])!;
        // Each row is taken as a list of name, version object and platform string.
        foreach (IReadOnlyList<object?> row in deserializedRows)
        {
            // With a null action rows are still decoded and counted, so the call only yields the
            // total.
            action?.Invoke(row[0]!.ToString()!, ToVersion(row[1]), ToPlatformStr(row[2]));
            results++;
        }

        return results;
    }

    /// <summary>
    /// Any value other than a RubyGemVersion throws, which ends the specs enumeration partway.
    /// </summary>
    internal static PackageVersion<RubyGemVersion> ToVersion(object? obj) => obj is RubyGemVersion ver ? new(ver) : throw new NotSupportedException();
    /// <summary>
    /// Any value other than a string throws, so a row with a missing platform ends the specs
    /// enumeration.
    /// </summary>
    internal static string ToPlatformStr(object? obj) => obj is string str ? str : throw new NotSupportedException();

    /// <summary>
    /// Wraps one JSON entry from the versions or search API, plus an optional gemspec; most
    /// properties read the element again on each access.
    /// </summary>
    private class RemoteRubyGemPackage(RubyGemsConnector connector, JsonElement obj, string name, string version, RubyGemSpec? gemSpec = null)
        : RemotePackage(connector), IRubyGemPackage
    {
        private readonly JsonElement obj = obj;

        /// <summary>
        /// The platform qualifier is always set, so a gem with no platform gets "platform=ruby".
        /// </summary>
        public override PackageVersionId PUrl => new(
            new(FeedType.RubyGems, name, null, null),
            version,
            new PUrlQualifier("platform=" + this.Platform)
        );

        public RubyGemSpec? GemSpec => gemSpec;

        /// <summary>
        /// A missing or JSON-null platform reads as "ruby".
        /// </summary>
        public string Platform => this.obj.TryGetProperty("platform", out var platform) ? platform.GetString() ?? "ruby" : "ruby";

        public string? Authors => this.obj.TryGetProperty("authors", out var authors) ? authors.GetString() : null;
        public string? DocumentationUrl => this.obj.TryGetProperty("documentation_uri", out var uri) ? uri.GetString() : null;
        public string? BugTrackerUrl => this.obj.TryGetProperty("bug_tracker_uri", out var uri) ? uri.GetString() : null;
        public string? HomepageUrl => this.obj.TryGetProperty("homepage_uri", out var uri) ? uri.GetString() : null;
        public string? MailingListUrl => this.obj.TryGetProperty("mailing_list_uri", out var uri) ? uri.GetString() : null;
        public string? ProjectUrl => this.obj.TryGetProperty("project_uri", out var uri) ? uri.GetString() : null;
        public string? SourceCodeUrl => this.obj.TryGetProperty("source_code_uri", out var uri) ? uri.GetString() : null;
        public string? WikiUrl => this.obj.TryGetProperty("wiki_uri", out var uri) ? uri.GetString() : null;
        public long? Size => null;
        /// <summary>
        /// The gemspec is used only when the JSON lacks the property; a property that is present
        /// but null gives null, not the gemspec value.
        /// </summary>
        public string? RubyVersion => this.obj.TryGetProperty("ruby_version", out var rubyVersion) ? rubyVersion.GetString() : this.GemSpec?.RequiredRubyVersion?.ToString();
        public string? RubyGemsVersion => this.obj.TryGetProperty("rubygems_version", out var rubyGemsVersion) ? rubyGemsVersion.GetString() : this.GemSpec?.RequiredRubyGemsVersion?.ToString();

        /// <summary>
        /// Licenses may be an array or a single string; a missing or null property gives None.
        /// </summary>
        public PackageLicenseDeclaration LicenseDeclaration => this.obj.TryGetProperty("licenses", out var licenses) && licenses.ValueKind != JsonValueKind.Null
            ? licenses.ValueKind == JsonValueKind.Array ? new PackageLicenseDeclaration.Spdx([.. licenses.EnumerateArray().Select(e => e.GetString()!)]) : new PackageLicenseDeclaration.Spdx([licenses.GetString()!])
            : new PackageLicenseDeclaration.None();

        /// <summary>
        /// GetDateTime throws when created_at is present but not in a date format it can parse.
        /// </summary>
        public DateTime? Published => this.obj.TryGetProperty("created_at", out var created) ? created.GetDateTime() : null;
        /// <summary>
        /// A missing or unparsable built_at falls back to the current UTC time, so the value
        /// changes between reads.
        /// </summary>
        public DateTime Created => this.obj.TryGetProperty("built_at", out var published) && published.TryGetDateTime(out var dt) ? dt : DateTime.UtcNow;
        /// <summary>
        /// Gemspec dependencies win; the JSON "dependencies" object is read only when no gemspec
        /// was fetched.
        /// </summary>
        public IEnumerable<RubyGemPackageDependency> RuntimeDependencies => this.GemSpec?.RuntimeDependencies.Select(d => new RubyGemPackageDependency(d)) ?? this.GetDependencies("runtime");
        public IEnumerable<RubyGemPackageDependency> DevelopmentDependencies => this.GemSpec?.DevelopmentDependencies.Select(d => new RubyGemPackageDependency(d)) ?? this.GetDependencies("development");
        public string FileName
        {
            get
            {
                // Unlike DownloadPackageAsync, this platform check ignores case, so "Ruby" also
                // gives the plain name.
                if (string.IsNullOrWhiteSpace(this.Platform) || this.Platform.Equals("ruby", StringComparison.OrdinalIgnoreCase))
                    return $"{this.Name}-{this.Version}.gem";
                else
                    return $"{this.Name}-{this.Version}-{this.Platform}.gem";
            }
        }
        public string DownloadUrl => "gems/" + this.FileName;
        /// <summary>
        /// version_downloads counts this version only, while TotalDownloadCount reads the gem-wide
        /// "downloads".
        /// </summary>
        public override long? Downloads => this.obj.TryGetProperty("version_downloads", out var downloads) ? downloads.GetInt64() : null;
        /// <summary>
        /// GetProperty throws when the entry has no "sha", as search results may not.
        /// </summary>
        public HexString Hash => HexString.Parse(this.obj.GetProperty("sha").GetString());
        public long? TotalDownloadCount => this.obj.TryGetProperty("downloads", out var downloads) ? downloads.GetInt64() : null;

        public IReadOnlyDictionary<string, string>? Metadata => this.GetMetadata();
        public IReadOnlyList<TitledItem<FormattedText>> DisplayProperties
        {
            get
            {
                // Rows are added in a fixed order and only for non-empty values, so a gem with no
                // links gives an empty list.
                var list = new List<TitledItem<FormattedText>>();

                if (!string.IsNullOrEmpty(this.Authors))
                    list.Add(new("Authors", new FormattedText(this.Authors, TextFormat.Text)));
                if (!string.IsNullOrWhiteSpace(this.ProjectUrl))
                    list.Add(new("Project", new FormattedText(new A(this.ProjectUrl, this.ProjectUrl).ToString(), TextFormat.Html)));
                if (!string.IsNullOrWhiteSpace(this.HomepageUrl))
                    list.Add(new("Homepage", new FormattedText(new A(this.HomepageUrl, this.HomepageUrl).ToString(), TextFormat.Html)));
                if (!string.IsNullOrWhiteSpace(this.BugTrackerUrl))
                    list.Add(new("Bug tracker", new FormattedText(new A(this.BugTrackerUrl, this.BugTrackerUrl).ToString(), TextFormat.Html)));
                if (!string.IsNullOrWhiteSpace(this.DocumentationUrl))
                    list.Add(new("Documentation", new FormattedText(new A(this.DocumentationUrl, this.DocumentationUrl).ToString(), TextFormat.Html)));
                if (!string.IsNullOrWhiteSpace(this.SourceCodeUrl))
                    list.Add(new("Source code", new FormattedText(new A(this.SourceCodeUrl, this.SourceCodeUrl).ToString(), TextFormat.Html)));
                if (!string.IsNullOrWhiteSpace(this.MailingListUrl))
                    list.Add(new("Mailing list", new FormattedText(new A(this.MailingListUrl, this.MailingListUrl).ToString(), TextFormat.Html)));
                if (!string.IsNullOrWhiteSpace(this.WikiUrl))
                    list.Add(new("Wiki", new FormattedText(new A(this.WikiUrl, this.WikiUrl).ToString(), TextFormat.Html)));

                return list;
            }
        }
        public IReadOnlyList<TitledItem<FormattedText>> DisplayBlocks => [];

        public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
        {
            value = null;

            var found = this.obj.TryGetProperty(name, out var element);
            // For strings this gives the plain value; for objects, arrays and numbers it gives
            // their JSON text.
            if (found)
                value = element.ToString();
            return found;
        }

        private IEnumerable<RubyGemPackageDependency> GetDependencies(string type)
        {
            // A missing or null dependencies object, or a missing or null list for the type,
            // yields no dependencies.
            if (!this.obj.TryGetProperty("dependencies", out var deps) || deps.ValueKind == JsonValueKind.Null)
                yield break;
            if (!deps.TryGetProperty(type, out var names) || names.ValueKind == JsonValueKind.Null)
                yield break;

            foreach (var elem in names.EnumerateArray())
            {
                var depName = elem.TryGetProperty("name", out var nameElem) ? nameElem.GetString() : null;
                var requirements = elem.TryGetProperty("requirements", out var reqElem) ? reqElem.GetString() : null;

                // Entries without a name are skipped, and a missing requirements string becomes
                // empty.
                if (!string.IsNullOrWhiteSpace(depName))
                    yield return new RubyGemPackageDependency(depName, requirements ?? string.Empty);
            }
        }

        private Dictionary<string, string>? GetMetadata()
        {
            if (!this.obj.TryGetProperty("metadata", out var dict) || dict.ValueKind == JsonValueKind.Null)
                return null;

            // A null metadata value becomes a null entry, a non-string value makes GetString
            // throw, and a repeated key makes ToDictionary throw.
            return dict.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!);
        }
    }
}

/*
 * Reads a Python package index over HTTP and adapts its answers to IPypiPackage objects. Name
 * lookups go from GetPackageAsync or GetPackagesAsync into GetProjectDetailsAsync. That method
 * tries the per-version warehouse JSON endpoint when a version is given. Otherwise it reads the
 * project's simple-index page, which is parsed as JSON or as HTML anchors depending on the
 * response content type, and keeps files whose version can be parsed from their names. Searches
 * with a query read one simple page, and searches without one read the RSS update feed. Three
 * nested classes wrap RSS items, warehouse file entries and simple-index files, and downloads
 * resolve each file's Url against its project's simple page.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Pypi;

public sealed partial class PypiConnector : Connector<PypiVersion>, IConnector<IPypiPackage, PypiConnector>
{
    public const string PyPiOrgUrl = "https://pypi.org/";

    public PypiConnector(Data.Tables.Connectors data) : base(data) { }
    public PypiConnector(string url) : base(url, FeedType.Pypi) { }

    /// <summary>
    /// This is a plain substring test on the normalized URL, so "pypi.org" anywhere in it,
    /// including in the path, counts as public.
    /// </summary>
    public override bool IsPublicRepository => this.ConnectorUrl.Contains("pypi.org");

    /// <summary>
    /// UTF-8 literals let TryGetProperty match the raw JSON bytes without first building a string
    /// for each property name.
    /// </summary>
    private static ReadOnlySpan<byte> ProjectsProperty => "projects"u8;
    private static ReadOnlySpan<byte> NameProperty => "name"u8;

    private string ConnectorUrl => string.Concat(base.ConnectorUrl.AsSpan().TrimEnd('/'), "/".AsSpan());
    private string SimpleApiUrl
    {
        get
        {
            var url = this.Config.PypiSimpleApi;
            if (string.IsNullOrWhiteSpace(url))
            {
                var result = this.ConnectorUrl;
                return result.EndsWith("simple/") ? result : result + "simple/";
            }

            string result2 = url.StartsWith("http:") || url.StartsWith("https:") ? url : $"{this.ConnectorUrl}{url.AsSpan().Trim('/')}";

            if (!result2.EndsWith('/'))
                result2 += "/";

            return result2;
        }
    }

    public static PypiConnector Create(string url, FeedType feedType) => new(url);
    public static PypiConnector Create(Data.Tables.Connectors data) => new(data);

    public async IAsyncEnumerable<string> GetSimpleProjectNamesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Buffering is switched off so a large project list is read while it arrives. The Accept
        // header prefers the JSON form and gives the HTML forms lower quality values.
        var request = await this.CreateWebRequestAsync(this.SimpleApiUrl).ConfigureAwait(false);
        request.AllowReadStreamBuffering = false;
        request.Accept = "application/vnd.pypi.simple.v1+json, application/vnd.pypi.simple.v1+html;q=0.2, text/html;q=0.01";
        using var response = await request.GetResponseAsync(cancellationToken).ConfigureAwait(false);
        using var contentStream = response.GetResponseStream();
        // Accepts the JSON media type exactly or followed by parameters after ';'. Any other type,
        // or no content type at all, is parsed as HTML anchors.
        if (response.ContentType == "application/vnd.pypi.simple.v1+json" || (response.ContentType?.StartsWith("application/vnd.pypi.simple.v1+json;") ?? false))
        {
            using var json = await JsonDocument.ParseAsync(contentStream, cancellationToken: cancellationToken).ConfigureAwait(false);
            // Unexpected shapes yield nothing rather than throw: the root must be an object
            // holding a "projects" array, and each entry needs a string "name" that passes
            // IsPackageIncluded.
            if (json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty(ProjectsProperty, out var projectsProperty) && projectsProperty.ValueKind == JsonValueKind.Array)
            {
                foreach (var projectElement in projectsProperty.EnumerateArray())
                {
                    if (projectElement.ValueKind == JsonValueKind.Object && projectElement.TryGetProperty(NameProperty, out var nameProperty) && nameProperty.ValueKind == JsonValueKind.String && this.IsPackageIncluded(nameProperty.GetString()))
                        yield return nameProperty.GetString();
                }
            }
        }
        else
        {
            // Wraps the unbuffered response in a 64 KB buffer for the anchor parser. Each anchor's
            // text, not its href, is taken as the project name.
            using var bfs = new BufferedStream(contentStream, 65536);
            foreach (var anchor in Pep503Parser.GetAnchors(bfs))
            {
                if (this.IsPackageIncluded(anchor.Content))
                    yield return anchor.Content;
            }
        }
    }
    /// <summary>
    /// The project name is appended exactly as given, with no normalization. A 404 returns null,
    /// and every other failure propagates. The HTML branch builds the same record type that the
    /// JSON branch deserializes, so callers see one shape.
    /// </summary>
    public async Task<SimplePypiProjectInfo?> GetSimpleProjectDetailAsync(string projectName, CancellationToken cancellationToken)
    {
        var request = await this.CreateWebRequestAsync(this.SimpleApiUrl + projectName + "/").ConfigureAwait(false);
        request.AllowReadStreamBuffering = false;
        request.Accept = "application/vnd.pypi.simple.v1+json, application/vnd.pypi.simple.v1+html;q=0.2, text/html;q=0.01";

        try
        {
            using var response = await request.GetResponseAsync(cancellationToken).ConfigureAwait(false);
            using var contentStream = response.GetResponseStream();
            if (response.ContentType == "application/vnd.pypi.simple.v1+json" || (response.ContentType?.StartsWith("application/vnd.pypi.simple.v1+json;") ?? false))
            {
                return await JsonSerializer.DeserializeAsync(contentStream, PypiJsonContext.Default.SimplePypiProjectInfo, cancellationToken).ConfigureAwait(false);
            }

            var files = new List<SimplePypiFileInfo>();
            foreach (var anchor in Pep503Parser.GetAnchors(contentStream))
            {
                var hashes = new Dictionary<string, string>();

                // PEP 503 uses URL hash fragments
                var href = anchor.Href;
                // The match starts at the first '#'. For "pkg-1.0.tar.gz#sha256=ab12" the href
                // becomes "pkg-1.0.tar.gz" and the hashes hold sha256 → "ab12". A '#' followed by
                // anything else is still cut from the href, but it adds no hash.
                var hashMatch = UrlHashRegex().Match(href);
                if (hashMatch.Success)
                {
                    href = anchor.Href[..hashMatch.Index];
                    if (hashMatch.Groups[1].Success && hashMatch.Groups[2].Success)
                        hashes.Add(hashMatch.Groups[1].Value, hashMatch.Groups[2].Value);
                }

                // Values the HTML form cannot carry are passed as null, and the anchor's yanked
                // text is kept unparsed.
                files.Add(new(anchor.Content, href, hashes, anchor.RequiresPython, null, null, null, anchor.Yanked));
            }

            // In the HTML case the returned name is the requested name, not one read from the
            // page.
            return new SimplePypiProjectInfo(projectName, [.. files]);
        }
        catch (WebException wex) when (wex.Response is HttpWebResponse response && response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public async IAsyncEnumerable<IPypiPackage> ListPackageUpdatesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The feed is loaded completely before iterating because C# forbids yield return inside a
        // try that has a catch. Any failure while fetching or parsing ends the sequence empty.
        XDocument rss;
        try
        {
            using var reader = await this.GetCachedTextReaderAsync(this.ConnectorUrl + "rss/updates.xml").ConfigureAwait(false);
            rss = await XDocument.LoadAsync(reader, LoadOptions.None, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            yield break;
        }

        foreach (var item in rss.Descendants("item"))
        {
            var titleEl = (string?)item.Element("title");
            if (string.IsNullOrWhiteSpace(titleEl))
                continue;

            // The title is split at its first space: "requests 2.31.0" gives name "requests" and
            // version "2.31.0". Titles with no space, and excluded names, are skipped.
            var titleParts = titleEl.Trim().Split(' ', 2);
            if (titleParts.Length != 2 || !this.IsPackageIncluded(titleParts[0]))
                continue;

            yield return new RssPackageMetadata(titleParts[0], titleParts[1], (string?)item.Element("description"), this);
        }
    }
    /// <summary>
    /// Each file entry in the per-version response becomes one package sharing the release's Info.
    /// Any exception, such as a 404, a network error or bad JSON, returns null.
    /// GetProjectDetailsAsync reads null as a signal to fall back to the simple index.
    /// </summary>
    public async Task<List<IPypiPackage>?> GetWarehouseProjectInfoAsync(string projectName, string version, CancellationToken cancellationToken)
    {
        try
        {
            var url = $"{this.ConnectorUrl}pypi/{projectName}/{version}/json";
            using var response = await this.GetCachedResponseAsync(url).ConfigureAwait(false);
            using var stream = response.GetContentStream();
            var projectResponse = await JsonSerializer.DeserializeAsync(stream, WarehouseJsonContext.Default.WarehouseProjectResponse, cancellationToken).ConfigureAwait(false);
            return projectResponse?.Urls.Select(u => new WarehousePackageMetadata(projectResponse.Info, u, this)).ToList<IPypiPackage>();
        }
        catch
        {
        }

        return null;
    }
    /// <summary>
    /// Returns the release keys of the whole-project JSON. It gives null on any failure, when the
    /// body deserializes to null, or when Releases is absent.
    /// </summary>
    public async Task<List<string>?> GetWarehouseReleasesAsync(string projectName, CancellationToken cancellationToken)
    {
        try
        {
            string url = this.ConnectorUrl + "pypi/" + projectName + "/json";
            using var response = await this.GetCachedResponseAsync(url, cancellationToken);
            using var stream = response.GetContentStream();
            var projectResponse = await JsonSerializer.DeserializeAsync(stream, WarehouseJsonContext.Default.WarehouseProjectResponse, cancellationToken);
            return projectResponse?.Releases?.Select(r => r.Key).ToList();
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// With a version, a non-null warehouse list ends the search even when it is empty. Without a
    /// version, or when the warehouse lookup fails, the simple index is used. Files whose version
    /// cannot be parsed are dropped, and a given version must match exactly as a string, so "1.0"
    /// does not select "1.0.0".
    /// </summary>
    private async IAsyncEnumerable<IPypiPackage> GetProjectDetailsAsync(string projectName, string? version, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(version))
        {
            if (await this.GetWarehouseProjectInfoAsync(projectName, version, cancellationToken).ConfigureAwait(false) is { } list)
            {
                foreach (var package in list)
                    yield return package;

                yield break;
            }
        }

        if (await this.GetSimpleProjectDetailAsync(projectName, cancellationToken).ConfigureAwait(false) is { } simpleResp)
        {
            foreach (var file in simpleResp.Files)
            {
                if (!TryGetVersion(simpleResp.Name, file.Filename, out var fileVersion)
                    || (!string.IsNullOrEmpty(version) && fileVersion != version))
                {
                    continue;
                }

                // Uses the name from the simple response, which in the JSON case is whatever the
                // server reports.
                yield return new SimpleSnakePackageMetadata(simpleResp.Name, fileVersion, file, this);
            }
        }
    }

    public Task<Stream?> DownloadPackageAsync(IPypiPackage package, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);

        // Excluded packages return null without making any request.
        if (!this.IsPackageIncluded(package.Name))
            return Task.FromResult<Stream?>(null);

        // here, we need to normalize the names to avoid making invalid URLs.
        var baseUrl = new Uri(this.SimpleApiUrl + PypiFeed.NormalizeName(package.Name) + "/");
        var fileUrl = new Uri(baseUrl, package.Url);

        return this.DownloadPackageFromUrlAsync(fileUrl.ToString(), cancellationToken);
    }

    /// <summary>
    /// Lists every file for the name and version and returns the first whose FileName equals the
    /// "file" qualifier, ignoring case. If none matches, it returns null.
    /// </summary>
    public async Task<IPypiPackage?> GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken = default)
    {
        var packages = this.GetPackagesAsync(purl.Name, purl.Version, cancellationToken).ConfigureAwait(false);
        await foreach (var pkg in packages)
        {
            if (string.Equals(pkg.FileName, purl.Qualifier["file"], StringComparison.OrdinalIgnoreCase))
                return pkg;
        }

        return null;
    }

    public async IAsyncEnumerable<IPypiPackage> GetPackagesAsync(
        PackageNameId name,
        string? version = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // In an async iterator this check runs on the first MoveNextAsync, not when the method is
        // called.
        ArgumentNullException.ThrowIfNull(name);

        await foreach (var pkg in this.GetProjectDetailsAsync(name.Name, version, cancellationToken).ConfigureAwait(false))
            yield return pkg;
    }

    public async IAsyncEnumerable<IPypiPackage> SearchPackagesAsync(string? query = null, int? maxCount = null, int? skip = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A non-empty query is treated as an exact project name, not a substring. Its simple page
        // is listed, and the query is used as the name when parsing versions.
        if (!string.IsNullOrEmpty(query))
        {
            var simpleResp = await this.GetSimpleProjectDetailAsync(query, cancellationToken).ConfigureAwait(false);
            if (simpleResp != null)
            {
                foreach (var file in simpleResp.Files)
                {
                    if (!TryGetVersion(query, file.Filename, out var version))
                        continue;

                    yield return new SimpleSnakePackageMetadata(query, version, file, this);
                }
            }
        }
        else
        {
            // With no query, recent updates from the RSS feed are returned instead.
            await foreach (var pkg in this.ListPackageUpdatesAsync(cancellationToken).ConfigureAwait(false))
                yield return pkg;
        }
    }

    internal async Task<Stream?> DownloadPackageFromUrlAsync(string url, CancellationToken cancellationToken = default)
    {
        var request = await this.CreateWebRequestAsync(url).ConfigureAwait(false);
        // Decompression is off so the bytes match the served archive and its published hashes.
        request.AutomaticDecompression = DecompressionMethods.None;
        request.AllowReadStreamBuffering = false;

        HttpWebResponse? response = null;
        try
        {
            response = await request.GetResponseAsync(cancellationToken).ConfigureAwait(false);
            // The returned stream also owns the response, so disposing the stream releases the
            // connection.
            return new Privobex.IO.DisposingStream(response.GetResponseStream(), response);
        }
        catch (Exception ex)
        {
            // A 404 yields null. Any other exception is rethrown after disposing a response, which
            // exists only when the failure came after GetResponseAsync returned.
            bool isNotFound = ex is WebException { Response: HttpWebResponse { StatusCode: HttpStatusCode.NotFound } };
            response?.Dispose();
            if (isNotFound)
                return null;

            throw;
        }
    }

    private static bool TryGetVersion(string packageName, string fileName, [MaybeNullWhen(false)] out string version)
    {
        // Wheel names are split on '-', and the second field is the version whatever the package
        // name: "requests-2.31.0-py3-none-any.whl" gives "2.31.0".
        if (fileName.EndsWith(".whl", StringComparison.OrdinalIgnoreCase))
        {
            var nameParts = fileName.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (nameParts.Length >= 2)
            {
                version = nameParts[1];
                return true;
            }
        }
        else if (fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            // When the file starts with the package name and '-' (ignoring case), the name and
            // suffix are cut off: "my-pkg" with "my-pkg-1.0.tar.gz" gives "1.0". A file named
            // "my-pkg-.tar.gz" gives an empty version and still returns true.
            if (fileName.StartsWith(packageName + "-", StringComparison.OrdinalIgnoreCase))
            {
                var withoutName = fileName[(packageName.Length + 1)..];
                var suffix = ".tar.gz";
                version = withoutName[..^suffix.Length];
                return true;
            }

            // Otherwise the split happens only at the first '-': "my_pkg-1.0.tar.gz" gives "1.0",
            // and "other-name-1.0.tar.gz" gives "name-1.0".
            var nameParts = fileName[..^".tar.gz".Length].Split('-', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (nameParts.Length >= 2)
            {
                version = nameParts[1];
                return true;
            }
        }
        else if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // Same two-step rule as .tar.gz, applied to .zip files.
            if (fileName.StartsWith(packageName + "-", StringComparison.OrdinalIgnoreCase))
            {
                var withoutName = fileName[(packageName.Length + 1)..];
                var suffix = ".zip";
                version = withoutName[..^suffix.Length];
                return true;
            }

            var nameParts = fileName[..^".zip".Length].Split('-', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (nameParts.Length >= 2)
            {
                version = nameParts[1];
                return true;
            }
        }
        else
        {
            // Other extensions take the first run that follows a '-' and begins with digits and a
            // dot. "pkg-1.2-py3.8.egg" gives "1.2", but "pkg-1.2.tar.bz2" gives "1.2.tar.bz2"
            // because the extension contains no '-'.
            var versionMatch = VersionFileNameRegex().Match(fileName);
            if (versionMatch.Success)
            {
                version = versionMatch.Value;
                return true;
            }
        }

        version = null;
        return false;
    }

    /// <summary>
    /// ExplicitCapture keeps the outer parentheses from capturing, so groups 1 and 2 refer only to
    /// the named algorithm and hex digest.
    /// </summary>
    [GeneratedRegex(@"#((?<1>[^=]+)=(?<2>[0-9a-fA-F]+))?", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex UrlHashRegex();
    /// <summary>
    /// The lookbehind requires a '-' right before the digits, so digits inside the project name do
    /// not start a match.
    /// </summary>
    [GeneratedRegex(@"(?<=-)[0-9]+\.[^\-]+", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex VersionFileNameRegex();

    /// <summary>
    /// The feed supplies only name, version and description, so file-level members are empty or
    /// null. FileName is composed as name-version.whl, e.g. "requests-2.31.0.whl", not read from
    /// the index.
    /// </summary>
    private sealed class RssPackageMetadata(string name, string version, string? description, PypiConnector connector) : RemotePackage(connector), IPypiPackage
    {
        public string? RequiresPython => null;
        public Dictionary<string, string?>? Hashes => null;
        public string Url => string.Empty;
        public string PossiblyNonnormalizedName => name;
        public string? Yanked => null;
        public long? Size => null;
        public PackageLicenseDeclaration LicenseDeclaration => new PackageLicenseDeclaration.None();
        public DateTime? Published => null;
        public IReadOnlyCollection<DisplayableDependencyGroup> DependencyGroups => [];
        public IReadOnlyList<TitledItem<FormattedText>> DisplayProperties => [];
        public string FileName => name + "-" + version + ".whl";
        /// <summary>
        /// The name is normalized here, and the file name is escaped before it goes into the
        /// qualifier.
        /// </summary>
        public override PackageVersionId PUrl => new(new PackageNameId("pypi", PypiFeed.NormalizeName(name)), version, "file=" + Uri.EscapeDataString(this.FileName));
        public override FormattedText Description => new(description, TextFormat.Text);
        public override string? Summary => description;
        public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
        {
            value = null;
            return false;
        }
    }
    private sealed class WarehousePackageMetadata(WarehouseProjectInfo project, WarehouseFileInfo file, PypiConnector connector) : RemotePackage(connector), IPypiPackage
    {
        public override PackageVersionId PUrl => new(new PackageNameId("pypi", project.Name), project.Version, "file=" + Uri.EscapeDataString(file.Filename));
        public string? RequiresPython => file.RequiresPython;
        public Dictionary<string, string?>? Hashes => file.Hashes;
        public string Url => file.Url;
        public string PossiblyNonnormalizedName => project.Name;
        /// <summary>
        /// Non-null only for yanked files; those files also report Listed as false.
        /// </summary>
        public string? Yanked => file.Yanked ? AH.CoalesceString(file.YankedReason, "true") : null;
        public long? Size => file.Size;
        public PackageLicenseDeclaration LicenseDeclaration
        {
            get
            {
                if (!string.IsNullOrEmpty(project.LicenseExpression))
                    return new PackageLicenseDeclaration.Spdx([project.LicenseExpression]);

                if (!string.IsNullOrEmpty(project.LicenseFiles?.FirstOrDefault()))
                    return new PackageLicenseDeclaration.File(project.LicenseFiles?.FirstOrDefault() ?? string.Empty);

                return LicenseClassifierMapper.GetPyPiLicenseDeclaration(project.Classifiers ?? [], project.License);
            }
        }
        public DateTime? Published => file.UploadTime;
        public IReadOnlyCollection<DisplayableDependencyGroup> DependencyGroups
        {
            get
            {
                // Every RequiresDist entry becomes one Dependency, inside a single group named
                // after the package.
                if (project.RequiresDist == null)
                    return [];

                return
                [
                    new DisplayableDependencyGroup(this.Name, project.RequiresDist.Select(d => new Dependency(d)))
                ];

            }
        }

        public override FormattedText Description => new(project.Description, TextFormat.Markdown);
        /// <summary>
        /// Hash keys are lowercase algorithm names. A missing key or a null Hashes map gives null,
        /// and a non-hex value makes Convert.FromHexString throw FormatException.
        /// </summary>
        public override byte[] MD5 => this.GetHash("md5");
        public override byte[] SHA1 => this.GetHash("sha1");
        public override byte[] SHA256 => this.GetHash("sha256");
        public override byte[] SHA512 => this.GetHash("sha512");
        public override bool Listed => !file.Yanked;
        public override string? Summary => project.Summary;
        public IReadOnlyList<TitledItem<FormattedText>> DisplayProperties
        {
            get
            {
                var list = new List<TitledItem<FormattedText>>(3);

                if (!string.IsNullOrWhiteSpace(project.Author))
                    list.Add(new TitledItem<FormattedText>("Author", new FormattedText(project.Author, TextFormat.Text)));
                if (!string.IsNullOrWhiteSpace(project.Maintainer))
                    list.Add(new TitledItem<FormattedText>("Maintainer", new FormattedText(project.Maintainer, TextFormat.Text)));

                return list;
            }
        }
        public string FileName => file.Filename;

        public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
        {
            value = null;
            return false;
        }

        private byte[]? GetHash(string name) => file.Hashes != null && file.Hashes.TryGetValue(name, out var value) ? Convert.FromHexString(value) : null;
        private sealed class Dependency : IDisplayableDependency
        {
            public Dependency(string s)
            {
                // Splits at the first space: "requests (>=2.0)" gives name "requests" and version
                // "(>=2.0)". "idna>=2" has no space, so the whole string is the name and the
                // version is empty.
                var parts = s.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                this.DisplayName = parts[0];
                if (parts.Length == 2)
                    this.DisplayVersion = parts[1];
                else
                    this.DisplayVersion = string.Empty;
            }

            public string DisplayName { get; }
            public string DisplayVersion { get; }
        }
    }
    /// <summary>
    /// Wraps one simple-index file. The name is used as passed, and PUrl puts the file name into
    /// the qualifier unescaped.
    /// </summary>
    private sealed class SimpleSnakePackageMetadata(string name, string version, SimplePypiFileInfo file, PypiConnector connector) : RemotePackage(connector), IPypiPackage
    {
        public override PackageVersionId PUrl => new(new PackageNameId("pypi", name), version, "file=" + file.Filename);
        public long? Size => file.Size;
        public PackageLicenseDeclaration LicenseDeclaration => new PackageLicenseDeclaration.None();
        public DateTime? Published => file.UploadTime;
        public string FileName => file.Filename;
        public override bool Listed
        {
            get
            {
                // A null or empty yanked value means listed, and the text "false" in any case also
                // means listed. Any other text, such as "true" or a reason, means unlisted.
                if (!string.IsNullOrEmpty(file.Yanked?.ToString()))
                    return file.Yanked?.ToString()?.Equals("false", StringComparison.OrdinalIgnoreCase) ?? false;
                else
                    return true;

            }
        }
        public override byte[]? MD5 => this.GetHash("md5");
        public override byte[]? SHA1 => this.GetHash("sha1");
        public override byte[]? SHA256 => this.GetHash("sha256");
        public override byte[]? SHA512 => this.GetHash("sha512");
        public string? RequiresPython => file.RequiresPython;
        /// <summary>
        /// A missing value is read as false.
        /// </summary>
        public bool DistInfoMetadata => file.DistInfoMetadata.GetValueOrDefault();
        public Dictionary<string, string?>? Hashes => file.Hashes;
        public string Url => file.Url;
        public IReadOnlyCollection<DisplayableDependencyGroup> DependencyGroups => [];
        public IReadOnlyList<TitledItem<FormattedText>> DisplayProperties => [];
        public string PossiblyNonnormalizedName => this.Name;
        /// <summary>
        /// Gives the yanked text in lower case, or null when the file carries none.
        /// </summary>
        public string? Yanked => file.Yanked?.ToString()?.ToLowerInvariant();

        public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
        {
            value = null;
            return false;
        }
        private byte[]? GetHash(string name) => file.Hashes != null && file.Hashes.TryGetValue(name, out var value) ? Convert.FromHexString(value) : null;
    }
}

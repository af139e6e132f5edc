/*
 * Keeps a local, cached copy of a CRAN-style repository's PACKAGES index and answers package
 * lookups, listings, searches and downloads from it. Each lookup first refreshes the index for a
 * repository path, fetching the gzipped PACKAGES file with conditional headers so that unchanged
 * indexes cost only a 304 reply. Parsed stanzas go into the shared index file, and the query
 * methods read them back and wrap each one as a RemotePackage. Refreshes run under the index's
 * exclusive lock, and downloads go straight to the remote URL built from a package's path, name,
 * version and extension.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Cran;

public sealed class CranConnector : Connector<CranVersion>, IConnector<ICranPackage, CranConnector>, ILocalIndexFileConnector
{
    public CranConnector(Privobex.ProGet.Data.Tables.Connectors data) : base(data) { }
    public CranConnector(string url) : base(url, FeedType.Cran) { }

    /// <summary>
    /// Minimum age of a fetched index before it is re-checked: the configured minute count if set,
    /// otherwise 60 minutes for a public repository and 10 minutes for any other.
    /// </summary>
    public TimeSpan MinUpdateTime => this.Config.CondaMinCachePeriod.HasValue
        ? new TimeSpan(0, this.Config.CondaMinCachePeriod.GetValueOrDefault(), 0)
        : new TimeSpan(0, this.IsPublicRepository ? 60 : 10, 0);

    public const string RProjectUrl = "https://cran.r-project.org/";

    public override bool SupportsMetadataCaching => false;

    static CranConnector IConnector<ICranPackage, CranConnector>.Create(string url, FeedType feedType) => new CranConnector(url);
    static CranConnector IConnector<ICranPackage, CranConnector>.Create(Privobex.ProGet.Data.Tables.Connectors data) => new CranConnector(data);

    /// <summary>
    /// Refreshes the requested path and every path already known to the index, putting the
    /// requested one first when it is new. If the exclusive lock cannot be taken, nothing is
    /// refreshed and the method returns normally.
    /// </summary>
    public async Task UpdateIndexAsync(string path, CancellationToken cancellationToken = default)
    {
        using var index = this.GetIndex();

        if (index.RequestExclusiveLock("Updating indexes from " + this.ConnectorUrl))
        {
            var paths = index.GetPaths().ToList();
            if (!paths.Any(p => p.Path == path))
                paths.Insert(0, new CranIndexPath(path, null, null, null));

            foreach (var p in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();

                index.UpdateStatus("Updating " + p.Path + " index");
                await this.UpdateIndexAsync(index, p);
            }

            // The lock is released only after every path has been processed.
            index.ReleaseExclusiveLock(true);
        }
    }
    private async Task UpdateIndexAsync(IndexedCranIndex index, CranIndexPath path)
    {
        // Throttles refreshes: with a 10 minute period, a path fetched 4 minutes ago is skipped
        // without any request.
        if (path.Fetched is not null && (DateTime.UtcNow.Subtract(path.Fetched.GetValueOrDefault()) < MinUpdateTime))
            return;

        if (!index.RequestExclusiveLock("Updating " + path.Path + " index..."))
            return;

        var request = await this.CreateWebRequestAsync(this.ResolveUrl(path.Path + "/PACKAGES.gz")).ConfigureAwait(false);
        request.AllowReadStreamBuffering = false;

        // The stored ETag and Last-Modified values let the server answer 304 when the index has
        // not changed since the last fetch.
        if (!string.IsNullOrEmpty(path.ETag))
            request.Headers[HttpRequestHeader.IfNoneMatch] = path.ETag;

        if (path.Modified is not null)
            request.IfModifiedSince = path.Modified.GetValueOrDefault();

        using var response = await CranConnector.GetResponseWith304Or404Async(request).ConfigureAwait(false);

        // Only the fetch date moves forward, which restarts the MinUpdateTime window while the
        // stored stanzas stay as they are.
        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            index.SetLastFetchDate(path.Path);
            return;
        }

        var etag = response.Headers["ETag"];
        // Modified stays null when the server sends no Last-Modified header, so the next request
        // carries no If-Modified-Since.
        DateTime? modified = string.IsNullOrEmpty(response.Headers[HttpRequestHeader.LastModified]) ? null : response.LastModified.ToUniversalTime();

        path = path with { ETag = etag, Modified = modified };

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // A missing PACKAGES.gz empties that path's entries but still saves the new ETag and
            // Modified values.
            index.Update([], path);
        }
        else
        {
            using var responseStream = response.GetResponseStream();
            using var stream = new GZipStream(responseStream, CompressionMode.Decompress);
            // ReadPackageStanzas is lazy, so both streams must stay open until Update has consumed
            // every stanza; the using scopes end after this call.
            index.Update(ReadPackageStanzas(stream), path);
        }

        index.SetLastFetchDate(path.Path);
    }
    public async IAsyncEnumerable<CranPackageStanza> GetPackageIndexAsync(string path)
    {
        await this.UpdateIndexAsync(path);

        using var index = this.GetIndex();
        foreach (var stanza in index.GetStanzas(path))
            yield return stanza;
    }

    private IndexedCranIndex GetIndex() => CachedIndexFileMan.OpenIndexFile<CranConnector, IndexedCranIndex>(this);

    /// <summary>
    /// HttpWebRequest reports non-success codes by throwing WebException. For 404 and 304 the
    /// response from the exception is returned so callers can branch on StatusCode; any other
    /// failure propagates.
    /// </summary>
    private static async Task<HttpWebResponse> GetResponseWith304Or404Async(HttpWebRequest request)
    {
        try
        {
            var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
            return response;
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse response && response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NotModified)
        {
            return response;
        }
    }

    /// <summary>
    /// Decompression is turned off so the package archive is returned byte for byte, wrapped in a
    /// PositionStream given the response's ContentLength. A 404 gives null; other failures throw.
    /// </summary>
    public async Task<Stream?> DownloadPackageAsync(ICranPackage package, CancellationToken cancellationToken)
    {
        var request = (await this.CreateWebRequestAsync(this.ResolveUrl($"{package.Path}/{package.Name}_{package.Version}.{package.Extension}")).ConfigureAwait(false));
        request.AutomaticDecompression = DecompressionMethods.None;

        try
        {
            var wr = await request.GetResponseAsync().ConfigureAwait(false);
            return new Privobex.IO.PositionStream(wr.GetResponseStream(), wr.ContentLength);
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse r && r.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }
    async Task<ICranPackage?> IConnector<ICranPackage, CranConnector>.GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        // Missing purl qualifiers fall back to the source path and the tar.gz extension.
        var path = AH.CoalesceString(purl.Qualifier["path"], "src/contrib");
        var ext = AH.CoalesceString(purl.Qualifier["ext"], "tar.gz");

        await UpdateIndexAsync(path, cancellationToken);
        using var index = GetIndex();
        var stanza = index.GetStanza(path, purl.Name.Name, purl.Version);
        if (stanza is not null)
        {
            var data = DebianControlHelper.Read(stanza.Control);
            return new RemotePackage(this, data, path, ext);
        }

        return null;
    }
    /// <summary>
    /// Only src/contrib is refreshed, but the lookup covers stanzas from every path held in the
    /// index, with each package's extension guessed from its path.
    /// </summary>
    public async IAsyncEnumerable<ICranPackage> GetPackagesAsync(PackageNameId name, string? version = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await this.UpdateIndexAsync("src/contrib", cancellationToken);
        using var index = this.GetIndex();
        foreach (var (path, stanza) in index.GetAllStanzas(name.Name, AH.NullIf(version, string.Empty)))
        {
            var data = DebianControlHelper.Read(stanza.Control);
            yield return new RemotePackage(this, data, path, GetBestGuessExtension(path));
        }
    }
    /// <summary>
    /// Example: "bin/windows/contrib/4.3" gives "zip", "bin/macosx/..." has no "/macos/" segment
    /// and gives "tar.gz", and "src/contrib" gives "tar.gz".
    /// </summary>
    private static string GetBestGuessExtension(string path)
    {
        if (path.Contains("/windows/"))
            return "zip";
        else if (path.Contains("/macos/"))
            return "tgz";
        else
            return "tar.gz";
    }

    /// <summary>
    /// Results are built with RemotePackage's defaults, so every search hit is reported under
    /// src/contrib with a tar.gz extension whatever path its stanza came from.
    /// </summary>
    async IAsyncEnumerable<ICranPackage> IConnector<ICranPackage, CranConnector>.SearchPackagesAsync(string? query, int? maxCount, int? skip, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await this.UpdateIndexAsync("src/contrib", cancellationToken);
        using var index = this.GetIndex();
        foreach (var stanza in index.SearchStanzas(query, maxCount, skip))
        {
            var data = DebianControlHelper.Read(stanza.Control);
            yield return new RemotePackage(this, data);
        }
    }

    Task ILocalIndexFileConnector.UpdateIndexAsync(CancellationToken cancellationToken) => this.UpdateIndexAsync("src/contrib", cancellationToken);

    /// <summary>
    /// Package view over one index stanza; the parsed control fields serve as both the manifest
    /// source and the raw Data dictionary.
    /// </summary>
    private sealed class RemotePackage : Connector<CranVersion>.RemotePackage, ICranPackage
    {
        public RemotePackage(CranConnector connector, Dictionary<string, string> data, string path = "src/contrib", string extension = "tar.gz") : base(connector)
        {
            this.Path = path;
            this.Extension = extension;
            this.Manifest = new CranPackageManifest(data, path, extension);
            this.Data = data;
        }


        public string Path { get; }
        public string Extension { get; }
        public CranPackageManifest Manifest { get; }
        /// <summary>
        /// Size and Published always return null.
        /// </summary>
        public long? Size => null;
        public PackageLicenseDeclaration? LicenseDeclaration => this.Manifest.LicenseDeclaration;
        public DateTime? Published => null;
        /// <summary>
        /// Example: Name "abc", Version "1.2" and the defaults give "abc_1.2.tar.gz" here and
        /// "src/contrib/abc_1.2.tar.gz" as DownloadUrl, the same relative form DownloadPackageAsync
        /// resolves.
        /// </summary>
        public string FileName => $"{this.Name}_{this.Version}.{this.Extension}";
        public string DownloadUrl => $"{this.Path}/{this.Name}_{this.Version}.{this.Extension}";
        public override PackageVersionId PUrl => this.Manifest.PUrl;
        public override string? Summary => this.Data.GetValueOrDefault("Title");
        public override FormattedText? Description
        {
            get
            {
                if (!this.Data.TryGetValue("Description", out var d))
                    return null;

                // The Description field is passed on as plain text, without markup.
                return new FormattedText(d, TextFormat.Text);
            }
        }
        public Dictionary<string, string> Data { get; }

        public bool TryGetProperty(string name, [MaybeNullWhen(returnValue: false)] out object? value) => this.Manifest.TryGetProperty(name, out value);
    }

    /// <summary>
    /// Splits the decompressed PACKAGES text into control stanzas and yields only those with both a
    /// Package and a Version field, silently skipping the rest. The version is parsed on the spot,
    /// so a malformed version string surfaces as an exception while the caller is enumerating.
    /// </summary>
    internal static IEnumerable<CranPackageStanza> ReadPackageStanzas(Stream stream)
    {
        foreach (var stanza in DebianControlHelper.GetStanzas(stream, 131072))
        {
            if (DebianControlHelper.TryFindField(stanza.Span, DebianControlHelper.PackageField, out string? name)
                && DebianControlHelper.TryFindField(stanza.Span, DebianControlHelper.VersionField, out string? versionString))
            {
                yield return new CranPackageStanza(name, PackageVersion<CranVersion>.Parse(versionString, null), stanza);
            }
        }
    }
}

/*
 * Serves package lookups and downloads for a remote APK repository that is indexed locally. Every
 * lookup opens a SQLite index file kept for this connector, and then refreshes it from the remote
 * APKINDEX.tar.gz using conditional request headers. Only after that does it query the index and
 * wrap each record in a RemotePackage. If the refresh fails for any reason other than a
 * not-modified reply, the index is closed and the lookup fails. Downloads bypass the index and
 * fetch the package file straight from a URL built from the name and version.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Packages;
using ICSharpCode.SharpZipLib.Tar;

namespace Privobex.ProGet.Feeds.Apk;

public sealed class ApkConnector : Connector<ApkVersion>, IConnector<IApkPackage, ApkConnector>
{
    public ApkConnector(Data.Tables.Connectors data) : base(data) { }
    public ApkConnector(string url) : base(url, FeedType.Apk) { }

    public async IAsyncEnumerable<IApkPackage> GetPackageAsync(string name)
    {
        // In an async iterator the using keeps the index open until enumeration finishes or the
        // enumerator is disposed, so the index stays open across the yields.
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);
        foreach (var package in index.GetPackages(name))
            yield return new RemotePackage(this, package);
    }

    public async IAsyncEnumerable<IApkPackage> GetPackageAsync(string name, PackageVersion<ApkVersion> version)
    {
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);
        foreach (var package in index.GetPackages(name, version.ToString()))
            yield return new RemotePackage(this, package);
    }
    public async Task<IApkPackage?> GetPackageAsync(string name, PackageVersion<ApkVersion> version, string arch)
    {
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);

        // The version is passed as its string form to match the index records, and the
        // architecture narrows the match to one entry.
        var package = index.GetPackage(name, version.ToString(), arch);
        return package != null ? new RemotePackage(this, package) : null;
    }
    public async Task<IApkPackage?> GetPackageFromFileNameAsync(string? arch, string fileName)
    {
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);

        var package = index.GetPackageFromFileName(arch, fileName);
        return package != null ? new RemotePackage(this, package) : null;
    }

    public async IAsyncEnumerable<IApkPackage> SearchPackagesAsync(string? searchTerm, int maxResults)
    {
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);
        foreach (var package in index.SearchPackages(searchTerm, maxResults))
            yield return new RemotePackage(this, package);
    }

    public async Task<Stream?> DownloadPackageAsync(IApkPackage package, CancellationToken cancellationToken = default)
    {
        // The URL is the escaped name, a dash, the escaped version and ".apk", so "zlib" at
        // "1.3-r0" requests "zlib-1.3-r0.apk"; the architecture plays no part in it.
        var request = await this.CreateWebRequestAsync(this.ResolveUrl(Uri.EscapeDataString(package.Name) + "-" + Uri.EscapeDataString(package.Version.ToString()) + ".apk")).ConfigureAwait(false);
        // Buffering and automatic decompression are switched off so the raw package bytes stream
        // through unchanged.
        request.AllowReadStreamBuffering = false;
        request.AutomaticDecompression = DecompressionMethods.None;

        try
        {
            // The response is not disposed here; the caller owns the returned stream and must
            // dispose it.
            var response = await request.GetResponseAsync(cancellationToken).ConfigureAwait(false);
            return response.GetResponseStream();
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse { StatusCode: HttpStatusCode.NotFound })
        {
            return null;
        }
    }

    internal async IAsyncEnumerable<IndexedApkConnectorPackage> GetPackagesForArchAsync(string arch)
    {
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);
        foreach (var package in index.GetPackagesForArch(arch))
            yield return package;
    }

    private async Task UpdateIndexAsync(ApkConnectorIndex localIndex)
    {
        var request = (await this.CreateWebRequestAsync(this.ResolveUrl("APKINDEX.tar.gz")).ConfigureAwait(false));

        request.AllowReadStreamBuffering = false;
        request.AutomaticDecompression = DecompressionMethods.None;

        // The stored validators make the request conditional, so an unchanged remote index costs a
        // 304 instead of a full download.
        if (!string.IsNullOrEmpty(localIndex.ETag))
            request.Headers.Add(HttpRequestHeader.IfNoneMatch, localIndex.ETag);
        if (!string.IsNullOrEmpty(localIndex.LastModified))
            request.Headers.Add(HttpRequestHeader.IfModifiedSince, localIndex.LastModified);

        try
        {
            using var response = await request.GetResponseAsync().ConfigureAwait(false);

            // The response is gunzipped by hand because automatic decompression is off, and the
            // result is then read as a tar archive.
            using var respStream = new BufferedStream(new GZipStream(response.GetResponseStream()!, CompressionMode.Decompress));
            using var tarStream = new TarInputStream(respStream, Privobex.PrivobexLib.UTF8Encoding);

            // Entries are skipped until the one named APKINDEX. If the archive has none, the local
            // index and its validators stay as they were.
            while (true)
            {
                var entry = tarStream.GetNextEntry();
                if (entry == null)
                    break;

                if (entry.Name == "APKINDEX")
                {
                    // The new ETag and Last-Modified values are stored together with the parsed
                    // records, so the next refresh can be conditional on them.
                    localIndex.Update(ApkIndexReader.Read(tarStream), response.Headers[HttpResponseHeader.ETag], response.Headers[HttpResponseHeader.LastModified]);
                    break;
                }
            }
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse { StatusCode: HttpStatusCode.NotModified })
        {
            return;
        }
    }

    private ApkConnectorIndex GetIndex()
    {
        // Each connector gets its own directory, "C" followed by its id, so connector 7 uses
        // "C7/index.sqlite3".
        var indexPath = Path.Combine(ProGetConfig.Storage.ApkPackagesLibrary, "C" + this.ConnectorId, "index.sqlite3");
        return ApkConnectorIndex.Open(indexPath, this);
    }
    private async Task<ApkConnectorIndex> GetAndUpdateIndexAsync()
    {
        var index = this.GetIndex();
        try
        {
            await this.UpdateIndexAsync(index).ConfigureAwait(false);
            return index;
        }
        catch
        {
            index.Dispose();
            throw;
        }
    }

    /// <summary>
    /// When the package URL has no arch qualifier, the lookup uses "noarch".
    /// </summary>
    public Task<IApkPackage?> GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken = default)
        => this.GetPackageAsync(purl.Name.Name, PackageVersion<ApkVersion>.Parse(purl.Version, null), purl.Qualifier["arch"] ?? "noarch");
    public IAsyncEnumerable<IApkPackage> GetPackagesAsync(PackageNameId name, string? version = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(name);
        // A null or empty version lists every version of the name; otherwise only records matching
        // the parsed version are returned.
        return string.IsNullOrEmpty(version) ? this.GetPackageAsync(name.Name) : this.GetPackageAsync(name.Name, PackageVersion<ApkVersion>.Parse(version, default!));
    }
    public IAsyncEnumerable<IApkPackage> SearchPackagesAsync(string? query = null, int? maxCount = null, int? skip = null, CancellationToken cancellationToken = default)
        => this.SearchPackagesAsync(query, maxCount.GetValueOrDefault(int.MaxValue));

    public static ApkConnector Create(string? url, FeedType feedType) => new(url);
    public static ApkConnector Create(Data.Tables.Connectors data) => new(data);

    /// <summary>
    /// Wraps one index record, and parses its stored PkgInfo text into Manifest once, at
    /// construction.
    /// </summary>
    private sealed class RemotePackage(ApkConnector connector, IndexedApkConnectorPackage p) : Connector<ApkVersion>.RemotePackage(connector), IApkPackage
    {
        public override PackageVersion Version { get; } = p.Version;
        /// <summary>
        /// The arch qualifier is added only for a non-empty Arch, escaped, so "x86_64" gives
        /// "arch=x86_64".
        /// </summary>
        public override PackageVersionId PUrl => new(
            new PackageNameId(FeedType.Apk, p.Name, default, default),
            this.Version.ToString(),
            !string.IsNullOrEmpty(p.Arch) ? FormattableString.Invariant($"arch={Uri.EscapeDataString(p.Arch)}") : null,
            default
        );
        public PkgInfo Manifest { get; } = PkgInfo.LoadFromIndex(p.PkgInfo);
        /// <summary>
        /// ETag and Checksum both come from the "C" field, and an empty value becomes null.
        /// </summary>
        public string? ETag => AH.NullIf((string)this.Manifest["C"], string.Empty);
        /// <summary>
        /// When "S" is missing or not a whole number, the size is null.
        /// </summary>
        public long? Size => long.TryParse((string)this.Manifest["S"], out var s) ? s : null;
        public PackageLicenseDeclaration LicenseDeclaration => this.Manifest.LicenseDeclaration;
        /// <summary>
        /// builddate holds Unix seconds, so 86400 gives 1970-01-02 and a value that will not parse
        /// gives null.
        /// </summary>
        public DateTime? Published => long.TryParse((string)this.Manifest["builddate"], out var t) ? DateTime.UnixEpoch.AddSeconds(t) : null;
        public string? Checksum => AH.NullIf((string)this.Manifest["C"], string.Empty);

        public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value) => this.Manifest.TryGetProperty(name, out value);
    }
}

/*
 * Connects a feed to a remote Conan server over its v2 REST API, turning HTTP responses into
 * package metadata, revision lists, file names, search results and license declarations. A
 * single-package lookup sends a HEAD request to the package's download URL and reads size,
 * last-modified time and checksum headers into a private RemotePackage object, while downloads
 * stream the body back to the caller. The listing methods go through
 * GetCachedResponseWith404Async, so a 404 becomes an empty sequence while other errors still
 * throw; the latest-revision lookups call the cached fetch directly. License discovery chains two
 * calls: it finds the latest recipe revision, then fetches and parses that revision's
 * conanfile.py.
 */
using System.Net;
using System.Text.Json;
using Privobex.IO;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Conan;

public sealed class ConanConnector : Connector<ConanVersion>, IConnector<IConanPackage, ConanConnector>
{
    /// <summary>
    /// IsPublicRepository compares ConnectorUrl against this prefix, so any connector URL that
    /// begins with this string counts as public.
    /// </summary>
    public const string ConanCenterUrl = "https://center2.conan.io";

    /// <summary>
    /// Builds the connector from a stored Connectors record, while the url overload below always
    /// sets FeedType.Conan.
    /// </summary>
    public ConanConnector(Connectors data)
        : base(data) { }

    public ConanConnector(string url)
        : base(url, FeedType.Conan) { }

    public override bool IsPublicRepository => this.ConnectorUrl.StartsWith(ConanCenterUrl);

    /// <summary>
    /// Metadata-only package built from a HEAD response. It declares no license and exposes no
    /// extra properties, so TryGetProperty always reports false with a null value.
    /// </summary>
    private sealed class RemotePackage(
        PackageVersionId purl,
        long? size,
        DateTime? published,
        byte[]? md5,
        byte[]? sha1,
        byte[]? sha256,
        byte[]? sha512,
        ConanConnector connector
        ) : Connector<ConanVersion>.RemotePackage(connector), IConanPackage
    {
        public override PackageVersionId PUrl => purl;
        public override byte[]? MD5 { get; } = md5;
        public override byte[]? SHA1 { get; } = sha1;
        public override byte[]? SHA256 { get; } = sha256;
        public override byte[]? SHA512 { get; } = sha512;

        long? IPackageMetadata.Size => size;
        PackageLicenseDeclaration IPackageMetadata.LicenseDeclaration => new PackageLicenseDeclaration.None();
        DateTime? IPackageMetadata.Published => published;
        bool IPackageMetadata.TryGetProperty(string name, out object? value)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// The caller owns the returned stream. The response is not disposed here but is passed into
    /// DisposingStream together with its content stream. A 404 returns null, while any other
    /// WebException or failure propagates.
    /// </summary>
    async Task<Stream?> IConnector<IConanPackage, ConanConnector>.DownloadPackageAsync(IConanPackage package, CancellationToken cancellationToken)
    {
        try
        {
            var response = await this.GetDirectResponseAsync(this.ResolveUrl(package.DownloadUrl), cancellationToken).ConfigureAwait(false);
            return new DisposingStream(response.GetContentStream(), response);
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse { StatusCode: HttpStatusCode.NotFound })
        {
            return null;
        }
    }
    async Task<IConanPackage?> IConnector<IConanPackage, ConanConnector>.GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        try
        {
            var request = await this.CreateWebRequestAsync(this.ResolveUrl(IConanPackage.GetRelativeDownloadUrl(purl))).ConfigureAwait(false);
            // HEAD returns only the headers for the purl's relative download URL, so none of the
            // package body is transferred.
            request.Method = "HEAD";

            using var response = await request.GetResponseAsync(cancellationToken).ConfigureAwait(false);
            var size = AH.NullIf<long>(response.ContentLength, -1);
            DateTime? published = null;
            // The header is checked first so that a response without Last-Modified leaves
            // published null instead of taking LastModified's value. When the header is present,
            // its time is converted to UTC.
            if (response.Headers[HttpRequestHeader.LastModified] != null)
                published = response.LastModified.ToUniversalTime();

            // Decodes a hex checksum header into bytes; for example, a 40-character
            // X-Checksum-Sha1 value becomes 20 bytes. A missing or empty header gives null, and
            // malformed hex throws into the catch below.
            byte[]? getHashHeader(string header)
            {
                var val = response.Headers[header];
                return string.IsNullOrEmpty(val) ? null : Convert.FromHexString(val);
            }

            var md5 = getHashHeader("X-Checksum-Md5");
            var sha1 = getHashHeader("X-Checksum-Sha1");
            var sha256 = getHashHeader("X-Checksum-Sha256");
            var sha512 = getHashHeader("X-Checksum-Sha512");

            return new RemotePackage(purl, size, published, md5, sha1, sha256, sha512, this);
        }
        catch
        {
            // Every failure, whether a 404, a network error or a malformed checksum header, is
            // reported the same way as a missing package.
            return null;
        }
    }
    /// <summary>
    /// Always yields an empty sequence, whatever the name and version.
    /// </summary>
    IAsyncEnumerable<IConanPackage> IConnector<IConanPackage, ConanConnector>.GetPackagesAsync(PackageNameId name, string? version, CancellationToken cancellationToken) => AsyncEnumerable.Empty<IConanPackage>();
    /// <summary>
    /// Always yields an empty sequence for any query, count or skip; recipe search goes through
    /// SearchRecipesAsync instead.
    /// </summary>
    IAsyncEnumerable<IConanPackage> IConnector<IConanPackage, ConanConnector>.SearchPackagesAsync(string query, int? maxCount, int? skip, CancellationToken cancellationToken) => AsyncEnumerable.Empty<IConanPackage>();

    /// <summary>
    /// Lists the revisions of one binary package under a given recipe revision. A 404 from the
    /// server ends the sequence without yielding anything.
    /// </summary>
    public async IAsyncEnumerable<ConanRevision> ListPackageRevisionsAsync(ConanPackageId id, string recipeRev, string packageId, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var response = await this.GetCachedResponseWith404Async(
            this.ResolveUrl($"v2/conans/{id:U}/revisions/{recipeRev}/packages/{packageId}/revisions"),
            cancellationToken
        ).ConfigureAwait(false);
        if (response == null)
            yield break;

        using var stream = response.GetContentStream();
        var result = await JsonSerializer.DeserializeAsync(stream, ConanJsonContext.Default.ConanRevisionListResponse, cancellationToken).ConfigureAwait(false);
        foreach (var revision in result!.Revisions!)
            yield return revision;
    }
    /// <summary>
    /// Unlike the list methods, this calls GetCachedResponseAsync directly, so a not-found response
    /// is not turned into null here. A null result comes only from deserializing the body.
    /// </summary>
    public async Task<ConanRevision?> GetLatestPackageRevisionAsync(ConanPackageId id, string recipeRev, string packageId, CancellationToken cancellationToken)
    {
        using var response = await this.GetCachedResponseAsync(
            this.ResolveUrl($"v2/conans/{id:U}/revisions/{recipeRev}/packages/{packageId}/latest"),
            cancellationToken
        ).ConfigureAwait(false);
        using var stream = response.GetContentStream();
        return await JsonSerializer.DeserializeAsync(stream, ConanJsonContext.Default.ConanRevision, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// GetPackageLicenseAsync relies on this lookup and treats a null result as having no license
    /// to read.
    /// </summary>
    public async Task<ConanRevision?> GetLatestRecipeRevisionAsync(ConanPackageId id, CancellationToken cancellationToken)
    {
        using var response = await this.GetCachedResponseAsync(
            this.ResolveUrl($"v2/conans/{id:U}/latest"),
            cancellationToken
        ).ConfigureAwait(false);
        using var stream = response.GetContentStream();
        return await JsonSerializer.DeserializeAsync(stream, ConanJsonContext.Default.ConanRevision, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Recipe-level counterpart of ListPackageRevisionsAsync, with the same 404-to-empty behavior.
    /// </summary>
    public async IAsyncEnumerable<ConanRevision> ListRecipeRevisionsAsync(ConanPackageId id, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var response = await this.GetCachedResponseWith404Async(
            this.ResolveUrl($"v2/conans/{id:U}/revisions"),
            cancellationToken
        ).ConfigureAwait(false);
        if (response == null)
            yield break;

        using var stream = response.GetContentStream();
        var result = await JsonSerializer.DeserializeAsync(stream, ConanJsonContext.Default.ConanRevisionListResponse, cancellationToken).ConfigureAwait(false);
        foreach (var revision in result!.Revisions!)
            yield return revision;
    }
    /// <summary>
    /// Yields the names of a recipe revision's files, taken from the property names of the
    /// top-level files object; the values are ignored. For {"files": {"conanfile.py": {},
    /// "conanmanifest.txt": {}}} it yields those two names, and a body without a files object
    /// yields nothing.
    /// </summary>
    public async IAsyncEnumerable<string> ListRecipeFilesAsync(ConanPackageId id, string recipeRev, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var response = await this.GetCachedResponseWith404Async(
            this.ResolveUrl($"v2/conans/{id:U}/revisions/{recipeRev}/files"),
            cancellationToken
        ).ConfigureAwait(false);
        if (response == null)
            yield break;

        using var stream = response.GetContentStream();
        using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (json.RootElement.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in files.EnumerateObject())
                yield return prop.Name;
        }
    }
    /// <summary>
    /// Uses the same file-name extraction as ListRecipeFilesAsync, applied to one specific package
    /// revision.
    /// </summary>
    public async IAsyncEnumerable<string> ListPackageFilesAsync(ConanPackageId id, string recipeRev, string packageId, string packageRev, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var response = await this.GetCachedResponseWith404Async(
            this.ResolveUrl($"v2/conans/{id:U}/revisions/{recipeRev}/packages/{packageId}/revisions/{packageRev}/files"),
            cancellationToken
        ).ConfigureAwait(false);
        if (response == null)
            yield break;

        using var stream = response.GetContentStream();
        using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (json.RootElement.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in files.EnumerateObject())
                yield return prop.Name;
        }
    }
    public async IAsyncEnumerable<ConanPackageId> SearchRecipesAsync(string query, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var response = await this.GetCachedResponseWith404Async(
            this.ResolveUrl("v2/conans/search?q=" + Uri.EscapeDataString(query ?? string.Empty)),
            cancellationToken
        ).ConfigureAwait(false);
        if (response == null)
            yield break;

        using var stream = response.GetContentStream();
        using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in results.EnumerateArray())
            {
                // ToString gives the text of each result element, which must parse as a
                // ConanPackageId.
                var text = el.ToString();
                ConanPackageId? pid = null;
                // The parse runs inside the try and the yield comes after it, because C# does not
                // allow yield return inside a try block that has a catch. Entries that fail to
                // parse are skipped without error.
                try
                {
                    pid = ConanPackageId.Parse(text.AsSpan());
                }
                catch
                {
                }
                if (pid != null)
                    yield return pid;
            }
        }
    }

    /// <summary>
    /// Reads the license from the latest recipe revision's conanfile.py. A missing revision, or any
    /// failure while fetching or parsing, gives null instead of an exception.
    /// </summary>
    public async Task<PackageLicenseDeclaration?> GetPackageLicenseAsync(ConanPackageId id, CancellationToken cancellationToken = default)
    {
        try
        {
            var latestRevision = await GetLatestRecipeRevisionAsync(id, cancellationToken).ConfigureAwait(false);
            if (latestRevision == null)
                return null;

            var conanFileUrl = ResolveUrl($"v2/conans/{id:U}/revisions/{latestRevision.Revision}/files/conanfile.py");

            using var response = await GetDirectResponseAsync(conanFileUrl, cancellationToken).ConfigureAwait(false);
            using var stream = response.GetContentStream();

            // The body is copied into a TemporaryStream and rewound to position 0, so the manifest
            // parser reads from the first byte.
            using var buffer = new TemporaryStream();

            await stream.CopyToAsync(buffer, cancellationToken);
            buffer.Position = 0;

            // The purl passed to the parser is built from the id, the latest revision and the file
            // name conanfile.py. Only the manifest's license declaration is returned.
            var (manifest, _) = ConanPackageManifest.ReadAndParseMetadataFromPackage(buffer, new PackageInstallMetadata { PUrl = ConanFeed.CreatePUrl(id, latestRevision.Revision, "conanfile.py") });

            return manifest.LicenseDeclaration;
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Queries the search endpoint for the whole recipe when recipeRev is null, or for one revision
    /// otherwise. It yields each top-level property of the response object.
    /// </summary>
    public async IAsyncEnumerable<KeyValuePair<string, JsonElement>> GetRecipeSearchAsync(ConanPackageId id, string? recipeRev, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var response = await this.GetCachedResponseWith404Async(
            this.ResolveUrl(recipeRev == null ? $"v2/conans/{id:U}/search" : $"v2/conans/{id:U}/revisions/{recipeRev}/search"),
            cancellationToken
        ).ConfigureAwait(false);
        if (response == null)
            yield break;

        using var stream = response.GetContentStream();
        using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

        if (json.RootElement.ValueKind == JsonValueKind.Object)
        {
            // Each value is cloned because the JsonDocument is disposed when the iterator
            // finishes, and elements that still point into a disposed document can no longer be
            // read.
            foreach (var prop in json.RootElement.EnumerateObject())
                yield return new KeyValuePair<string, JsonElement>(prop.Name, prop.Value.Clone());
        }
    }

    /// <summary>
    /// Wraps GetCachedResponseAsync so that only an HTTP 404 becomes null; every other exception
    /// passes through to the caller.
    /// </summary>
    private async Task<Response?> GetCachedResponseWith404Async(string url, CancellationToken cancellationToken)
    {
        try
        {
            return await this.GetCachedResponseAsync(url, cancellationToken).ConfigureAwait(false);
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse { StatusCode: HttpStatusCode.NotFound })
        {
            return null;
        }
    }

    /// <summary>
    /// Factory reached through the IConnector interface. The feedType argument is not read, because
    /// the url constructor always sets FeedType.Conan.
    /// </summary>
    static ConanConnector IConnector<IConanPackage, ConanConnector>.Create(string url, FeedType feedType) => new ConanConnector(url);
    static ConanConnector IConnector<IConanPackage, ConanConnector>.Create(Connectors data) => new ConanConnector(data);
}

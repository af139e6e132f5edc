using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Privobex.IO;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Pub;

/// <summary>
/// Connector to a Dart/Flutter package repository (pub.dev or another server speaking the hosted
/// pub repository API v2: /api/packages/&lt;name&gt;).
/// </summary>
public sealed class PubConnector : Connector<SemanticVersion2Rc1>, IConnector<IPubPackage, PubConnector>
{
    public PubConnector(Data.Tables.Connectors data) : base(data)
    {
    }
    public PubConnector(string url) : base(url, FeedType.Pub)
    {
    }

    static PubConnector IConnector<IPubPackage, PubConnector>.Create(string url, FeedType feedType) => new(url);
    static PubConnector IConnector<IPubPackage, PubConnector>.Create(Data.Tables.Connectors data) => new(data);

    public async Task<IPubPackage?> GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken = default)
    {
        // Only the first entry is taken; leaving the loop early disposes the enumerator and with
        // it the package document.
        await foreach (var p in this.GetPackagesAsync(purl.Name, purl.Version, cancellationToken).ConfigureAwait(false))
            return p;

        return null;
    }
    /// <summary>
    /// All versions listed by the repository for the package, or only the one equal to version
    /// (compared as parsed versions); an unknown package gives nothing.
    /// </summary>
    public async IAsyncEnumerable<IPubPackage> GetPackagesAsync(PackageNameId name, string? version = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The document stays open until enumeration ends, so every element handed out is cloned to
        // outlive it.
        using var doc = await this.GetPackageDocumentAsync(name.Name, cancellationToken).ConfigureAwait(false);
        if (doc == null || !doc.RootElement.TryGetProperty("versions", out var versions) || versions.ValueKind != JsonValueKind.Array)
            yield break;

        // An unparseable version throws here, on the first MoveNext, before anything is yielded.
        var wanted = version == null ? null : PackageVersion<SemanticVersion2Rc1>.Parse(version, null);
        foreach (var v in versions.EnumerateArray())
        {
            // With a version given, entries lacking a "version" string or whose value does not
            // parse are skipped rather than failing the whole listing.
            if (wanted != null && !(v.TryGetProperty("version", out var vv) && PackageVersion<SemanticVersion2Rc1>.TryParse(vv.GetString(), null, out var parsed) && parsed.Equals(wanted)))
                continue;

            yield return new RemotePackage(this, doc.RootElement, v.Clone());
        }
    }
    public async Task<Stream?> DownloadPackageAsync(IPubPackage package, CancellationToken cancellationToken = default)
    {
        // The archive_url of the version entry wins; other packages fall back to DownloadUrl
        // resolved against this connector.
        var url = package is RemotePackage { ArchiveUrl: { } archiveUrl } ? archiveUrl : this.ResolveUrl(package.DownloadUrl);
        try
        {
            var response = await this.GetDirectResponseAsync(url, cancellationToken).ConfigureAwait(false);
            // The response is not disposed here; it goes to the returned stream along with its
            // content.
            return new DisposingStream(response.GetContentStream(), response);
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse { StatusCode: HttpStatusCode.NotFound })
        {
            // Only a 404 turns into null; any other failure propagates.
            return null;
        }
    }
    /// <summary>
    /// Uses the /api/search endpoint pub.dev offers and returns the latest version of each hit.
    /// </summary>
    public async IAsyncEnumerable<IPubPackage> SearchPackagesAsync(string? query = null, int? maxCount = null, int? skip = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var url = this.ResolveUrl("api/search?q=" + Uri.EscapeDataString(query ?? string.Empty));
        int skipped = 0;
        int returned = 0;
        while (url != null)
        {
            using var response = await this.GetCachedResponseAsync(url, cancellationToken).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(response.GetContentStream(), default, cancellationToken).ConfigureAwait(false);
            if (!doc.RootElement.TryGetProperty("packages", out var packages) || packages.ValueKind != JsonValueKind.Array)
                yield break;

            foreach (var p in packages.EnumerateArray())
            {
                // skip counts raw search hits across all pages, not returned packages; skipped
                // hits cost no package request.
                if (skipped++ < skip.GetValueOrDefault())
                    continue;
                // Checked before the package request, so reaching maxCount stops without one more
                // fetch; a maxCount of 0 still loads the first search page.
                if (maxCount != null && returned >= maxCount)
                    yield break;

                // One extra request per hit; a hit with no "package" property throws.
                using var packageDoc = await this.GetPackageDocumentAsync(p.GetProperty("package").GetString()!, cancellationToken).ConfigureAwait(false);
                if (packageDoc != null && packageDoc.RootElement.TryGetProperty("latest", out var latest))
                {
                    // Hits with no package document or no "latest" entry do not count toward
                    // maxCount.
                    returned++;
                    // packageDoc is disposed at the end of each pass, so both elements are cloned.
                    yield return new RemotePackage(this, packageDoc.RootElement.Clone(), latest.Clone());
                }
            }

            // Paging follows "next" as given until it is missing or not a string.
            url = doc.RootElement.TryGetProperty("next", out var next) && next.ValueKind == JsonValueKind.String ? next.GetString() : null;
        }
    }

    protected override async Task<HttpWebRequest> CreateWebRequestAsync(string url)
    {
        var request = await base.CreateWebRequestAsync(url).ConfigureAwait(false);
        request.Accept = "application/vnd.pub.v2+json";
        return request;
    }

    private async Task<JsonDocument?> GetPackageDocumentAsync(string name, CancellationToken cancellationToken)
    {
        try
        {
            // Escaping keeps the name a single path segment.
            using var response = await this.GetCachedResponseAsync(this.ResolveUrl("api/packages/" + Uri.EscapeDataString(name)), cancellationToken).ConfigureAwait(false);
            return await JsonDocument.ParseAsync(response.GetContentStream(), default, cancellationToken).ConfigureAwait(false);
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse { StatusCode: HttpStatusCode.NotFound })
        {
            return null;
        }
    }

    /// <summary>
    /// One version entry of a package document: version, retracted, archive_url, archive_sha256,
    /// published and the pubspec; discontinuation comes from the package document.
    /// </summary>
    private sealed class RemotePackage(PubConnector connector, JsonElement package, JsonElement version) : Connector<SemanticVersion2Rc1>.RemotePackage(connector), IPubPackage
    {
        /// <summary>
        /// Cloned so the entry stays readable after the source document is disposed.
        /// </summary>
        private readonly JsonElement package = package.Clone();

        public Pubspec Pubspec { get; } = new(version.GetProperty("pubspec").Clone());
        public string? ArchiveUrl => version.TryGetProperty("archive_url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;

        public override PackageVersionId PUrl => this.Pubspec.PUrl;
        public override FormattedText? Description => new(this.Pubspec.Description, TextFormat.Text);
        public override string? Summary => this.Pubspec.Description;
        /// <summary>
        /// Only an explicit true unlists; a missing or non-boolean "retracted" counts as listed.
        /// </summary>
        public override bool Listed => !(version.TryGetProperty("retracted", out var r) && r.ValueKind == JsonValueKind.True);
        public override bool Deprecated => this.package.TryGetProperty("isDiscontinued", out var d) && d.ValueKind == JsonValueKind.True;
        public override string? DeprecationReason => this.Deprecated && this.package.TryGetProperty("replacedBy", out var r) && r.ValueKind == JsonValueKind.String ? "Replaced by " + r.GetString() : null;
        /// <summary>
        /// Convert.FromHexString throws FormatException on an odd-length or non-hex string.
        /// </summary>
        public override byte[]? SHA256 => version.TryGetProperty("archive_sha256", out var h) && h.ValueKind == JsonValueKind.String ? Convert.FromHexString(h.GetString()!) : null;

        public long? Size => null;
        public PackageLicenseDeclaration LicenseDeclaration => ((IPackageManifest)this.Pubspec).LicenseDeclaration ?? new PackageLicenseDeclaration.None();
        public DateTime? Published => version.TryGetProperty("published", out var p) && p.TryGetDateTime(out var d) ? d.ToUniversalTime() : null;

        public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value) => this.Pubspec.TryGetProperty(name, out value);
    }
}

/*
 * Connects a Maven 2 feed to a remote repository over HTTP. It downloads maven-metadata.xml, hash
 * files, POMs and artifacts, and treats a 404 as "absent" by returning null or an empty result.
 * Package lookups combine those responses with the local feed's POM and with a per-connector
 * SQLite index of artifacts, which is used only when its file exists. Listing merges index
 * releases with metadata versions and removes duplicate versions. Search treats "group/artifact"
 * queries as direct lookups and sends other queries to the index's full-text table. Results are
 * wrapped in three private artifact types: inferred from a URL, built from a POM, or read from an
 * index row.
 */
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Privobex.IO;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Maven2;

public sealed class Maven2Connector : Connector<Maven2Version>, IConnector<IMaven2Artifact, Maven2Connector>, IConnector
{
    public const string MavenCentralUrl = "https://repo1.maven.org/maven2";

    public Maven2Connector(Data.Tables.Connectors data) : base(data) { }
    public Maven2Connector(string url) : base(url, FeedType.Maven2) { }

    private Maven2Feed? Feed => base.Feed as Maven2Feed;

    /// <summary>
    /// The test is a plain prefix comparison, so any connector URL beginning with the Maven Central
    /// base, including one with a deeper path, counts as public.
    /// </summary>
    public override bool IsPublicRepository => this.ConnectorUrl.StartsWith(MavenCentralUrl);

    /// <summary>
    /// Downloads the Maven metadata XML file from the specified directory.
    /// </summary>
    /// <param name="pathFragment">URL relative to the connector URL.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The downloaded XML document, or <c>null</c> if the directory does not exist.</returns>
    public async Task<XDocument?> GetMetadataXmlAsync(string pathFragment, CancellationToken cancellationToken)
    {
        // Null, empty or whitespace fragments are rejected before a URL is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(pathFragment);

        try
        {
            // Slashes are trimmed from both ends so "org/x", "/org/x/" and "org/x/" all resolve to
            // "org/x/maven-metadata.xml" under the connector URL.
            using var response = await this.GetCachedTextReaderAsync(this.ResolveUrl(pathFragment.Trim('/') + "/maven-metadata.xml")).ConfigureAwait(false);
            // The cancellation token reaches only the XML parse, not the request above.
            var xml = await XDocument.LoadAsync(response, LoadOptions.None, cancellationToken).ConfigureAwait(false);
            return xml;
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse { StatusCode: HttpStatusCode.NotFound })
        {
            // Only a 404 becomes null; other web errors and malformed XML propagate to the caller.
            return null;
        }
    }

    public async Task<string?> GetHashFileAsync(PackageVersionId purl, string hashExtension, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(purl);
        ArgumentException.ThrowIfNullOrWhiteSpace(hashExtension);

        // The extension is appended verbatim to the artifact URL with no separator added, so the
        // caller's string decides the exact file name requested.
        var request = await this.CreateWebRequestAsync(this.ResolveUrl(IMaven2Artifact.GetUrlFromPurl(purl)) + hashExtension).ConfigureAwait(false);

        try
        {
            using var response = await request.GetResponseAsync(cancellationToken).ConfigureAwait(false);
            using var reader = new StreamReader(response.GetResponseStream());
            // Returns the whole body as-is, with no trimming, or null below when the server
            // answers 404.
            return await reader.ReadToEndAsync(cancellationToken);
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse { StatusCode: HttpStatusCode.NotFound })
        {
            return null;
        }
    }

    public async Task<PomFile?> GetPomFileAsync(PackageVersionId purl, CancellationToken cancellationToken = default)
    {
        // The qualifier is dropped so the unqualified coordinate URL is fetched; the stream is
        // disposed when this method returns, after the PomFile constructor has consumed it.
        using var artifact = await this.DownloadArtifactAsync(purl.WithoutQualifier(), cancellationToken);

        if (artifact is null)
            return null;

        try
        {
            return new PomFile(artifact.Stream, purl);
        }
        catch
        {
            // Any parse failure yields null, so a malformed POM looks the same to callers as a
            // missing one.
            return null;
        }
    }

    public async Task<IReadOnlyList<string>> GetVersionsFromMetadataXmlAsync(PackageNameId name, CancellationToken cancellationToken = default)
    {
        // Dots in the group become path segments: group "org.example", name "lib" gives
        // "org/example/lib". With no group the fragment starts with "/", which GetMetadataXmlAsync
        // trims.
        var xml = await this.GetMetadataXmlAsync(name.Group?.Replace('.', '/') + "/" + name.Name, cancellationToken).ConfigureAwait(false);
        if (xml?.Root is not null)
        {
            // Collects the text of every element named version at any depth, in document order,
            // without removing duplicates.
            return [.. xml.Descendants("version").Select(el => el.Value)];
        }
        else
        {
            // A 404 from the metadata request, or a document without a root, gives an empty list
            // rather than null.
            return [];
        }
    }

    private async Task<DownloadedArtifact?> DownloadArtifactAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        // The response is not wrapped in using because its stream outlives this method; disposing
        // the returned DownloadedArtifact disposes that stream.
        var request = await this.CreateWebRequestAsync(this.ResolveUrl(IMaven2Artifact.GetUrlFromPurl(purl))).ConfigureAwait(false);
        // Streaming without buffering or decompression returns the bytes exactly as served, so the
        // Content-Length used below describes the same bytes the caller reads.
        request.AllowReadStreamBuffering = false;
        request.AutomaticDecompression = DecompressionMethods.None;

        try
        {
            var response = await request.GetResponseAsync(cancellationToken);
            // ContentLength is -1 when the server sends no length; then the PositionStream gets no
            // length and Size becomes null. A length of 1234 is passed through as the stream
            // length and as Size.
            var stream = response.ContentLength == -1
                ? new PositionStream(response.GetResponseStream())
                : new PositionStream(response.GetResponseStream(), response.ContentLength);

            return new DownloadedArtifact(stream, response.LastModified, response.ContentLength.NullIf(-1));
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse { StatusCode: HttpStatusCode.NotFound })
        {
            return null;
        }
    }

    public async Task<IEnumerable<PackageVersionId>> ListFilesFromHtmlDirectoryListingAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        var html = string.Empty;

        try
        {
            PackageNameId n = purl.Name;
            // A version that parses as a Maven2Version is replaced by its unresolved snapshot form
            // for the directory name; if parsing fails or that form is null, the raw version is
            // used.
            string v = PackageVersion<Maven2Version>.Parse(purl.Version)?.ParsedVersion?.GetUnresolvedSnapshot() ?? purl.Version;
            // The trailing slash requests the version directory itself, whose HTML listing is
            // parsed below.
            var url = this.ResolveUrl($"{n.Group?.Replace(".", "/")}/{n.Name}/{v}/");

            using var response = await this.GetCachedResponseAsync(url).ConfigureAwait(false);
            using var stream = response.GetContentStream();
            using var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding);
            html = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Every failure during the request or read, cancellation included, gives an empty
            // sequence.
            return [];
        }

        // getFilenames is a local iterator over the captured html, so regex matching runs only as
        // the caller enumerates.
        return getFilenames();

        IEnumerable<PackageVersionId> getFilenames()
        {
            if (string.IsNullOrWhiteSpace(html))
                yield break;

            // Captures each anchor's href and its link text; since "." does not match newlines, a
            // match never spans lines.
            var regex = new Regex(@"<a\s+[^>]*?href=""(?<url>.+)"".*>(?<file>[^""]*)</a>", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture);
            foreach (Match match in regex.Matches(html))
            {
                var filename = match.Groups["file"].Value;
                var href = match.Groups["url"].Value;

                // ignore default
                if (filename.Equals("../"))
                    continue;

                // Checksum files are dropped, and only hrefs that ParsedMavenPath can turn into a
                // coordinate are yielded.
                var mpath = new ParsedMavenPath(href);
                // ignore hash extensions
                if (mpath.HashExtension is not null)
                    continue;

                if (mpath.TryGetPUrl(out var purl))
                    yield return purl;
            }
        }
    }

    /// <summary>
    /// The FeedType argument is ignored because this connector always uses FeedType.Maven2.
    /// </summary>
    static Maven2Connector IConnector<IMaven2Artifact, Maven2Connector>.Create(string url, FeedType _) => new(url);
    static Maven2Connector IConnector<IMaven2Artifact, Maven2Connector>.Create(Data.Tables.Connectors data) => new(data);

    async Task<Stream?> IConnector<IMaven2Artifact, Maven2Connector>.DownloadPackageAsync(IMaven2Artifact package, CancellationToken cancellationToken)
    {
        // Returns the raw artifact stream, or null on a 404; the caller then owns and must dispose
        // the stream.
        var artifact = await this.DownloadArtifactAsync(package.PUrl, cancellationToken);
        return artifact?.Stream;
    }

    async Task<IMaven2Artifact?> IConnector<IMaven2Artifact, Maven2Connector>.GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        // With an empty qualifier the unqualified URL is downloaded and parsed as a POM. Unlike
        // GetPomFileAsync, a parse exception here is not caught.
        if (purl.Qualifier.IsEmpty)
        {
            var downloadedPom = await this.DownloadArtifactAsync(purl.WithoutQualifier(), cancellationToken);

            try
            {
                if (downloadedPom is null)
                    return null;
                else
                    return new PomBasedRemotePackage(this, purl, new PomFile(downloadedPom.Stream, purl), downloadedPom.LastModified, downloadedPom.Size);
            }
            finally
            {
                // The stream can be released here because the returned package keeps the parsed
                // PomFile, not the stream.
                downloadedPom?.Dispose();
            }
        }
        else
        {
            var feedPom = this.Feed is not null ? await this.Feed.GetPackageAsync(purl.WithoutQualifier(), false, cancellationToken) : null;
            // The index is consulted only when the local feed has no POM; a feed POM instead leads
            // to the HEAD request so both sources can be combined.
            if (feedPom is null)
            {
                // see if we have the indexed artifact in-memory and return that first, to avoid opening a connection
                var indexedArtifact = this.Index_GetArtifacts(purl.Name.Group ?? string.Empty, purl.Name.Name, purl.Version)
                    .FirstOrDefault(a => a.PUrl == purl);

                if (indexedArtifact is not null)
                    return indexedArtifact;
            }

            try
            {
                // request artifact to get quick metadata
                var request = await this.CreateWebRequestAsync(this.ResolveUrl(IMaven2Artifact.GetUrlFromPurl(purl))).ConfigureAwait(false);
                // HEAD returns headers only, giving size and last-modified without downloading the
                // body.
                request.Method = "HEAD";

                using var response = await request.GetResponseAsync(cancellationToken).ConfigureAwait(false);
                var size = response.ContentLength.NullIf(-1);

                // combine info from requested artifact (for hash, size, etc)
                // along with POM metadata (for name/description)
                if (feedPom?.PomFile is not null && feedPom.OriginUrl == this.ConnectorUrl)
                    return new PomBasedRemotePackage(this, purl, feedPom.PomFile, response.LastModified, size);
                else
                    return new InferredRemotePackage(this, purl, response.LastModified, size);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse { StatusCode: HttpStatusCode.NotFound })
            {
                return null;
            }
        }
    }
    async IAsyncEnumerable<IMaven2Artifact> IConnector<IMaven2Artifact, Maven2Connector>.GetPackagesAsync(PackageNameId name, string? version, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(name);

        // With no version, index releases are yielded first and metadata versions after them. The
        // HashSet drops later duplicates: if the index holds 1.0 and metadata lists 1.0 and 1.1,
        // the index entry for 1.0 and an inferred 1.1 are returned.
        if (string.IsNullOrEmpty(version))
        {
            // assume name is resolved :\

            // first look in index
            var returnedVersions = new HashSet<PackageVersion>();
            // These rows come from a six-column query, so they carry no type qualifier, size or
            // date.
            foreach (var art in this.Index_GetArtifactReleases(name.Group ?? string.Empty, name.Name))
            {
                // prefer most recently applicable versions
                if (!returnedVersions.Add(art.Version))
                    continue;

                yield return art;
            }

            // look for releases
            var releaseKeys = await this.GetVersionsFromMetadataXmlAsync(name, cancellationToken).ConfigureAwait(false);
            foreach (var r in releaseKeys)
            {
                // prefer most recently applicable versions
                if (!returnedVersions.Add(PackageVersion<Maven2Version>.Parse(r)))
                    continue;

                // Inferred entries have no publish date or size because no request is made for
                // them.
                yield return new InferredRemotePackage(this, new PackageVersionId(name, r, default, default), default, default);
            }
        }
        else
        {
            // For a specific version, the unqualified POM is downloaded first and yielded before
            // any index files for that version.
            var purl = new PackageVersionId(name, version, default, default);
            var downloaded = await this.DownloadArtifactAsync(purl, cancellationToken);

            try
            {
                // A missing POM (404) still lets indexed artifacts for the version be yielded.
                if (downloaded != null)
                    yield return new PomBasedRemotePackage(this, purl, new PomFile(downloaded.Stream, purl), downloaded.LastModified, downloaded.Size);

                // return any matching artifacts (it's fairly common for .pom to be the only upload), prefer "files" over POMs
                foreach (var art in this.Index_GetArtifacts(name.Group ?? string.Empty, name.Name, version))
                    yield return art;
            }
            finally
            {
                // The finally block runs when enumeration ends or when the consumer disposes the
                // enumerator early.
                downloaded?.Dispose();
            }
        }
    }
    IAsyncEnumerable<IMaven2Artifact> IConnector<IMaven2Artifact, Maven2Connector>.SearchPackagesAsync(string? query, int? maxCount, int? skip, CancellationToken cancellationToken)
    {
        // Maven coordinates are too complex to be used for searching; handle any q-params
        // that are simple Maven coordinates (no wildcards or Lucene boolean logic)
        var split = query?.LastIndexOf('/') ?? -1;
        if (split >= 0)
            return ((IConnector<IMaven2Artifact, Maven2Connector>)this).GetPackagesAsync(new PackageNameId(FeedType.Maven2, query![(split + 1)..], query[..split]), null, cancellationToken);

        // otherwise return a maximum of 10000 results
        var searchResult = search();
        // Defaults are skip 0 and take 10000, although the index queries behind search() return at
        // most 1000 list entries.
        return searchResult.Skip(skip ?? 0).Take(maxCount ?? 10000).ToAsyncEnumerable();
        
        IEnumerable<IMaven2Artifact> search()
        {
            // A non-empty query goes to full-text search; an empty or null query lists recent
            // index rows.
            if (!string.IsNullOrEmpty(query))
                return this.Index_Search(query);
            else
                return this.Index_ListTop1000();
        }
    }

    /// <summary>
    /// Search-only presentation, since this information is incomplete and the data matches the POM URLs.
    /// </summary>
    private sealed class InferredRemotePackage : RemotePackage, IMaven2Artifact
    {
        /// <summary>
        /// Returned unchanged as PUrl; this type never adds a qualifier.
        /// </summary>
        private readonly PackageVersionId fakePUrl;
        private readonly DateTime? lastModified;
        private readonly long? contentLength;

        public InferredRemotePackage(Maven2Connector connector, PackageVersionId fakeUrl, DateTime? lastModified, long? contentLength) : base(connector)
        {
            this.fakePUrl = fakeUrl;
            this.lastModified = lastModified;
            this.contentLength = contentLength;
        }
        public override PackageVersionId PUrl => this.fakePUrl;

        long? IPackageMetadata.Size => this.contentLength;
        DateTime? IPackageMetadata.Published => this.lastModified;
        /// <summary>
        /// Without a POM there is no license, summary or description, and property lookups fail.
        /// </summary>
        PomFile? IMaven2Artifact.PomFile => null;

        PackageLicenseDeclaration IPackageMetadata.LicenseDeclaration => new PackageLicenseDeclaration.None();
        bool IPackageMetadata.TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
        {
            value = null;
            return false;
        }
    }
    /// <summary>
    /// Incomplete presentation for a POM as a package; only POMs can have license, summary, and description metadata.
    /// </summary>
    private sealed class PomBasedRemotePackage : RemotePackage, IMaven2Artifact
    {
        private readonly PackageVersionId fakePUrl;
        private readonly PomFile? pom;
        private readonly DateTime? lastModified;
        private readonly long? size;

        public PomBasedRemotePackage(Maven2Connector connector, PackageVersionId fakeUrl, PomFile? pom, DateTime? lastModified, long? size) : base(connector)
        {
            this.fakePUrl = fakeUrl;
            this.pom = pom;
            this.lastModified = lastModified;
            this.size = size;
        }
        public override PackageVersionId PUrl => this.fakePUrl;
        /// <summary>
        /// Summary and Description both come from the POM's description text.
        /// </summary>
        public override string? Summary => this.pom?.Description;
        /// <summary>
        /// Description is a non-null FormattedText even when there is no POM; it then wraps a null
        /// string.
        /// </summary>
        public override FormattedText? Description => new(this.pom?.Description, TextFormat.Text);
        long? IPackageMetadata.Size => this.size;
        DateTime? IPackageMetadata.Published => this.lastModified;
        PomFile? IMaven2Artifact.PomFile => this.pom;

        /// <summary>
        /// Falls back to an empty declaration when there is no POM or the POM declares no license.
        /// </summary>
        PackageLicenseDeclaration IPackageMetadata.LicenseDeclaration => this.pom?.LicenseDeclaration ?? new PackageLicenseDeclaration.None();
        bool IPackageMetadata.TryGetProperty(string name, [MaybeNullWhen(false)] out object value) => this.pom.TryGetProperty(name, out value);
    }
    /// <summary>
    /// An indexed artifact in ProGet
    /// </summary>
    private sealed class IndexedArtifact : RemotePackage, IMaven2Artifact
    {
        /// <summary>
        /// Lazy, so MungeLicense runs only when LicenseDeclaration is first read.
        /// </summary>
        private readonly Lazy<PackageLicenseDeclaration> licenseDeclaration;

        public IndexedArtifact(Connector connector, SQLiteDataReader r) : base(connector)
        {
            // Column order is fixed: 0 GroupId, 1 ArtifactId, 2 Version, 3 Name, 4 Description, 5
            // License, then optionally 6 LastModified, 7 Size, 8 Hash, 9 Classifier, 10 Packaging.
            PUrl = new PackageVersionId(
                new PackageNameId(
                    FeedType.Maven2,
                    r.GetString(1),
                    r.GetString(0)
                ),
                r.GetString(2),
                default,
                default
            );

            // The index's Name column becomes the summary.
            Summary = !r.IsDBNull(3) ? r.GetString(3) : null;
            Description = !r.IsDBNull(4) ? new FormattedText(r.GetString(4), TextFormat.Text) : null;
            var license = !r.IsDBNull(5) ? r.GetString(5) : null;
            licenseDeclaration = new(() => MungeLicense(license));

            // Six-column readers (releases and full-text search) skip this block, leaving
            // Published, Size and SHA1 null and the PUrl unqualified.
            if (r.FieldCount > 6)
            {
                // LastModified is stored as ticks; new DateTime(long) interprets it as ticks with
                // an unspecified Kind.
                Published = r.IsDBNull(6) ? null : new DateTime(r.GetInt64(6));
                Size = r.IsDBNull(7) ? null : r.GetInt64(7);

                var hashBase64 = !r.IsDBNull(8) ? r.GetString(8) : null;
                // Only 40-character values are decoded, as hexadecimal, into a 20-byte SHA-1; any
                // other length leaves SHA1 null.
                if (!string.IsNullOrEmpty(hashBase64) && hashBase64.Length == 40)
                {
                    SHA1 = Convert.FromHexString(hashBase64);
                }

                var classifier = !r.IsDBNull(9) ? r.GetString(9) : null;
                var packaging = !r.IsDBNull(10) ? r.GetString(10) : null;
                if (packaging is not null)
                {
                    // These packagings mark rows that are not downloadable artifact files: the POM
                    // itself, an unexpanded "${...}" property, or signature and checksum suffixes.
                    // Such rows are flagged Ignore, and the 11-column queries skip them.
                    if (
                        packaging == "pom"
                        || packaging.StartsWith("${")
                        || packaging.EndsWith(".asc.sha256")
                        || packaging.EndsWith(".asc.sha512")
                        || packaging.EndsWith(".sha256")
                        || packaging.EndsWith(".sha512")
                        || packaging.EndsWith(".md5.asc.sha256")
                        || packaging.EndsWith(".md5.asc.sha512")
                    )
                    {
                        packaging = null;
                        Ignore = true;
                    }
                    else if (
                        packaging.EndsWith("-plugin")
                        || packaging.EndsWith("-feature")
                        || packaging == "bundle"
                        || packaging == "clojure"
                        || packaging == "maven-archetype"
                        || packaging == "null"
                    )
                    {
                        packaging = "jar";
                    }
                }

                // Classifier "sources" with packaging "jar" gives "-sources.jar"; packaging "war"
                // alone gives ".war". A classifier without packaging gives no suffix, and ignored
                // rows have null packaging.
                string? filePart = null;
                if (!string.IsNullOrEmpty(classifier) && !string.IsNullOrEmpty(packaging))
                {
                    filePart = "-" + classifier + "." + packaging;
                }
                else if (!string.IsNullOrEmpty(packaging))
                {
                    filePart = "." + packaging;
                }

                if (!string.IsNullOrEmpty(filePart))
                {
                    // EscapeDataString leaves letters, digits, "-" and "." untouched, so
                    // "-sources.jar" becomes the qualifier "type=-sources.jar".
                    this.PUrl = new PackageVersionId(this.PUrl.Name, this.PUrl.Version, $"type={Uri.EscapeDataString(filePart)}", default);
                }
            }
        }

        public override PackageVersionId PUrl { get; }
        public override string? Summary { get; }
        public override FormattedText? Description { get; }
        public long? Size { get; }
        public DateTime? Published { get; }

        public override byte[]? SHA1 { get; }

        public PackageLicenseDeclaration LicenseDeclaration => licenseDeclaration.Value;
        public bool Ignore { get; }
        PomFile? IMaven2Artifact.PomFile => null;

        bool IPackageMetadata.TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
        {
            value = null;
            return false;
        }

        /// <summary>
        /// Keeps the text before the first semicolon: "Apache-2.0;MIT" becomes "Apache-2.0". A
        /// semicolon at index 0 is left in place because the check requires an index above zero.
        /// </summary>
        private static PackageLicenseDeclaration MungeLicense(string? license)
        {
            var semicolonIndex = license?.IndexOf(';');
            // When license is null, the index is null and the comparison is false, so null falls
            // through to the empty-declaration check.
            if (semicolonIndex > 0)
                license = license![..semicolonIndex.Value];

            if (string.IsNullOrWhiteSpace(license))
                return new PackageLicenseDeclaration.None();

            string? lic = null;
            string? url = null;
            if (license!.StartsWith("http://") || license.StartsWith("https://"))
            {
                url = license;
            }
            else
            {
                lic = license;
            }
            return new PomFile.MavenLicenseInfo(lic, url, null, null).ToDeclaration();
        }
    }

    /// <summary>
    /// Owns the downloaded stream; either dispose method closes it, and with it the underlying HTTP
    /// response stream.
    /// </summary>
    private sealed record DownloadedArtifact(Stream Stream, DateTime? LastModified, long? Size) : IDisposable, IAsyncDisposable
    {
        public void Dispose() => this.Stream.Dispose();
        public ValueTask DisposeAsync() => this.Stream.DisposeAsync();
    }

    #region Index Queries

    /// <summary>
    /// Gives one row per version, the one with the latest LastModified among that version's rows.
    /// This lazy iterator opens the database on first MoveNext and closes it when enumeration ends
    /// or is disposed.
    /// </summary>
    private IEnumerable<IMaven2Artifact> Index_GetArtifactReleases(string groupId, string artifactId)
    {
        using var db = this.Index_OpenDatabase();
        // Without an index file the sequence is empty rather than an error.
        if (db == null)
            yield break;

        using var cmd = new SQLiteCommand(
            """
                SELECT GroupId, ArtifactId, Version, Name, Description, License 
                  FROM ( SELECT row_number() OVER (ver) AS rownum, GroupId, ArtifactId, Version, Name, Description, License
                           FROM MavenArtifacts 
                          WHERE GroupId = @GroupId AND ArtifactId = @ArtifactId
                         WINDOW ver AS (PARTITION BY GroupId, ArtifactId, Version ORDER BY LastModified DESC) )
                  WHERE rownum = 1
                """,
            db
        );

        // Callers pass an empty string for a missing group, so it matches rows stored with an
        // empty GroupId.
        cmd.Parameters.AddWithValue("@GroupId", groupId ?? string.Empty);
        cmd.Parameters.AddWithValue("@ArtifactId", artifactId);

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            yield return new IndexedArtifact(this, r);
        }
    }

    private IEnumerable<IMaven2Artifact> Index_GetArtifacts(string groupId, string artifactId, string version)
    {
        using var db = this.Index_OpenDatabase();
        if (db == null)
            yield break;

        // Returns every file row for the exact coordinates; with 11 columns each row gets its type
        // qualifier and Ignore flag.
        using var cmd = new SQLiteCommand(
            """
                SELECT GroupId, ArtifactId, Version, Name, Description, License, LastModified, Size, Hash, Classifier, Packaging 
                 FROM MavenArtifacts 
                WHERE GroupId = @GroupId AND ArtifactId = @ArtifactId AND Version = @Version
                """,
            db
        );

        cmd.Parameters.AddWithValue("@GroupId", groupId ?? string.Empty);
        cmd.Parameters.AddWithValue("@ArtifactId", artifactId);
        cmd.Parameters.AddWithValue("@Version", version);

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var ia = new IndexedArtifact(this, r);
            if (ia.Ignore)
                continue;
            yield return ia;
        }
    }

    private IEnumerable<IMaven2Artifact> Index_Search(string searchTerm)
    {
        using var db = this.Index_OpenDatabase();
        if (db == null)
            yield break;

        // if there's a slash in the query, presumably this is an exact Name search; return those matches first
        var split = searchTerm.LastIndexOf('/');
        if (split >= 0)
        {
            foreach (var a in this.Index_GetArtifactReleases(searchTerm[..split], searchTerm[(split + 1)..]))
                yield return a;
        }

        // Takes up to 1000 distinct group/artifact pairs matching the term, then for each pair the
        // single most recently modified row of any version, giving one entry per artifact.
        using var cmd = new SQLiteCommand(
            """
            WITH FTS AS 
            (
             SELECT DISTINCT GroupId, ArtifactId
               FROM MavenArtifactsFTS 
              WHERE MavenArtifactsFTS MATCH @SearchTerm LIMIT 1000
            ), Latest AS
            (
             SELECT row_number() OVER (ver) AS rownum, MA.GroupId, MA.ArtifactId, MA.Version, MA.Name, MA.Description, MA.License
               FROM MavenArtifacts MA 
                    INNER JOIN FTS ON MA.GroupId = FTS.GroupId AND MA.ArtifactId = FTS.ArtifactId
             WINDOW ver AS (PARTITION BY MA.GroupId, MA.ArtifactId ORDER BY MA.LastModified DESC) 
             )
             SELECT GroupId, ArtifactId, Version, Name, Description, License 
              FROM Latest WHERE rownum = 1
            """,
            db
        );
        // The term goes to MATCH, so SQLite full-text query syntax applies to it.
        cmd.Parameters.AddWithValue("@SearchTerm", searchTerm);

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            yield return new IndexedArtifact(this, r);
        }
    }

    /// <summary>
    /// Lists the top 1000 (a somewhat arbitrary limit) MavenArtifacts, to make a true
    /// `/api/search` larger than 10k artifacts possible when no searchTerm is specified.
    /// </summary>
    private IEnumerable<IndexedArtifact> Index_ListTop1000()
    {
        using var db = this.Index_OpenDatabase();
        if (db == null)
            yield break;

        using var cmd = new SQLiteCommand(
            """
            SELECT GroupId, ArtifactId, Version, Name, Description, License, LastModified, Size, Hash, Classifier, Packaging
              FROM MavenArtifacts 
             ORDER BY LastModified DESC 
             LIMIT 1000
            """,
            db
        );

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var ia = new IndexedArtifact(this, r);
            if (ia.Ignore)
                continue;
            yield return ia;
        }
    }

    private SQLiteConnection? Index_OpenDatabase()
    {
        // Each connector has its own index, for example connector 7 reads "C7/index.sqlite3" under
        // the Maven artifact library directory.
        var path = Path.Combine(ProGetConfig.Storage.MavenArtifactLibrary, $"C{this.ConnectorId}", "index.sqlite3");

        if (!FileEx.Exists(path))
            return null;

        var connectionString = (new SQLiteConnectionStringBuilder { DataSource = path }).ToString();
        // The second constructor argument is true only for paths that begin with a backslash, such
        // as UNC shares.
        var db = new SQLiteConnection(connectionString, path.StartsWith('\\'));
        // Returned open; each caller disposes it through its using declaration.
        db.Open();
        return db;
    }

    #endregion
}

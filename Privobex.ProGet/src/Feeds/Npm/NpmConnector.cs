/*
 * Talks to an npm-style package registry. It reads a package's document and wraps each version
 * entry in a RemotePackage2, and it also reads the tag map, runs registry searches, streams
 * tarballs and relays raw client requests upstream. Package lookups go through
 * GetCachedResponseWith404Async, so an unknown package gives an empty result instead of an
 * exception. Every outgoing request passes through the CreateWebRequestAsync override, which may
 * add a bearer token. That token is fetched on first need and then reused from the bearerToken
 * field for the life of the instance. RemotePackage2 keeps the raw version JSON and derives its
 * summary, description, hashes, tarball URL and publish date from it on demand.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Licenses;
using Privobex.Web;

namespace Privobex.ProGet.Feeds.Npm;

public sealed class NpmConnector : Connector<SemanticVersion2>, IConnector<INpmPackage, NpmConnector>
{
    public const string NpmJsRegistryUrl = "https://registry.npmjs.org";
    /// <summary>
    /// Filled by CreateWebRequestAsync with ??=, so once a token is obtained no further login
    /// request is made by this instance.
    /// </summary>
    private string? bearerToken;

    public NpmConnector(Data.Tables.Connectors data) : base(data)
    {
    }
    public NpmConnector(string url) : base(url, FeedType.Npm)
    {
    }

    /// <summary>
    /// Maps each tag name to its parsed version; for example tag "latest" with "1.2.3" becomes key
    /// "latest" with that parsed version. A 404, or a document without tags, gives an empty
    /// dictionary.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, PackageVersion<SemanticVersion2>>> GetPackageTagsAsync(PackageNameId packageName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(packageName);

        var tags = new Dictionary<string, PackageVersion<SemanticVersion2>>();
        using var response = await this.GetCachedResponseWith404Async(
            url: this.ResolveUrl(packageName.ToReadableName()),
            cancellationToken: cancellationToken
        );

        if (response == null)
            return tags;

        using var stream = response.GetContentStream();
        var pkg = JsonSerializer.Deserialize(stream, NpmJsonContext.Default.NpmPackageResponseTagsOnly);
        if (pkg?.Tags != null)
        {
            foreach (var (tag, version) in pkg.Tags)
                tags[tag] = PackageVersion<SemanticVersion2>.Parse(version, null);
        }

        return tags;
    }

    /// <summary>
    /// Yields one wrapper per entry of the document's versions map, in the order the JSON lists
    /// them. With a null version every entry is yielded. Otherwise versions are compared after
    /// parsing, not as raw strings, and the loop stops after the first match.
    /// </summary>
    public async IAsyncEnumerable<INpmPackage> GetPackagesAsync(PackageNameId name, string? version, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var response = await this.GetCachedResponseWith404Async(
            url: this.ResolveUrl(name.ToReadableName()),
            cancellationToken: cancellationToken
        );

        if (response == null)
            yield break;

        using var stream = response.GetContentStream();
        var pkg = JsonSerializer.Deserialize(stream, NpmJsonContext.Default.NpmPackageResponse);
        if (pkg == null)
            yield break;

        // Parsed once so that every entry is compared against the same value.
        var pversion = version == null ? null : PackageVersion<SemanticVersion2>.Parse(version);

        // A document with no versions map yields nothing.
        foreach (var (versionString, json) in pkg.Versions ?? [])
        {
            if (pversion != null && PackageVersion<SemanticVersion2>.Parse(versionString) != pversion)
                continue;

            DateTime? published = null;
            // The time map is keyed by the exact version string. Its value may be a plain string
            // or an object carrying a string "time" property, and both shapes are read.
            if (pkg.Time is { } time && time.TryGetProperty(versionString, out var timeOfPackage))
            {
                if (timeOfPackage.ValueKind == JsonValueKind.String)
                {
                    // An unparseable timestamp string falls back to the current local time instead
                    // of staying null.
                    published = timeOfPackage.TryGetDateTime(out var dt) ? dt : DateTime.Now;
                }
                else if (timeOfPackage.TryGetProperty("time", out var timeProperty) && timeProperty.ValueKind == JsonValueKind.String)
                {
                    published = timeProperty.TryGetDateTime(out var dt) ? dt : DateTime.Now;
                }
            }

            // The package-level readme is passed to every version's wrapper.
            yield return new RemotePackage2(json, pkg.Readme, published, this);

            if (pversion != null)
                break;
        }
    }
    /// <summary>
    /// Relays a client request upstream. It copies the method, content type, user agent, Referer,
    /// Accept, both encoding headers and every header whose name starts with "npm-"
    /// (case-insensitive). The upstream status, description, content type and body are then written
    /// back to the client.
    /// </summary>
    public async Task ProxyRequestAsync(AhHttpContext context, string relativeUrl)
    {
        HttpWebResponse? response = null;
        var req = await this.CreateWebRequestAsync(this.ResolveUrl(relativeUrl)).ConfigureAwait(false);
        req.Method = context.Request.HttpMethod;
        req.ContentType = context.Request.ContentType;
        req.UserAgent = context.Request.UserAgent;
        req.Referer = context.Request.Headers["Referer"];
        req.Accept = context.Request.Headers["Accept"];
        req.Headers["Accept-Encoding"] = context.Request.Headers["Accept-Encoding"];
        // The upstream response stream is decompressed automatically, while the client's
        // Accept-Encoding value is still forwarded.
        req.AutomaticDecompression = DecompressionMethods.All;
        req.Headers["Content-Encoding"] = context.Request.Headers["Content-Encoding"];

        foreach (var name in context.Request.Headers.AllKeys)
        {
            if (name != null && name.StartsWith("npm-", StringComparison.OrdinalIgnoreCase))
            {
                req.Headers[name] = context.Request.Headers[name];
            }
        }

        // Only POST bodies are forwarded. The request stream has to be written before
        // GetResponseAsync sends the request.
        if (context.Request.HttpMethod == "POST")
        {
            using var p = await req.GetRequestStreamAsync();
            using var str = context.Request.GetBufferlessInputStream();
            await str.CopyToAsync(p).ConfigureAwait(false);
        }

        try
        {
            using var r = (HttpWebResponse)await req.GetResponseAsync();
            await WriteResponseAsync(r).ConfigureAwait(false);
        }
        catch (WebException ex) when ((response = ex.Response as HttpWebResponse) != null)
        {
            using (response)
                await WriteResponseAsync(response).ConfigureAwait(false);
        }

        // Only status, description, content type and body are copied back; other upstream headers
        // are not.
        async Task WriteResponseAsync(HttpWebResponse response)
        {
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.StatusDescription = response.StatusDescription;
            context.Response.ContentType = response.ContentType;
            using var stream = response.GetResponseStream();
            await stream.CopyToAsync(context.Response.OutputStream);
        }
    }

    /// <summary>
    /// Queries the registry's search endpoint with popularity as the only ranking weight. The text
    /// is always prefixed with "not:unstable", so query "react" is sent as the escaped form of
    /// "not:unstable react". The size and from parameters are appended only when given.
    /// </summary>
    public async IAsyncEnumerable<INpmPackage> SearchPackagesAsync(string query, int? maxCount, int? skip, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var normalQuery = "not:unstable";
        if (!string.IsNullOrWhiteSpace(query))
            normalQuery += " " + query;

        var url = $"{this.ResolveUrl("-/v1/search")}?text={Uri.EscapeDataString(normalQuery)}&quality=0&popularity=1&maintenance=0";
        if (maxCount != null)
            url += $"&size={maxCount.GetValueOrDefault()}";
        if (skip != null)
            url += $"&from={skip.GetValueOrDefault()}";

        // Uses the plain cached fetch, so any error status here throws instead of ending the
        // sequence.
        using var response = await this.GetCachedResponseAsync(url, cancellationToken).ConfigureAwait(false);
        using var stream = response.GetContentStream();
        var result = await JsonSerializer.DeserializeAsync(stream, NpmJsonContext.Default.NpmSearchResponse, cancellationToken).ConfigureAwait(false);
        if (result == null)
            yield break;

        foreach (var i in result.Objects)
        {
            // Search hits carry no readme or publish time, so both are passed as null.
            yield return new RemotePackage2(i.Package, null, null, this);
        }
    }

    protected override async Task<HttpWebRequest> CreateWebRequestAsync(string url)
    {
        var request = await base.CreateWebRequestAsync(url).ConfigureAwait(false);
        if (this.UseBearerAuth ?? (this.Password != null && (string.IsNullOrEmpty(this.UserName) || this.UserName.Contains('@'))))
        {
            this.bearerToken ??= await this.RequestBearerAuthTokenAsync().ConfigureAwait(false);
            request.Headers.Set(HttpRequestHeader.Authorization, "Bearer " + this.bearerToken);
        }

        return request;
    }

    /// <summary>
    /// Only a 404 is turned into null; every other failure still throws.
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
    /// With no user name, the password itself is returned as the token. Otherwise the method
    /// performs a registry login: it PUTs a user document to -/user/org.couchdb.user:&lt;escaped
    /// name&gt; and returns the "token" property of the JSON reply.
    /// </summary>
    private async Task<string> RequestBearerAuthTokenAsync()
    {
        if (string.IsNullOrEmpty(this.UserName))
            return this.Password!;

        // Calls the base request builder directly. The override would find bearerToken still null
        // and call this method again without end.
        var request = await base.CreateWebRequestAsync(this.ResolveUrl($"-/user/org.couchdb.user:{Uri.EscapeDataString(this.UserName)}")).ConfigureAwait(false);
        request.Accept = "application/json";
        request.ContentType = "application/json";
        request.Method = "PUT";

        // The writer is disposed before the stream, which flushes the JSON. The body must be
        // complete before GetResponseAsync sends the request.
        using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
        using (var jsonWriter = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WriteString("id", "org.couchdb.user:" + this.UserName);
            jsonWriter.WriteString("name", this.UserName);
            jsonWriter.WriteString("password", this.Password);
            // The user name is also sent as the email, which fits the '@' test in
            // CreateWebRequestAsync.
            jsonWriter.WriteString("email", this.UserName);
            jsonWriter.WriteString("type", "user");
            jsonWriter.WriteStartArray("roles");
            jsonWriter.WriteEndArray();
            jsonWriter.WriteString("date", DateTimeOffset.UtcNow);
            jsonWriter.WriteEndObject();
        }

        using var response = await request.GetResponseAsync().ConfigureAwait(false);
        using var responseStream = response.GetResponseStream();
        using var responseJson = await JsonDocument.ParseAsync(responseStream).ConfigureAwait(false);
        // GetProperty throws KeyNotFoundException if the reply has no "token".
        return responseJson.RootElement.GetProperty("token").ToString();
    }

    /// <summary>
    /// Only wrappers created here that carry a non-empty tarball URL can be downloaded; any other
    /// package gives null.
    /// </summary>
    async Task<Stream?> IConnector<INpmPackage, NpmConnector>.DownloadPackageAsync(INpmPackage package, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);

        if (package is not RemotePackage2 { Tarball: not null and not "" } rpackage)
            return null;

        // The tarball is fetched directly instead of through the cache. The response is handed to
        // the returned DisposingStream together with its content stream.
        var response = await this.GetDirectResponseAsync(rpackage.Tarball, cancellationToken).ConfigureAwait(false);
        return new Privobex.IO.DisposingStream(response.GetContentStream(), response);
    }

    /// <summary>
    /// Takes the first result of GetPackagesAsync, which ends after the matching version when one
    /// is given. The result is null if nothing matches.
    /// </summary>
    Task<INpmPackage?> IConnector<INpmPackage, NpmConnector>.GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken)
        => this.GetPackagesAsync(purl.Name, purl.Version, cancellationToken).FirstOrDefaultAsync(cancellationToken).AsTask();

    /// <summary>
    /// The feedType argument is ignored; the connector is always built as npm.
    /// </summary>
    static NpmConnector IConnector<INpmPackage, NpmConnector>.Create(string url, FeedType feedType) => new(url);
    static NpmConnector IConnector<INpmPackage, NpmConnector>.Create(Data.Tables.Connectors data) => new(data);

    /// <summary>
    /// Wraps one version entry of a package document, plus the package readme and publish time
    /// supplied by the connector.
    /// </summary>
    private class RemotePackage2 : Connector<SemanticVersion2>.RemotePackage, INpmPackage
    {
        private readonly string? readme;
        private readonly DateTime? published;

        public RemotePackage2(JsonElement package, string? readme, DateTime? published, NpmConnector connector) : base(connector)
        {
            this.readme = readme;
            this.published = published;
            // Computed eagerly, so an entry lacking string "name" or "version" properties fails
            // here at construction.
            this.PUrl = GetPUrl(package);
            this.RawJson = package;
        }

        public override PackageVersionId PUrl { get; }
        /// <summary>
        /// ToString on a non-string element returns its raw JSON text instead of failing.
        /// </summary>
        public override string? Summary => this.RawJson.TryGetProperty("description", out var str) ? str.ToString() : null;
        public override FormattedText? Description
        {
            get
            {
                // Priority order is the package readme first, then a per-version "readme" (even an
                // empty one), then the summary as plain text.
                if (!string.IsNullOrWhiteSpace(this.readme))
                    return new(this.readme, TextFormat.Markdown);
                else if (this.RawJson.TryGetProperty("readme", out var readme))
                    return new(readme.ToString(), TextFormat.Markdown);
                else if (!string.IsNullOrWhiteSpace(this.Summary))
                    return new(this.Summary, TextFormat.Text);

                return null;
            }
        }
        public override byte[]? SHA1
        {
            get
            {
                if (this.RawJson.TryGetProperty("dist", out var dist) && dist.ValueKind == JsonValueKind.Object
                    && dist.TryGetProperty("shasum", out var shasum) && shasum.ValueKind == JsonValueKind.String)
                {
                    // shasum is hex text; 40 hex characters decode to 20 bytes. FromHexString
                    // throws on characters that are not hex.
                    return Convert.FromHexString(shasum.GetString()!);
                }

                return null;
            }
        }
        public override byte[]? SHA512
        {
            get
            {
                // Only integrity values of the form "sha512-<base64>" are recognised. The 64-byte
                // buffer matches a SHA-512 digest, which is 88 base64 characters. Any other length
                // fails TryFromBase64Chars or the count check and yields null.
                const string SHA512Prefix = "sha512-";
                if (this.RawJson.TryGetProperty("dist", out var dist) && dist.ValueKind == JsonValueKind.Object
                    && dist.TryGetProperty("integrity", out var integrity) && integrity.ValueKind == JsonValueKind.String)
                {
                    var str = integrity.GetString()!;
                    if (str.StartsWith(SHA512Prefix))
                    {
                        var buf = new byte[64];
                        if (Convert.TryFromBase64Chars(str.AsSpan(SHA512Prefix.Length), buf, out var bcount) && bcount == 64)
                            return buf;
                    }
                }

                return null;
            }
        }
        public string? Tarball => this.RawJson.TryGetProperty("dist", out var dist) && dist.ValueKind == JsonValueKind.Object && dist.TryGetProperty("tarball", out var tarball) ? tarball.ToString() : null;
        public JsonElement RawJson { get; }
        /// <summary>
        /// Size is not available from registry metadata, so it is reported as unknown.
        /// </summary>
        long? IPackageMetadata.Size => null;
        PackageLicenseDeclaration? IPackageMetadata.LicenseDeclaration => INpmPackage.GetLicenseDeclaration(this.RawJson);
        /// <summary>
        /// The time supplied by the connector's time map wins; otherwise a "date" property on the
        /// version JSON is used.
        /// </summary>
        DateTime? IPackageMetadata.Published => this.published ?? (this.RawJson.TryGetProperty("date", out var date) && date.TryGetDateTime(out var dt) ? dt : null);

        private static PackageVersionId GetPUrl(JsonElement package)
        {
            // The full npm name is split into name and scope by NpmPackageId. The version is
            // stored in its normalized unique string form.
            var npmName = NpmPackageId.Parse(package.GetProperty("name").GetString()!);
            var version = PackageVersion<SemanticVersion2>.Parse(package.GetProperty("version").GetString()!);

            return new PackageVersionId(new PackageNameId(FeedType.Npm, npmName.Name, npmName.Scope), version.ToNormalizedUniqueString());
        }

        /// <summary>
        /// Property lookup is delegated to the shared INpmPackage helper over the raw JSON.
        /// </summary>
        bool IPackageMetadata.TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
            => INpmPackage.TryGetProperty(this.RawJson, name, out value);
    }
}

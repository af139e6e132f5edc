/*
 * Reads Docker and OCI registries through their v2 HTTP API for one connector: repository lists,
 * tags, manifests and blobs. Each constructor splits the connector URL once into an
 * authority-level "/v2/" base and a repository prefix taken from the URL path, and GetPath joins
 * both with a repository name for every request. Tag, manifest and catalog reads go through the
 * base class's cached text reader, while blob reads use GetDirectResponseAsync. When a registry
 * answers 401 with a Bearer challenge, that method fetches a token and retries once, and it turns
 * a registry error body into a DockerException when the body can be parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.IO;
using Privobex.ProGet.Data.Tables;
using Newtonsoft.Json;

namespace Privobex.ProGet.Feeds.Docker;

public sealed class DockerConnector : Connector
{
    /// <summary>
    /// Both constructors derive BaseUrl and RepositoryPrefix the same way, so they are fixed for
    /// the connector's lifetime. For example, a connector URL with path "/team/" gives
    /// "&lt;scheme&gt;://&lt;authority&gt;/v2/" and "team/".
    /// </summary>
    internal DockerConnector(Connectors data) : base(data)
    {
        (this.BaseUrl, this.RepositoryPrefix) = SplitConnectorUrl(this.ConnectorUrl);
    }

    internal DockerConnector(string url) : base(url, FeedType.Docker)
    {
        (this.BaseUrl, this.RepositoryPrefix) = SplitConnectorUrl(this.ConnectorUrl);
    }

    /// <summary>
    /// This is an exact, case-sensitive string comparison, so a trailing slash or a different
    /// spelling of the same host does not count as Docker Hub.
    /// </summary>
    public bool IsDockerHub => this.ConnectorUrl == "https://registry.hub.docker.com";
    /// <summary>
    /// This defaults to false when the setting is absent.
    /// </summary>
    public bool AllowDockerRepositoryListing => this.Config.AllowDockerRepositoryListing ?? false;
    /// <summary>
    /// Unlike the listing flag, this defaults to true when the setting is absent.
    /// </summary>
    public bool NoLibraryPrefix => this.Config.NoLibraryPrefix ?? true;

    internal string BaseUrl { get; }
    internal string RepositoryPrefix { get; }

    public async Task<IList<DockerRepositoryName>> GetRepositoriesAsync(string searchTerm = null)
    {
        try
        {
            // The catalog is read only when listing is enabled or when the connector URL starts
            // with this server's own base URL. Any exception, whether from the request or from
            // parsing, falls through to the single-repository lookup below.
            if (this.AllowDockerRepositoryListing || this.ConnectorUrl.StartsWith(GetProGetBaseUrl(), StringComparison.OrdinalIgnoreCase))
            {
                var catalog = await this.GetCatalogAsync().ConfigureAwait(false);

                // Catalog names are filtered in order: a case-insensitive substring match on the
                // search term (skipped when the term is empty), the connector's package filter,
                // and then parsing into names.
                return catalog.Where(s => string.IsNullOrEmpty(searchTerm) || s.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) != -1)
                    .Where(this.IsPackageIncluded)
                    .Select(DockerRepositoryName.Parse)
                    .ToList();
            }
        }
        catch
        {
            // ignore if catalog not allowed by endpoint (this is optional feature)
        }

        var repositories = new List<DockerRepositoryName>();

        // When no catalog was used and there is no search term, there is nothing to probe, so the
        // result is an empty list.
        if (string.IsNullOrEmpty(searchTerm))
            return repositories;
        try
        {
            // The search term is treated as an exact repository name. It is returned only if its
            // tag list holds at least one tag, and any failure leaves the list empty.
            var tags = await this.GetTagsAsync(DockerRepositoryName.Parse(searchTerm));
            if (tags != null && tags.Count > 0)
                repositories.Add(DockerRepositoryName.Parse(searchTerm));
        }
        catch
        {
            //Got an error when trying to find specific repository. Move on.
        }

        return repositories;
    }

    public async Task<IList<string>> GetTagsAsync(DockerRepositoryName repositoryName)
    {
        // An excluded repository yields an empty list without any request being sent.
        if (!this.IsPackageIncluded(repositoryName.ToString()))
            return [];

        using var reader = await this.GetCachedTextReaderAsync(this.BaseUrl + GetPath(repositoryName) + "/tags/list").ConfigureAwait(false);
        string resultText = await reader.ReadToEndAsync().ConfigureAwait(false);
        var result = JsonConvert.DeserializeObject<TagsListResponse>(resultText);

        // A null body or a body without "tags" both yield an empty array rather than null.
        return result?.Tags ?? Array.Empty<string>();
    }

    public Task<DockerManifest> GetManifestAsync(DockerRepositoryName repositoryName, DockerDigest digest)
    {
        return this.GetManifestAsync(repositoryName, digest.ToString());
    }

    public async Task<DockerManifest> GetManifestAsync(DockerRepositoryName repositoryName, string tag)
    {
        if (!this.IsPackageIncluded(repositoryName.ToString()))
            return null;

        // Digest references such as "sha256:…" are appended unescaped so that the colon stays
        // literal. Any other tag is escaped with EscapeDataString, so "1.0" stays "1.0" and a "/"
        // becomes "%2F".
        using var reader = await this.GetCachedTextReaderAsync(this.BaseUrl + GetPath(repositoryName) + "/manifests/" + (tag.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? tag : Uri.EscapeDataString(tag)));
        // A null reader gives a null manifest rather than an exception.
        return reader != null ? DockerManifest.Load(reader) : null;
    }

    public async Task<Stream> GetBlobAsync(DockerRepositoryName repositoryName, DockerDigest digest)
    {
        // The media type is dropped. Null is returned when the repository is excluded or the blob
        // is not found.
        var result = await this.GetBlobAndMediaTypeAsync(repositoryName, digest);
        return result?.Stream;
    }

    /// <summary>
    /// Returns null when the repository is excluded or the registry answers 404, with or without a
    /// registry error body. Other failures propagate. The returned stream owns the response and disposes it.
    /// </summary>
    public async Task<(Stream Stream, string MediaType)?> GetBlobAndMediaTypeAsync(DockerRepositoryName repositoryName, DockerDigest digest)
    {
        if (!this.IsPackageIncluded(repositoryName.ToString()))
            return null;

        try
        {
            // The digest is written in its lowercase "algorithm:hex" form.
            var response = await this.GetDirectResponseAsync(this.BaseUrl + GetPath(repositoryName) + "/blobs/" + Uri.EscapeUriString(digest.ToString()));

            // PositionStream is given the response's ContentLength along with the content stream.
            return (new DisposingStream(new PositionStream(response.GetContentStream(), response.ContentLength), response), response.ContentType);
        }
        catch (Exception ex) when (ex is WebException { Response: HttpWebResponse { StatusCode: HttpStatusCode.NotFound } } or DockerException { StatusCode: 404 })
        {
            return null;
        }
    }

    protected override async Task<HttpWebRequest> CreateWebRequestAsync(string url)
    {
        var request = await base.CreateWebRequestAsync(url).ConfigureAwait(false);
        // The Accept header lists Docker v2 manifests and manifest lists, signed v1 manifests, OCI
        // manifests and indexes, and plain JSON, so a registry may answer a manifest request in
        // any of these formats.
        request.Accept = string.Join(", ", "application/vnd.docker.distribution.manifest.v2+json", "application/vnd.docker.distribution.manifest.list.v2+json", "application/vnd.docker.distribution.manifest.v1+prettyjws", "application/json", "application/vnd.oci.image.manifest.v1+json", "application/vnd.oci.image.index.v1+json");
        // Turning off read buffering lets response bodies, including large blobs, stream instead
        // of being held in memory.
        request.AllowReadStreamBuffering = false;
        return request;
    }

    protected internal override async Task<DirectResponse> GetDirectResponseAsync(string url, CancellationToken cancellationToken = default)
    {
        var request = await this.CreateWebRequestAsync(url).ConfigureAwait(false);
        try
        {
            var response = await request.GetResponseAsync().ConfigureAwait(false);
            return new DirectResponse((HttpWebResponse)response);
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse response)
        {
            // Only a 401 whose WWW-Authenticate value starts exactly with `Bearer realm="` enters
            // the token flow. Every other error status skips straight to reading the error body
            // below.
            try
            {
                // handle docker registries token auth
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    string authHeader = response.Headers[HttpResponseHeader.WwwAuthenticate];
                    if (authHeader?.StartsWith("Bearer realm=\"") == true)
                    {
                        // What remains is the realm URL, its closing quote and any further
                        // parameters. For example, `Bearer realm="R",service="S",scope="P"`
                        // becomes `R",service="S",scope="P"`.
                        authHeader = authHeader.Substring("Bearer realm=\"".Length);
                        int ix = authHeader.IndexOf('"');
                        if (ix == -1)
                            throw new InvalidOperationException("Invalid WWW-Authenticate header");

                        var authUrl = new StringBuilder(authHeader.Substring(0, ix));

                        // If the realm already has a query string, the first parameter is joined
                        // with "&" instead of "?".
                        var firstParameter = !authUrl.ToString().Contains("?");
                        // The realm and its closing quote are skipped, leaving
                        // `,service="S",scope="P"` in the example.
                        authHeader = authHeader.Substring(authUrl.Length + 1);

                        // Each pass consumes one `,name="value"` pair. The header must contain
                        // exactly that shape, with no space after the comma, or parsing stops with
                        // InvalidOperationException.
                        while (authHeader.Length > 0)
                        {
                            if (authHeader[0] != ',')
                                throw new InvalidOperationException("Invalid WWW-Authenticate header");

                            authUrl.Append(firstParameter ? "?" : "&");
                            firstParameter = false;

                            int equalToken = authHeader.IndexOf('=');
                            if (authHeader[equalToken + 1] != '"')
                                throw new InvalidOperationException("Invalid WWW-Authenticate header");

                            ix = authHeader.IndexOf('"', equalToken + 2);
                            if (ix == -1)
                                throw new InvalidOperationException("Invalid WWW-Authenticate header");

                            // The name runs from after the comma up to "=", and the value runs
                            // between the quotes. Both are percent-escaped, so the example builds
                            // `R?service=S&scope=P`, and a value such as "repository:app:pull"
                            // becomes "repository%3Aapp%3Apull".
                            authUrl.Append(Uri.EscapeDataString(authHeader.Substring(1, equalToken - 1)));
                            authUrl.Append("=");
                            authUrl.Append(Uri.EscapeDataString(authHeader.Substring(equalToken + 2, ix - equalToken - 2)));

                            authHeader = authHeader.Substring(ix + 1);
                        }

                        string bearerToken;
                        // The token request is built by the same factory, so it carries the same
                        // Accept header and base-class setup as the original request.
                        var authRequest = await this.CreateWebRequestAsync(authUrl.ToString()).ConfigureAwait(false);
                        using (var authResponse = await authRequest.GetResponseAsync().ConfigureAwait(false))
                        {
                            string authText = await new StreamReader(authResponse.GetResponseStream()).ReadToEndAsync().ConfigureAwait(false);
                            var auth = JsonConvert.DeserializeObject<AccessTokenResponse>(authText);
                            // AccessToken prefers "access_token", falls back to "token", and
                            // throws if the response has neither.
                            bearerToken = auth.AccessToken;
                        }

                        // An HttpWebRequest cannot be sent twice, so the original URL is requested
                        // again with a fresh request. Default credentials are turned off so that
                        // only the bearer token authenticates it.
                        request = await this.CreateWebRequestAsync(url).ConfigureAwait(false);
                        request.UseDefaultCredentials = false;
                        request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;

                        // There is only one retry. If it fails with an HTTP response, control
                        // moves to the catch below.
                        var successResponse = await request.GetResponseAsync().ConfigureAwait(false);
                        return new DirectResponse((HttpWebResponse)successResponse);
                    }
                }
            }
            catch (WebException wex2) when (wex2.Response is HttpWebResponse response2)
            {
                // try to extract as a Docker/OCI error
                response = response2;
                // From here on, the error body and status are taken from the retry's failure
                // instead of from the first 401.
                ex = wex2;
            }

            string body = null;
            try
            {
                // A body that cannot be read is ignored, and body stays null.
                body = await new StreamReader(response.GetResponseStream()).ReadToEndAsync().ConfigureAwait(false);
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(body))
            {
                // TryThrow throws a DockerException or an AggregateException when the body holds
                // registry errors, and otherwise returns normally.
                DockerException.TryThrow(ex, (int)response.StatusCode, body);
            }

            // When no registry error was thrown, the caught WebException is rethrown unchanged.
            throw;
        }
    }

    private static (string BaseUrl, string RepositoryPrefix) SplitConnectorUrl(string url)
    {
        // A string that is not an absolute URL is used as the base as it stands, with a trimmed
        // trailing slash, "/v2/" appended and no prefix.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var origin))
            return (url.TrimEnd('/') + "/v2/", string.Empty);

        // The path becomes the prefix with one trailing slash; for example, "/a/b/" gives "a/b/",
        // and a root path gives an empty prefix.
        var repositoryPrefix = origin.AbsolutePath.Trim('/');
        if (!string.IsNullOrWhiteSpace(repositoryPrefix))
            repositoryPrefix += "/";

        // GetLeftPart(Authority) keeps only the scheme, host and port, so the registry API root is
        // always at the server root.
        return (origin.GetLeftPart(UriPartial.Authority) + "/v2/", repositoryPrefix);
    }

    // uses the config value if available, otherwise uses the values from the request
    private static string GetProGetBaseUrl()
    {
        string url = ProGetConfig.Web.BaseUrl;
        if (string.IsNullOrEmpty(url))
        {
            // first try the X-Forwarded-Proto/X-Forwarded-Host headers so any reverse-proxy scheme is handled
            var request = Privobex.Web.AhHttpContext.Current?.Request;
            if (request != null)
            {
                var currentUrl = request.Url;
                var hostHeader = request.Headers["X-Forwarded-Host"];
                var portHeader = AH.ParseInt(request.Headers["X-Forwarded-Port"]);
                var protoHeader = request.Headers["X-Forwarded-Proto"];
                var host = AH.CoalesceString(hostHeader, currentUrl.Host);
                var scheme = AH.CoalesceString(protoHeader, currentUrl.Scheme);
                // X-Forwarded-Port wins when it parses. Otherwise the request's own port is used
                // only if neither the host nor the protocol was forwarded, and -1 selects the
                // scheme's default port.
                var uriParts = new UriBuilder(scheme, host, portHeader ?? (string.IsNullOrEmpty(hostHeader) && string.IsNullOrEmpty(protoHeader) ? currentUrl.Port : -1));
                // A default port is dropped so that the URL has no ":443" or ":80" that would stop
                // it matching a connector URL written without one.
                if (uriParts.Uri.IsDefaultPort)
                    uriParts.Port = -1;
                url = uriParts.ToString();

                if (!url.EndsWith("/"))
                    url += "/";
            }
            else
            {
                // Without a configured URL and without a current request, there is no host to
                // build from.
                url = "/";
            }
        }
        else
        {
            url = url.TrimEnd('/') + "/";
        }

        // The trailing slash is removed so the value can be prefix-compared with a connector URL.
        return url.TrimEnd('/');
    }

    private async Task<string[]> GetCatalogAsync()
    {
        using var reader = await this.GetCachedTextReaderAsync(this.BaseUrl + "_catalog").ConfigureAwait(false);
        string resultText = await reader.ReadToEndAsync().ConfigureAwait(false);
        var result = JsonConvert.DeserializeObject<CatalogResponse>(resultText);
        var repositories = result?.Repositories ?? Array.Empty<string>();

        // Only repositories under the connector's prefix are kept, compared case-insensitively,
        // and the prefix is cut off. With the prefix "team/", "team/app" becomes "app" and
        // "other/app" is dropped.
        return [.. repositories.Where(r => r.StartsWith(this.RepositoryPrefix, StringComparison.OrdinalIgnoreCase)).Select(r => r[this.RepositoryPrefix.Length..])];
    }

    private string GetPath(DockerRepositoryName repositoryName)
    {
        // the path is prepended to the repository name (as part of the 'full repository name')
        if (!string.IsNullOrEmpty(this.RepositoryPrefix))
        {
            // With the prefix "team/", a namespace "ns" becomes "team/ns", and a name with no
            // namespace gets the namespace "team", which then leads to the final return as
            // "team/app".
            if (!string.IsNullOrEmpty(repositoryName.Namespace))
                repositoryName = new(this.RepositoryPrefix + repositoryName.Namespace, repositoryName.Repository);
            else
                repositoryName = new(this.RepositoryPrefix.TrimEnd('/'), repositoryName.Repository);
        }

        // Without a prefix and without a namespace, NoLibraryPrefix decides between "app" and
        // "library/app".
        if (this.NoLibraryPrefix && string.IsNullOrEmpty(repositoryName.Namespace))
        {
            // For some Docker registries (like Harbor), you have to write "<path>/<repo>" instead of "<path>/library/<repo>" if the connector URL also points to a path
            if (string.IsNullOrEmpty(this.RepositoryPrefix))
                return Uri.EscapeUriString(repositoryName.Repository);
            return this.RepositoryPrefix.TrimEnd('/') + repositoryName.Repository;
        }

        // EscapeUriString leaves "/" intact, so a namespace that includes the prefix still spans
        // several path segments.
        return Uri.EscapeUriString(AH.CoalesceString(repositoryName.Namespace, "library")) + "/" + Uri.EscapeUriString(repositoryName.Repository);
    }

    /// <summary>
    /// Maps the token endpoint's JSON, which may carry the token under either "access_token" or
    /// "token".
    /// </summary>
    private sealed class AccessTokenResponse
    {
        /// <summary>
        /// JsonIgnore keeps this computed property out of JSON mapping, so it only chooses between
        /// the two fields.
        /// </summary>
        [JsonIgnore]
        public string AccessToken => this.Access_Token ?? this.Token ?? throw new InvalidOperationException("Response from authentication endpoint did not contain a token.");

        [JsonProperty("access_token")]
        public string Access_Token { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }
    }

    private sealed class CatalogResponse
    {
        [JsonProperty("repositories")]
        public string[] Repositories { get; set; }
    }

    /// <summary>
    /// Only Tags is read here, and Name is mapped but not used.
    /// </summary>
    private sealed class TagsListResponse
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("tags")]
        public string[] Tags { get; set; }
    }
}

/*
 * Fetches Helm charts from either of two kinds of source. If the connector URL starts with the
 * Artifact Hub API base, it queries that JSON API; otherwise it treats the URL as a classic Helm
 * repository and reads its index.yaml. Listing, lookup and search all go through either the API
 * calls or ParseIndexYamlAsync, which flattens the YAML entries map into (chart name, version
 * node) pairs that are wrapped as chart objects. Downloading first works out a URL for the chart's
 * kind. It then either streams that URL over HTTP(S) or follows the OCI registry flow: probe /v2/,
 * get a bearer token from the challenge realm, read the manifest for the first layer digest, and
 * stream that blob. Three private classes turn API results or index entries into IHelmChart
 * metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Privobex.ExecutionEngine;
using Privobex.Extensions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Licenses;
using YamlDotNet.RepresentationModel;

namespace Privobex.ProGet.Feeds.Helm;

/// <summary>
/// The explicit interface members near the end only forward to the public methods or branch on the
/// same API-versus-index mode.
/// </summary>
public sealed class HelmConnector : Connector<SemanticVersion2>, IConnector<IHelmChart, HelmConnector>
{
    /// <summary>
    /// Any connector URL that starts with this value switches every method into API mode. The
    /// trailing slash and letter case are ignored in that test.
    /// </summary>
    public const string ArtifactHubUrl = "https://artifacthub.io/api/v1/";

    public HelmConnector(Privobex.ProGet.Data.Tables.Connectors data) : base(data)
    {
    }
    public HelmConnector(string url) : base(url, FeedType.Helm)
    {
    }

    public override bool IsPublicRepository => this.ConnectorUrl.AsSpan().StartsWith(ArtifactHubUrl.AsSpan().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    public bool UseArtifactHubApi => this.IsPublicRepository;

    /// <summary>
    /// Yields nothing in index mode. In API mode it searches repositories by name, keeps the first
    /// result whose name matches case-insensitively, then yields every version of every chart in
    /// that repository's own index.yaml, with the repository name as group.
    /// </summary>
    public async IAsyncEnumerable<IHelmChart> GetChartsInRepositoryAsync(string repositoryName, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (this.UseArtifactHubApi)
        {
            var uri = "repositories/search?kind=0&name=" + repositoryName;
            using var resp = await this.GetCachedResponseAsync(this.ResolveUrl(uri), cancellationToken).ConfigureAwait(false);
            using var stream = resp.GetContentStream();

            // Deserializes the top-level JSON array one element at a time instead of loading the
            // whole response first.
            await foreach (var repo in JsonSerializer.DeserializeAsyncEnumerable(stream, HelmJsonContext.Default.ArtifactHubRepository, cancellationToken).ConfigureAwait(false))
            {
                // Results without a name or URL can be neither matched nor fetched, so they are
                // skipped.
                if (repo.Name == null || repo.Url == null)
                    continue;

                if (!string.Equals(repositoryName, repo.Name, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (var entry in await ParseIndexYamlAsync(this, repo.Url.TrimEnd('/') + "/index.yaml", cancellationToken).ConfigureAwait(false))
                {
                    yield return new IndexYamlChartFromArtifactHub(this, entry.Item2, repo.Name);
                }
                // Only the first matching repository is read, even if later results have the same
                // name.
                break;
            }
        }
    }

    /// <summary>
    /// Returns an empty sequence in API mode instead of reading an index. The Select is deferred,
    /// so chart objects are built only when the result is enumerated.
    /// </summary>
    public async Task<IEnumerable<IHelmChart>> GetChartsFromIndexYamlAsync(CancellationToken cancellationToken)
    {
        if (this.UseArtifactHubApi)
            return Array.Empty<IHelmChart>();

        return (await ParseIndexYamlAsync(this, this.ConnectorUrl.TrimEnd('/') + "/index.yaml", cancellationToken).ConfigureAwait(false))
            .Select(n => new IndexYamlChart(this, n.Item2));
    }

    public async Task<Stream?> DownloadChartAsync(IHelmChart chart, CancellationToken cancellationToken)
    {
        string? downloadUrl;
        if (chart is ArtifactHubChart artifactChart)
        {
            if (artifactChart.RepositoryUrl.StartsWith("oci://", StringComparison.OrdinalIgnoreCase))
            {
                downloadUrl = artifactChart.RepositoryUrl + ":" + artifactChart.PUrl.Version;
            }
            else
            {
                // check if helm repo has the file stored directly at repo/name-version.tgz
                try
                {
                    var maybeDownloadUrl = artifactChart.RepositoryUrl.TrimEnd('/') + '/' + chart.FileName;
                    var webReq = await this.CreateWebRequestAsync(maybeDownloadUrl).ConfigureAwait(false);
                    // A HEAD request checks that the file exists without downloading its body.
                    // Only a 404 leads to the index fallback; any other failure propagates to the
                    // caller.
                    webReq.Method = "HEAD";
                    var resp = await webReq.GetResponseAsync(cancellationToken).ConfigureAwait(false);
                    downloadUrl = maybeDownloadUrl;
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    // fallback to index.yaml
                    IndexYamlChart? indexChart = null;
                    // The fallback reads the repository's index.yaml and looks for the entry with
                    // this chart's name and version.
                    var indexUrl = artifactChart.RepositoryUrl.TrimEnd('/') + "/index.yaml";
                    foreach (var entry in await ParseIndexYamlAsync(this, indexUrl, cancellationToken).ConfigureAwait(false))
                    {
                        var (chartName, versionNode) = (entry.Item1, entry.Item2);
                        // The name comparison is exact and case-sensitive.
                        if (string.Equals(chart.PUrl.Name.Name, chartName))
                        {
                            var c = new IndexYamlChart(this, versionNode);
                            // Versions are compared as parsed SemanticVersion2 values rather than
                            // as raw strings.
                            if (PackageVersion<SemanticVersion2>.Parse(artifactChart.PUrl.Version, null) == ((IPackageMetadata)c).Version)
                            {
                                indexChart = c;
                                break;
                            }
                        }
                    }

                    // If no entry matches, or the entry lists no URLs, the method returns null,
                    // just as for a missing file.
                    if (indexChart?.Urls == null || indexChart.Urls.Count == 0)
                        return null;

                    // Index URLs may be relative to the repository. CombineUrls keeps absolute
                    // http(s) URLs unchanged and joins anything else onto the repository URL.
                    downloadUrl = CombineUrls(artifactChart.RepositoryUrl, indexChart.Urls[0]);
                }
            }
        }
        else if (chart is IndexYamlChart indexChart)
        {
            // The first URL listed in the index entry wins; otherwise the chart's own DownloadUrl
            // is used.
            downloadUrl = indexChart.Urls?.Count > 0 ? indexChart.Urls[0] : chart.DownloadUrl;
        }
        else
        {
            downloadUrl = chart.DownloadUrl;
        }

        // RelativeOrAbsolute accepts the relative paths found in index files. The method throws
        // only for strings that cannot be read as any URI.
        if (!Uri.TryCreate(downloadUrl, UriKind.RelativeOrAbsolute, out var downloadUri))
        {
            throw new InvalidPackageException($"Chart {chart.PUrl} has an invalid download uri: {downloadUrl}");
        }

        if (!downloadUri.IsAbsoluteUri)
        {
            downloadUri = new Uri(new Uri(this.ConnectorUrl), downloadUri);
        }

        if (downloadUri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) || downloadUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
        {
            var webReq = await this.CreateWebRequestAsync(this.ResolveUrl(downloadUrl)).ConfigureAwait(false);
            // Buffering and decompression are turned off so the .tgz bytes stream to the caller
            // unchanged. The caller owns the returned response stream.
            webReq.AllowReadStreamBuffering = false;
            webReq.AutomaticDecompression = DecompressionMethods.None;

            try
            {
                var resp = await webReq.GetResponseAsync(cancellationToken).ConfigureAwait(false);
                return resp.GetResponseStream();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 means the chart is absent and yields null; other HTTP errors propagate.
                return null;
            }
        }

        if (downloadUri.Scheme.Equals("oci", StringComparison.OrdinalIgnoreCase))
        {
            // OCI references on docker.io are served from registry-1.docker.io, so the host is
            // rewritten before any registry call.
            if (string.Equals(downloadUri.Host, "docker.io", StringComparison.OrdinalIgnoreCase))
            {
                downloadUri = new UriBuilder(downloadUri) { Host = "registry-1.docker.io" }.Uri;
            }

            // The first colon in the path separates repository name from tag. For example,
            // "/charts/app:1.2.3" gives name "charts/app" (the [1..] drops the leading slash) and
            // tag "1.2.3". Without a colon there is no tag, so the method throws.
            var idx = downloadUri.AbsolutePath.IndexOf(':');
            if (idx == -1)
                throw new InvalidOperationException("Invalid OCI Url " + downloadUrl);

            var name = downloadUri.AbsolutePath[1..idx];
            var tag = downloadUri.AbsolutePath[(idx+1)..];
            // With no explicit port, 443 is used, because every registry request below goes over
            // https.
            var port = downloadUri.IsDefaultPort ? 443 : downloadUri.Port;

            string? authenticateUrl = null;
            string? service = null;

            try
            {
                // Probes the registry root. Success means anonymous access, so no token is
                // fetched. A 401 is caught to read the auth challenge, and any other error
                // propagates.
                var v2 = await this.CreateWebRequestAsync($"https://{downloadUri.Host}:{port}/v2/").ConfigureAwait(false);
                v2.AllowAutoRedirect = true;
                using var v2Response = await v2.GetResponseAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.Unauthorized)
            {
                // User is Unauthorized
                var authHeader = httpResponse.GetResponseHeader("www-authenticate") ?? throw new InvalidOperationException("www-authenticate header missing from " + downloadUrl);

                // Bearer realm="https://ghcr.io/token",service="ghcr.io",scope="repository:user/image:pull"
                int realmLen = "realm=\"".Length;
                // IndexOf returns -1 when "realm=\"" is missing, making realmStart 6, which is
                // below realmLen (7). A missing closing quote makes realmEnd -1. Either case
                // throws.
                var realmStart = authHeader.IndexOf("realm=\"") + realmLen;
                var realmEnd = authHeader.IndexOf('"', realmStart);
                if (realmStart < realmLen || realmEnd < realmLen)
                {
                    throw new InvalidOperationException("Invalid www-authenticate header: " + authHeader);
                }
                authenticateUrl = authHeader[realmStart..realmEnd];

                int serviceLen = "service=\"".Length;
                // The service value is parsed in the same way and is also required; a challenge
                // with a realm but no service throws.
                var serviceStart = authHeader.IndexOf("service=\"") + serviceLen;
                var serviceEnd = authHeader.IndexOf('"', serviceStart);
                if (serviceStart < serviceLen || serviceEnd < serviceLen)
                {
                    throw new InvalidOperationException("Invalid www-authenticate header: " + authHeader);
                }
                service = authHeader[serviceStart..serviceEnd];
            }

            string? token = null;
            if (!string.IsNullOrEmpty(authenticateUrl))
            {
                try
                {
                    // Requests a pull-scoped token for this repository name and reads only the
                    // "token" property. Any HTTP, JSON or missing-property failure is rethrown
                    // with the realm URL in the message.
                    var authReq = await this.CreateWebRequestAsync($"{authenticateUrl}?service={service}&scope=repository:{name}:pull").ConfigureAwait(false);
                    using var tokenResponse = await authReq.GetResponseAsync(cancellationToken).ConfigureAwait(false);

                    using var tokenJson = JsonDocument.Parse(tokenResponse.GetResponseStream());
                    var root = tokenJson.RootElement;
                    token = root.GetProperty("token").GetString();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Error getting auth token from " + authenticateUrl + " - " + ex.Message, ex);
                }
            }

            string? digest;
            try
            {
                var manifestReq = await this.CreateWebRequestAsync($"https://{downloadUri.Host}:{port}/v2/{name}/manifests/{tag}").ConfigureAwait(false);
                // The bearer header is sent only when a token was obtained; anonymous registries
                // get a plain request.
                if (!string.IsNullOrEmpty(token))
                {
                    manifestReq.Headers.Add("Authorization", "Bearer " + token);
                }
                // Asks for the OCI or Docker v2 single-image manifest formats, whose JSON carries
                // the "layers" array read below.
                manifestReq.Accept = "application/vnd.oci.image.manifest.v1+json,application/vnd.docker.distribution.manifest.v2+json";
                using var response = await manifestReq.GetResponseAsync(cancellationToken).ConfigureAwait(false);

                using var chartJson = JsonDocument.Parse(response.GetResponseStream());
                var root = chartJson.RootElement;
                var layers = root.GetProperty("layers");
                // The first layer is taken to be the chart archive. An empty layers array makes
                // First throw, and that error is rewrapped like the other manifest failures.
                var firstLayer = layers.EnumerateArray().First();
                digest = firstLayer.GetProperty("digest").GetString();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Error getting digest from {downloadUri} - {ex.Message}", ex);
            }

            try
            {
                var webReq = await this.CreateWebRequestAsync($"https://{downloadUri.Host}:{port}/v2/{name}/blobs/{digest}").ConfigureAwait(false);
                if (!string.IsNullOrEmpty(token))
                {
                    webReq.Headers.Add("Authorization", "Bearer " + token);
                }
                webReq.Accept = "application/vnd.oci.image.manifest.v1+json,application/vnd.docker.distribution.manifest.v2+json";
                webReq.AllowReadStreamBuffering = false;
                webReq.AutomaticDecompression = DecompressionMethods.None;
                var resp = await webReq.GetResponseAsync(cancellationToken).ConfigureAwait(false);
                // ContentLength is -1 when the server sends no length, so a length is passed only
                // when it is positive.
                if (resp.ContentLength > 0)
                {
                    return new Privobex.IO.PositionStream(resp.GetResponseStream(), resp.ContentLength);
                }
                return new Privobex.IO.PositionStream(resp.GetResponseStream());
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Error getting blob from {downloadUri} - {ex.Message}", ex);
            }
        }

        // Any scheme other than http, https or oci ends here.
        throw new InvalidOperationException($"Unexpected download uri: {downloadUri}");
    }

    /// <summary>
    /// In API mode a group (the repository name) is required to build the package path, so a null
    /// group returns null. In index mode the whole index is loaded and the first chart with an
    /// equal PUrl is returned.
    /// </summary>
    public async Task<IHelmChart?> GetChartAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        if (this.UseArtifactHubApi)
        {
            if (purl.Name.Group == null)
                return null;

            var uri = $"packages/helm/{purl.Name.Group}/{purl.Name.Name}/{purl.Version}";
            using var resp = await this.GetCachedResponseAsync(this.ResolveUrl(uri), cancellationToken).ConfigureAwait(false);
            using var stream = resp.GetContentStream();
            var package = await JsonSerializer.DeserializeAsync(stream, HelmJsonContext.Default.ArtifactHubChart2, cancellationToken).ConfigureAwait(false);

            if (package == null)
                return null;

            return new ArtifactHubChart(this, package);
        }
        else
        {
            var result = await this.GetChartsFromIndexYamlAsync(cancellationToken).ConfigureAwait(false);
            return result.FirstOrDefault(c => c.PUrl == purl);
        }
    }

    /// <summary>
    /// These members implement the connector contract by forwarding to the public constructors and
    /// methods above.
    /// </summary>
    static HelmConnector IConnector<IHelmChart, HelmConnector>.Create(string url, FeedType feedType) => new(url);
    static HelmConnector IConnector<IHelmChart, HelmConnector>.Create(Privobex.ProGet.Data.Tables.Connectors data) => new(data);
    Task<Stream?> IConnector<IHelmChart, HelmConnector>.DownloadPackageAsync(IHelmChart package, CancellationToken cancellationToken) => this.DownloadChartAsync(package, cancellationToken);
    Task<IHelmChart?> IConnector<IHelmChart, HelmConnector>.GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken) => this.GetChartAsync(purl, cancellationToken);

    /// <summary>
    /// Packages excluded by the connector's filter yield nothing. Otherwise there are three paths:
    /// a single lookup when a version is given, the API version list when a group is known, or a
    /// scan of the index.
    /// </summary>
    async IAsyncEnumerable<IHelmChart> IConnector<IHelmChart, HelmConnector>.GetPackagesAsync(PackageNameId name, string? version, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (!this.IsPackageIncluded(name.Name))
            yield break;

        if (version != null)
        {
            var result = await this.GetChartAsync(new PackageVersionId(name, version), cancellationToken).ConfigureAwait(false);
            if (result != null)
            {
                yield return result;
            }
        }
        else if (this.UseArtifactHubApi && name.Group != null)
        {
            // A single package request returns the package with its list of available versions.
            // Each version is yielded as a chart that shares the package's metadata.
            var uri = $"packages/helm/{name.Group}/{name.Name}";
            using var resp = await this.GetCachedResponseAsync(CombineUrls(this.ConnectorUrl, uri), cancellationToken).ConfigureAwait(false);
            using var stream = resp.GetContentStream();
            var package = await JsonSerializer.DeserializeAsync(stream, HelmJsonContext.Default.ArtifactHubChart2, cancellationToken).ConfigureAwait(false);
            if (package?.AvailableVersions == null)
                throw new InvalidDataException("ArtifactHub API returned expected data; expected 'available_versions' array as root property.");

            foreach (var avail in package.AvailableVersions)
            {
                // The per-version object supplies only the publish timestamp; see the
                // ArtifactHubChart constructor.
                yield return new ArtifactHubChart(this, package, avail);
            }
        }
        else
        {
            var result = await this.GetChartsFromIndexYamlAsync(cancellationToken).ConfigureAwait(false);
            foreach (var chart in result)
            {
                // Index-mode name matching is exact and case-sensitive, and it ignores the group.
                if (!string.Equals(name.Name, chart.Name))
                    continue;

                yield return chart;
            }
        }
    }

    async IAsyncEnumerable<IHelmChart> IConnector<IHelmChart, HelmConnector>.SearchPackagesAsync(string query, int? maxCount, int? skip, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (this.UseArtifactHubApi)
        {
            // skip and maxCount map to offset and limit, and the query is URL-encoded.
            var uri = $"packages/search?offset={skip}&limit={maxCount}&facets=false&kind=0&sort=relevance&ts_query_web={HttpUtility.UrlEncode(query)}";
            using var resp = await this.GetCachedResponseAsync(CombineUrls(this.ConnectorUrl, uri), cancellationToken).ConfigureAwait(false);
            using var stream = resp.GetContentStream();
            var packages = await JsonSerializer.DeserializeAsync(stream, HelmJsonContext.Default.ArtifactHubPackagesResponse, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("ArtifactHub API returned expected data; expected 'packages' array as root property.");

            foreach (var package in packages.Packages)
            {
                yield return new ArtifactHubChart(this, package);
            }
        }
        else
        {
            // In index mode, paging counts distinct chart names, not versions, and every version
            // of an accepted name is yielded. For example, with skip=1, maxCount=1 and names a, b,
            // c (two versions each): a is skipped at count 1, both b versions are yielded at count
            // 2, and c breaks at count 3.
            var count = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var charts = await this.GetChartsFromIndexYamlAsync(cancellationToken).ConfigureAwait(false);
            foreach (var chart in charts)
            {
                // A null query matches every chart. Otherwise the name must equal the query
                // exactly, so this is not a substring search.
                if (query != null && !string.Equals(query, chart.Name))
                    continue;

                // This works because ParseIndexYamlAsync yields all versions of one name together,
                // so a name never comes back after later names.
                var isNewName = seen.Add(chart.Name);
                if (isNewName)
                    count++;

                if (count <= (skip ?? 0))
                    continue;

                if (maxCount != null && isNewName && count > (skip ?? 0) + maxCount)
                    break;

                yield return chart;
            }
        }
    }

    private static string CombineUrls(string? url1, string url2)
    {
        if (url2.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url2.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return url2;

        return $"{url1.AsSpan().TrimEnd('/')}/{url2.AsSpan().TrimStart('/')}";
    }

    /// <summary>
    /// Loads every YAML document from the cached, fully buffered response. Only mapping roots with
    /// an "entries" mapping are used; each entry key is a chart name whose sequence items (mappings
    /// only) are its versions. For example, entries {app: [v1, v2], db: [v1]} yields (app,v1),
    /// (app,v2), (db,v1). Load reads the whole text before returning, so the deferred query can run
    /// after the reader is disposed.
    /// </summary>
    private static async Task<IEnumerable<(string, YamlMappingNode)>> ParseIndexYamlAsync(Connector connector, string yamlUrl, CancellationToken cancellationToken)
    {
        using var reader = await connector.GetCachedTextReaderAsync(yamlUrl, bufferEntireResponse: true, cancellationToken).ConfigureAwait(false);
        var yaml = new YamlStream();
        yaml.Load(reader);
        return
            from doc in yaml.Documents
            where doc.RootNode is YamlMappingNode
            let root = (YamlMappingNode)doc.RootNode
            let entries = root["entries"] as YamlMappingNode
            where entries != null
            from entry in entries
            let entryNode = entry.Value as YamlSequenceNode
            where entryNode != null
            let chartName = entry.Key.ToString()
            from yamlVersionNode in entryNode.Children.OfType<YamlMappingNode>()
            select (chartName, yamlVersionNode);
    }

    /// <summary>
    /// Turns Artifact Hub API JSON into chart metadata. Manifest is null because the API response
    /// carries no Chart.yaml.
    /// </summary>
    private sealed class ArtifactHubChart : IHelmChart
    {
        public ArtifactHubChart(Connector connector, ArtifactHubChart2 packageObj, ArtifactHubChartVersion? versionObj = null)
        {
            this.Connector = connector;
            // With no version object, the package object stands in for it. Only its Ts timestamp
            // is read; every other field comes from the package object.
            versionObj ??= packageObj;

            if (packageObj.Repository.Name == null || packageObj.Repository.Url == null)
                throw new InvalidPackageException("ArtifactHub package missing required repository name and url properties.");

            // The group is the repository name, so this PUrl maps back onto the
            // packages/helm/{group}/{name}/{version} path that GetChartAsync builds.
            this.PUrl = new PackageVersionId(new PackageNameId(FeedType.Helm, packageObj.Name, packageObj.Repository.Name), packageObj.Version);
            this.RepositoryUrl = packageObj.Repository.Url;

            // A readme is preferred and treated as Markdown, with the plain description as the
            // second choice. With neither, Description stays null.
            if (packageObj.Readme != null)
            {
                this.Description = new FormattedText(packageObj.Readme, TextFormat.Markdown);
            }
            else if (packageObj.Description != null)
            {
                this.Description = new FormattedText(packageObj.Description, TextFormat.Text);
            }

            if (packageObj.License != null)
            {
                this.LicenseDeclaration = new PackageLicenseDeclaration.Spdx(packageObj.License);
            }
            else
            {
                this.LicenseDeclaration = new PackageLicenseDeclaration.None();
            }

            this.Deprecated = packageObj.Deprecated;
            
            if (versionObj.Ts != null)
            {
                // Ts is read as seconds since the Unix epoch and converted to UTC.
                this.Published = DateTimeOffset.FromUnixTimeSeconds((long)versionObj.Ts).UtcDateTime;
            }

            if (packageObj.LogoImageId != null)
            {
                // The logo image id is appended to a fixed image path; without one, IconUrl stays
                // null.
                this.IconUrl = "https://artifacthub.io/image/" + packageObj.LogoImageId;
            }
        }

        public string RepositoryUrl { get; }
        ChartYamlMetadata? IHelmChart.Manifest => null;
        public Connector Connector { get; }
        public bool Deprecated { get; }
        public FormattedText? Description { get; }
        public PackageLicenseDeclaration LicenseDeclaration { get; }
        public DateTime? Published { get; }
        public PackageVersionId PUrl { get; }
        public string? IconUrl { get; }

        bool? IPackageMetadata.AllowOverride => null;
        string? IPackageMetadata.DeprecationReason => null;
        long? IPackageMetadata.Downloads => null;
        long? IPackageMetadata.Size => null;
        FeedPackageState IPackageMetadata.PackageState => FeedPackageState.Remote;
        bool IPackageMetadata.Listed => true;
        string? IPackageMetadata.OriginUrl => this.Connector?.ConnectorUrl;
        string? IPackageMetadata.PublishedBy => null;
        byte[]? IPackageMetadata.MD5 => null;
        byte[]? IPackageMetadata.SHA1 => null;
        byte[]? IPackageMetadata.SHA256 => null;
        byte[]? IPackageMetadata.SHA512 => null;
        IFeedPackageVersionTable? IPackageMetadata.LocalPackageInfo => null;
    }
    /// <summary>
    /// Keeps the name and version from the index entry but adds the repository name as group.
    /// Charts found through GetChartsInRepositoryAsync therefore match API-mode lookups.
    /// </summary>
    private class IndexYamlChartFromArtifactHub : IndexYamlChart
    {
        public IndexYamlChartFromArtifactHub(Connector connector, YamlMappingNode node, string repositoryName) : base(connector, node)
        {
            this.PUrl = new PackageVersionId(new PackageNameId(FeedType.Helm, base.PUrl.Name.Name, repositoryName), base.PUrl.Version);
        }

        public override PackageVersionId PUrl { get; }
    }

    /// <summary>
    /// ChartYamlMetadata reads the chart fields from the version node. This class adds the created
    /// time, digest and URLs from the index entry, and it serves as its own manifest.
    /// </summary>
    private class IndexYamlChart : ChartYamlMetadata, IHelmChart
    {
        public IndexYamlChart(Connector connector, YamlMappingNode node) : base(node)
        {
            this.Connector = connector;

            // A missing or unparsable created value leaves Published null.
            if (TryReadString(node, "created", out var created) && DateTimeOffset.TryParse(created, out var createdTime))
            {
                this.Published = createdTime.UtcDateTime;
            }
            if (TryReadString(node, "digest", out var digest))
            {
                // Strips an optional "sha256:" prefix before parsing the hex. The result is
                // exposed as the SHA256 bytes.
                digest = digest.Substring(digest.StartsWith("sha256:") ? "sha256:".Length : 0);
                this.Digest = HexString.Parse(digest);
            }
            if (TryReadStringList(node, "urls", out var urls))
            {
                this.Urls = urls;
            }
        }

        /// <summary>
        /// Null when the entry has no urls list. DownloadChartAsync then falls back to the chart's
        /// DownloadUrl.
        /// </summary>
        public IReadOnlyList<string>? Urls { get; }
        public HexString? Digest { get; }
        ChartYamlMetadata? IHelmChart.Manifest => this;
        public Connector Connector { get; }
        public DateTime? Published { get; }
        bool? IPackageMetadata.AllowOverride => null;
        bool IPackageMetadata.Deprecated => false;
        string? IPackageMetadata.DeprecationReason => null;
        long? IPackageMetadata.Downloads => null;
        long? IPackageMetadata.Size => null;
        FeedPackageState IPackageMetadata.PackageState => FeedPackageState.Remote;
        PackageLicenseDeclaration IPackageMetadata.LicenseDeclaration => new PackageLicenseDeclaration.None();
        bool IPackageMetadata.Listed => true;
        string? IPackageMetadata.OriginUrl => this.Connector?.ConnectorUrl;
        string? IPackageMetadata.PublishedBy => null;
        byte[]? IPackageMetadata.MD5 => null;
        byte[]? IPackageMetadata.SHA1 => null;
        byte[]? IPackageMetadata.SHA256 => this.Digest?.ToByteArray();
        byte[]? IPackageMetadata.SHA512 => null;
        string? IPackageMetadata.IconUrl => null;
        IFeedPackageVersionTable? IPackageMetadata.LocalPackageInfo => null;
    }
}

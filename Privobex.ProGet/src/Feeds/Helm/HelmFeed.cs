using System.IO.Compression;
using ICSharpCode.SharpZipLib.Tar;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using YamlDotNet.RepresentationModel;

namespace Privobex.ProGet.Feeds.Helm;

/// <summary>
/// Feed of Helm charts (.tgz archives holding a Chart.yaml). Charts are served to the helm client
/// through a generated index.yaml whose download URLs are relative to it.
/// </summary>
public sealed class HelmFeed(Data.Tables.Feeds f) : PackageFeed<FeedPackageVersions_Extended, SemanticVersion2, ChartYamlFile, IHelmChart, HelmConnector>(f)
{
    public override IEnumerable<string> PackageFileExtensions { get; } = [".tgz"];
    public override string DefaultRootStoragePath => ProGetConfig.Storage.HelmPackagesLibrary;
    public override bool HasMultiplePackagesPerVersion => false;
    protected override PackageFileArchiveType ArchiveType => PackageFileArchiveType.Tgz;

    public static HelmFeed? GetHelmFeed(int feedId)
    {
        var feed = DB.Feeds_GetFeed(feedId);
        return feed != null ? new HelmFeed(feed) : null;
    }

    public IEnumerable<IHelmChart> EnumerateAllLocalCharts()
    {
        return DB.FeedPackageVersions_GetPackageVersions(this.FeedId, null, FeedTypes.ToPUrlPackageType(this.FeedType)).Select(this.GetLocalPackage);
    }

    /// <summary>
    /// Builds the index.yaml of one hub repository (from the connectors that use the hub API), or,
    /// without a repository, of the feed's ungrouped local charts and its other connectors' charts.
    /// Each entry repeats the chart's Chart.yaml fields and adds its URL, creation time and digest.
    /// </summary>
    public async Task<YamlDocument> BuildIndexYamlAsync(string? repository, CancellationToken cancellationToken)
    {
        var charts = new List<IHelmChart>();
        if (repository == null)
            charts.AddRange(this.EnumerateAllLocalCharts().Where(c => c.PUrl.Name.Group == null));

        foreach (var connector in this.Connectors)
        {
            if (repository != null && connector.UseArtifactHubApi)
            {
                await foreach (var chart in connector.GetChartsInRepositoryAsync(repository, cancellationToken).ConfigureAwait(false))
                    charts.Add(chart);
            }
            else if (repository == null && !connector.UseArtifactHubApi)
            {
                charts.AddRange(await connector.GetChartsFromIndexYamlAsync(cancellationToken).ConfigureAwait(false));
            }
        }

        var entries = new YamlMappingNode();
        // Local charts come first, so a connector chart with the same name and version is left out.
        foreach (var group in charts.Where(c => c.Manifest != null).DistinctBy(c => (c.PUrl.Name.Name, c.PUrl.Version)).GroupBy(c => c.PUrl.Name.Name))
        {
            var versions = new YamlSequenceNode();
            foreach (var chart in group.OrderByDescending(c => SemanticVersion2.TryParse(c.PUrl.Version)))
            {
                var entry = new YamlMappingNode(chart.Manifest!.Node.Children.Where(c => c.Key is not YamlScalarNode { Value: "urls" or "created" or "digest" }));
                var relativeUrl = repository == null ? IHelmChart.GetUrlFromPurl(chart.PUrl) : IHelmChart.GetUrlFromPurl(new PackageVersionId(new PackageNameId(FeedType.Helm, chart.PUrl.Name.Name), chart.PUrl.Version));
                entry.Add("urls", new YamlSequenceNode(new YamlScalarNode(relativeUrl)));
                if (chart.Published is { } published)
                    entry.Add("created", DateTime.SpecifyKind(published, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"));
                if (chart.SHA256 is { } sha256)
                    entry.Add("digest", Convert.ToHexStringLower(sha256));
                versions.Add(entry);
            }
            entries.Add(group.Key, versions);
        }

        return new YamlDocument(new YamlMappingNode(
            new YamlScalarNode("apiVersion"), new YamlScalarNode("v1"),
            new YamlScalarNode("entries"), entries,
            new YamlScalarNode("generated"), new YamlScalarNode(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"))
        ));
    }

    /// <summary>
    /// The container images a stored chart's values.yaml names: "image: repo:tag" values, and image
    /// mappings with repository (and optional registry and tag) keys. Images on this server's host
    /// are resolved to their container feed; then RepositoryName is the repository in that feed.
    /// </summary>
    public async Task<IReadOnlyList<HelmChartContainerImage>> GetContainerImagesFromValuesYamlAsync(IHelmChart chart, CancellationToken cancellationToken = default)
    {
        using var stream = await this.OpenLocalPackageAsync(chart.PUrl, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (stream == null)
            return [];

        YamlNode? values = null;
        using (var gzip = new GZipStream(stream, CompressionMode.Decompress, true))
        using (var tar = new TarInputStream(gzip, PrivobexLib.UTF8Encoding) { IsStreamOwner = false })
        {
            TarEntry? entry;
            while ((entry = tar.GetNextEntry()) != null)
            {
                // values.yaml of the chart itself, at most one folder below the archive root.
                if (string.Equals(PathEx.GetFileName(entry.Name), "values.yaml", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(PathEx.GetDirectoryName(PathEx.GetDirectoryName(entry.Name))))
                {
                    using var buffer = new MemoryStream();
                    tar.CopyEntryContents(buffer);
                    buffer.Position = 0;
                    var yaml = new YamlStream();
                    yaml.Load(new StreamReader(buffer, PrivobexLib.UTF8Encoding));
                    values = yaml.Documents.FirstOrDefault()?.RootNode;
                    break;
                }
            }
        }

        var images = new List<HelmChartContainerImage>();
        if (values != null)
            FindImages(values, images);

        var host = !string.IsNullOrWhiteSpace(ProGetConfig.Web.BaseUrl) ? new Uri(ProGetConfig.Web.BaseUrl).Host : null;
        return images.Select(i => Resolve(i, host)).Distinct().ToList();

        static HelmChartContainerImage Resolve(HelmChartContainerImage image, string? host)
        {
            // "host/feed/repository" or "host:port/feed/repository" (as the registry's address is
            // shown) names a repository of one of this server's container feeds.
            var slash = image.RepositoryName.IndexOf('/');
            if (host == null || slash < 0 || !string.Equals(image.RepositoryName[..slash].Split(':')[0], host, StringComparison.OrdinalIgnoreCase))
                return image;

            var segments = image.RepositoryName[(slash + 1)..].Split('/', 2);
            if (segments.Length < 2 || !Feed.TryGetFeed(segments[0], out var feed))
                return image;

            return image with { RepositoryName = segments[1], FeedId = feed.FeedId, FeedName = feed.FeedName };
        }
    }

    private static void FindImages(YamlNode node, List<HelmChartContainerImage> images)
    {
        static string? scalar(YamlMappingNode m, string key) => m.Children.TryGetValue(new YamlScalarNode(key), out var v) && v is YamlScalarNode s && !string.IsNullOrWhiteSpace(s.Value) ? s.Value : null;

        if (node is YamlSequenceNode sequence)
        {
            foreach (var child in sequence.Children)
                FindImages(child, images);
        }
        else if (node is YamlMappingNode mapping)
        {
            foreach (var (key, value) in mapping.Children)
            {
                if (key is YamlScalarNode { Value: "image" } && value is YamlScalarNode { Value: { Length: > 0 } reference })
                {
                    // A colon after the last slash separates the tag; one before it belongs to a port.
                    var colon = reference.LastIndexOf(':');
                    images.Add(colon > reference.LastIndexOf('/') ? new(reference[..colon], reference[(colon + 1)..]) : new(reference, null));
                }
                else if (key is YamlScalarNode { Value: "image" } && value is YamlMappingNode image && scalar(image, "repository") is { } repository)
                {
                    var registry = scalar(image, "registry");
                    images.Add(new(registry != null ? registry.TrimEnd('/') + "/" + repository : repository, scalar(image, "tag")));
                }
                else
                {
                    FindImages(value, images);
                }
            }
        }
    }

    protected override IHelmChart GetLocalPackage(FeedPackageVersions_Extended row) => new LocalPackage(row);
    protected override string GetStoragePath(PackageVersionId purl) => IHelmChart.GetUrlFromPurl(purl);

    private sealed class LocalPackage(FeedPackageVersions_Extended row) : LocalPackageMetadata(row), IHelmChart
    {
        ChartYamlMetadata? IHelmChart.Manifest => this.Manifest;
    }
}

/// <summary>
/// A container image named in a chart's values; FeedId and FeedName are set when the image is in a
/// container feed of this server.
/// </summary>
public sealed record HelmChartContainerImage(string RepositoryName, string? Tag, int? FeedId = null, string? FeedName = null);

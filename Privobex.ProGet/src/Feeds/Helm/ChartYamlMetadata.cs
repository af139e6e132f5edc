using System.Diagnostics.CodeAnalysis;
using YamlDotNet.RepresentationModel;

namespace Privobex.ProGet.Feeds.Helm;

/// <summary>
/// The fields of a chart's Chart.yaml, or of its entry in a repository's index.yaml (which repeats
/// them). Missing fields are null or empty lists; name and version are required.
/// </summary>
public abstract class ChartYamlMetadata
{
    protected ChartYamlMetadata(YamlMappingNode node)
    {
        this.Node = node;
        this.Name = TryReadString(node, "name", out var name) ? name : throw new InvalidPackageException("Chart.yaml has no name.");
        this.Version = TryReadString(node, "version", out var version) ? version : throw new InvalidPackageException("Chart.yaml has no version.");
        if (TryReadString(node, "description", out var description))
            this.Description = new FormattedText(description, TextFormat.Text);
        this.Type = TryReadString(node, "type", out var type) ? type : null;
        this.AppVersion = TryReadString(node, "appVersion", out var appVersion) ? appVersion : null;
        this.KubeVersion = TryReadString(node, "kubeVersion", out var kubeVersion) ? kubeVersion : null;
        this.Home = TryReadString(node, "home", out var home) ? home : null;
        this.Keywords = TryReadStringList(node, "keywords", out var keywords) ? keywords : [];
        this.Sources = TryReadStringList(node, "sources", out var sources) ? sources : [];

        this.Maintainers = Mappings(node, "maintainers")
            .Select(m => new MaintainerInfo(TryReadString(m, "name", out var n) ? n : null, TryReadString(m, "email", out var e) ? e : null, TryReadString(m, "url", out var u) ? u : null))
            .ToList();

        // Dependencies without a name cannot be shown and are skipped.
        this.Dependencies = Mappings(node, "dependencies")
            .Where(d => TryReadString(d, "name", out _))
            .Select(d => new DependencyInfo(TryReadString(d, "name", out var n) ? n : "", TryReadString(d, "version", out var v) ? v : null, TryReadString(d, "repository", out var r) ? r : null))
            .ToList();

        if (node.Children.TryGetValue(new YamlScalarNode("annotations"), out var annotations) && annotations is YamlMappingNode annotationsNode
            && TryReadString(annotationsNode, "artifacthub.io/license", out var license))
        {
            this.ArtifacthubLicense = license;
        }
    }

    public string Name { get; }
    public string Version { get; }
    public FormattedText? Description { get; }
    /// <summary>
    /// "application" or "library".
    /// </summary>
    public string? Type { get; }
    public string? AppVersion { get; }
    public string? KubeVersion { get; }
    public string? Home { get; }
    public IReadOnlyList<string> Keywords { get; }
    public IReadOnlyList<string> Sources { get; }
    public IReadOnlyList<MaintainerInfo> Maintainers { get; }
    public IReadOnlyList<DependencyInfo> Dependencies { get; }
    /// <summary>
    /// The licence named by the artifacthub.io/license annotation.
    /// </summary>
    public string? ArtifacthubLicense { get; }
    /// <summary>
    /// The fields as read, which a repository index repeats for each chart.
    /// </summary>
    internal YamlMappingNode Node { get; }
    public virtual PackageVersionId PUrl => new(new PackageNameId(FeedType.Helm, this.Name), this.Version);

    /// <summary>
    /// True when the key holds a non-empty scalar.
    /// </summary>
    protected static bool TryReadString(YamlMappingNode node, string key, [NotNullWhen(true)] out string? value)
    {
        value = node.Children.TryGetValue(new YamlScalarNode(key), out var child) && child is YamlScalarNode scalar && !string.IsNullOrEmpty(scalar.Value) ? scalar.Value : null;
        return value != null;
    }
    /// <summary>
    /// True when the key holds a sequence; its non-empty scalar items are returned.
    /// </summary>
    protected static bool TryReadStringList(YamlMappingNode node, string key, [NotNullWhen(true)] out IReadOnlyList<string>? values)
    {
        values = node.Children.TryGetValue(new YamlScalarNode(key), out var child) && child is YamlSequenceNode sequence
            ? sequence.Children.OfType<YamlScalarNode>().Select(s => s.Value).Where(s => !string.IsNullOrEmpty(s)).ToList()!
            : null;
        return values != null;
    }
    private static IEnumerable<YamlMappingNode> Mappings(YamlMappingNode node, string key)
    {
        return node.Children.TryGetValue(new YamlScalarNode(key), out var child) && child is YamlSequenceNode sequence
            ? sequence.Children.OfType<YamlMappingNode>()
            : [];
    }

    public sealed record MaintainerInfo(string? Name, string? Email, string? Url);

    /// <summary>
    /// A chart this chart depends on; the version is a range, so it names no single package version.
    /// </summary>
    public sealed record DependencyInfo(string Name, string? Version, string? Repository)
    {
        public IDisplayableDependency ToBrowsablePackageDependency() => IDisplayableDependency.CreateDefault(this.Name, this.Version ?? string.Empty);
    }
}

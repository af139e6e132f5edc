using System.Text.RegularExpressions;

namespace Privobex.ProGet.Feeds.Docker;

/// <summary>
/// A tag of a container image. A tag that is a semantic version (1.2.3, 1.2.3-rc.1) is strict: it
/// names a release, which strict versioning orders and builds the alias tags from.
/// </summary>
public sealed partial class DockerTag
{
    private DockerTag(string name)
    {
        this.Name = name;
        this.Version = SemanticVersion2.TryParse(name);
    }

    public string Name { get; }
    /// <summary>
    /// The release version of a strict tag; null for any other tag.
    /// </summary>
    public SemanticVersion2? Version { get; }
    public bool IsStrict => this.Version is not null;

    /// <summary>
    /// Without acceptReferences, only valid tag names (up to 128 letters, digits, '_', '.', '-', not
    /// starting with '.' or '-') are accepted; with it, any other image reference text (such as a
    /// digest) is kept as a non-strict tag.
    /// </summary>
    public static DockerTag Create(string name, bool acceptReferences)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        if (!acceptReferences && !TagRegex().IsMatch(name))
            throw new ArgumentException($"\"{name}\" is not a valid tag.", nameof(name));

        return new DockerTag(name);
    }

    /// <summary>
    /// Strict tags sort by version and above all other tags, which sort by name.
    /// </summary>
    public static int Compare(DockerTag? a, DockerTag? b)
    {
        if (ReferenceEquals(a, b))
            return 0;
        if (a is null)
            return -1;
        if (b is null)
            return 1;
        if (a.IsStrict != b.IsStrict)
            return a.IsStrict ? 1 : -1;
        return a.IsStrict ? SemanticVersion2.Compare(a.Version, b.Version) : string.CompareOrdinal(a.Name, b.Name);
    }

    public override string ToString() => this.Name;

    [GeneratedRegex(@"^[A-Za-z0-9_][A-Za-z0-9_.-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex TagRegex();
}

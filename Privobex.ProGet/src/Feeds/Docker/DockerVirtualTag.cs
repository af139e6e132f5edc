using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;

namespace Privobex.ProGet.Feeds.Docker;

/// <summary>
/// An alias tag that strict versioning keeps pointed at the newest matching release: "latest"
/// (newest stable release), "latest-unstable" (newest release, prereleases included), "{major}"
/// and "{major}.{minor}".
/// </summary>
public sealed class DockerVirtualTag : IEquatable<DockerVirtualTag>, IComparable<DockerVirtualTag>
{
    public static readonly DockerVirtualTag Latest = new(0, null, null);
    public static readonly DockerVirtualTag LatestUnstable = new(1, null, null);

    // 0: latest, 1: latest-unstable, 2: major or major.minor
    private readonly int kind;

    private DockerVirtualTag(int kind, BigInteger? major, BigInteger? minor)
    {
        this.kind = kind;
        this.Major = major;
        this.Minor = minor;
    }
    public DockerVirtualTag(BigInteger major) : this(2, major, null)
    {
    }
    public DockerVirtualTag(BigInteger major, BigInteger minor) : this(2, major, minor)
    {
    }

    public BigInteger? Major { get; }
    public BigInteger? Minor { get; }

    public static bool TryParse(string? s, [MaybeNullWhen(false)] out DockerVirtualTag tag)
    {
        tag = s switch
        {
            "latest" => Latest,
            "latest-unstable" => LatestUnstable,
            _ => null
        };
        if (tag is not null || string.IsNullOrEmpty(s))
            return tag is not null;

        var parts = s.Split('.');
        if (parts.Length > 2 || parts.Any(p => p.Length == 0 || !p.All(char.IsAsciiDigit)))
            return false;

        var major = BigInteger.Parse(parts[0], CultureInfo.InvariantCulture);
        tag = parts.Length == 1 ? new DockerVirtualTag(major) : new DockerVirtualTag(major, BigInteger.Parse(parts[1], CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// "latest" takes stable releases only; the numeric aliases take every release of their major
    /// (and minor) version.
    /// </summary>
    public bool MatchesVersion(SemanticVersion2 version)
    {
        return this.kind switch
        {
            0 => version.Prerelease is null,
            1 => true,
            _ => version.Major == this.Major && (this.Minor is null || version.Minor == this.Minor)
        };
    }

    public int CompareTo(DockerVirtualTag? other)
    {
        if (other is null)
            return 1;
        var result = this.kind.CompareTo(other.kind);
        if (result == 0)
            result = Nullable.Compare(this.Major, other.Major);
        if (result == 0)
            result = Nullable.Compare(this.Minor, other.Minor);
        return result;
    }
    public bool Equals(DockerVirtualTag? other) => other is not null && this.CompareTo(other) == 0;
    public override bool Equals(object? obj) => this.Equals(obj as DockerVirtualTag);
    public override int GetHashCode() => HashCode.Combine(this.kind, this.Major, this.Minor);
    public override string ToString() => this.kind switch
    {
        0 => "latest",
        1 => "latest-unstable",
        _ => this.Minor is null ? this.Major.ToString()! : $"{this.Major}.{this.Minor}"
    };
}

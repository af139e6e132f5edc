using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// A SemVer 2.0.0 version: reference wrapper over ValueSemanticVersion2 with the equality, ordering
/// and parsing interfaces the feeds require. Build metadata is ignored by equality and ordering.
/// </summary>
public sealed class SemanticVersion2 : IEquatable<SemanticVersion2>, IComparable<SemanticVersion2>, IComparable, IPackageVersion<SemanticVersion2>, IParsable<SemanticVersion2>
{
    private readonly ValueSemanticVersion2 v;
    private SemanticVersion2(ValueSemanticVersion2 v) => this.v = v;

    public BigInteger Major => this.v.Major;
    public BigInteger Minor => this.v.Minor;
    public BigInteger Patch => this.v.Patch;
    public string? Prerelease => this.v.Prerelease;
    public string? Build => this.v.Build;
    public bool IsPrerelease => this.Prerelease is not null;

    public static bool operator ==(SemanticVersion2? a, SemanticVersion2? b) => Equals(a, b);
    public static bool operator !=(SemanticVersion2? a, SemanticVersion2? b) => !Equals(a, b);
    public static bool operator <(SemanticVersion2? a, SemanticVersion2? b) => Compare(a, b) < 0;
    public static bool operator >(SemanticVersion2? a, SemanticVersion2? b) => Compare(a, b) > 0;
    public static bool operator <=(SemanticVersion2? a, SemanticVersion2? b) => Compare(a, b) <= 0;
    public static bool operator >=(SemanticVersion2? a, SemanticVersion2? b) => Compare(a, b) >= 0;

    public static SemanticVersion2 Parse(string s) => new(ValueSemanticVersion2.Parse(s));
    public static SemanticVersion2 Parse(string s, IFormatProvider? provider) => Parse(s);
    /// <summary>
    /// Returns null when the string is not a valid semantic version.
    /// </summary>
    public static SemanticVersion2? TryParse(string? s) => ValueSemanticVersion2.TryParse(s, out var v) ? new SemanticVersion2(v) : null;
    /// <summary>
    /// Turns the escaped version segment of a URL back into version text.
    /// </summary>
    public static string FromUri(string s) => Uri.UnescapeDataString(s);

    /// <summary>
    /// A null value sorts below any version.
    /// </summary>
    public static int Compare(SemanticVersion2? a, SemanticVersion2? b)
    {
        if (ReferenceEquals(a, b))
            return 0;
        if (a is null)
            return -1;
        if (b is null)
            return 1;
        return ValueSemanticVersion2.Compare(in a.v, in b.v);
    }
    public static bool Equals(SemanticVersion2? a, SemanticVersion2? b) => a is null ? b is null : b is not null && ValueSemanticVersion2.Equals(in a.v, in b.v);

    public int CompareTo(SemanticVersion2? other) => Compare(this, other);
    public bool Equals(SemanticVersion2? other) => Equals(this, other);
    public override bool Equals(object? obj) => Equals(this, obj as SemanticVersion2);
    public override int GetHashCode() => this.v.GetHashCode();
    public override string ToString() => this.v.ToString("G");
    /// <summary>
    /// "G" includes the build metadata; "U" omits it.
    /// </summary>
    public string ToString(string format) => this.v.ToString(format);
    public bool MajorMinorEquals(SemanticVersion2 other) => other is not null && this.Major == other.Major && this.Minor == other.Minor;

    int IComparable.CompareTo(object? obj) => this.CompareTo(obj as SemanticVersion2);
    string IPackageVersion.ToNormalizedUniqueString() => this.ToString("U");
    static bool IParsable<SemanticVersion2>.TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out SemanticVersion2 result) => (result = TryParse(s)!) is not null;
}

using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds.Debian2;

namespace Privobex.ProGet.Feeds.Debian;

/// <summary>
/// A Debian package version, [epoch:]upstream[-revision], ordered the way dpkg orders them (the
/// same rules as <see cref="Debian2Version"/>, which does the parsing and comparing). "0:" is the
/// default epoch, so "0:1.0" and "1.0" are the same version.
/// </summary>
public sealed partial class DebianVersion : IEquatable<DebianVersion>, IComparable<DebianVersion>, IPackageVersion<DebianVersion>
{
    private readonly Debian2Version version;

    private DebianVersion(Debian2Version version) => this.version = version;

    bool IPackageVersion.IsPrerelease => false;

    public static DebianVersion Parse(string s) => TryParse(s, out var v) ? v : throw new ArgumentException($"Invalid Debian version: {s}", nameof(s));
    public static bool TryParse([NotNullWhen(true)] string? s, [MaybeNullWhen(false)] out DebianVersion value)
    {
        if (Debian2Version.TryParse(s, out var v))
        {
            value = new DebianVersion(v);
            return true;
        }

        value = null;
        return false;
    }

    public static int Compare(DebianVersion? a, DebianVersion? b)
    {
        if (ReferenceEquals(a, b))
            return 0;
        if (a is null)
            return -1;
        if (b is null)
            return 1;

        return Debian2Version.Compare(a.version, b.version);
    }

    public static bool operator ==(DebianVersion? a, DebianVersion? b) => Compare(a, b) == 0;
    public static bool operator !=(DebianVersion? a, DebianVersion? b) => Compare(a, b) != 0;
    public static bool operator <(DebianVersion? a, DebianVersion? b) => Compare(a, b) < 0;
    public static bool operator >(DebianVersion? a, DebianVersion? b) => Compare(a, b) > 0;
    public static bool operator <=(DebianVersion? a, DebianVersion? b) => Compare(a, b) <= 0;
    public static bool operator >=(DebianVersion? a, DebianVersion? b) => Compare(a, b) >= 0;

    public bool Equals(DebianVersion? other) => Compare(this, other) == 0;
    public override bool Equals(object? obj) => this.Equals(obj as DebianVersion);
    /// <summary>
    /// dpkg compares digit runs as numbers ("1.01" equals "1.1"), so leading zeros are dropped
    /// before hashing; the revision is left out because an absent one equals "0".
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(this.version.Epoch, LeadingZerosRegex().Replace(this.version.UpstreamVersion.ToString(), string.Empty));
    public int CompareTo(DebianVersion? other) => Compare(this, other);
    public override string ToString() => this.version.RawValue;

    /// <summary>
    /// The version without a "0:" epoch, e.g. "0:1.2-1" gives "1.2-1".
    /// </summary>
    public string ToNormalizedUniqueString() => this.version.Epoch == 0 && this.version.RawValue.Contains(':') ? this.version.RawValue[(this.version.RawValue.IndexOf(':') + 1)..] : this.version.RawValue;

    [GeneratedRegex(@"(?<![0-9])0+(?=[0-9])")]
    private static partial Regex LeadingZerosRegex();

    static DebianVersion IParsable<DebianVersion>.Parse(string s, IFormatProvider? provider) => Parse(s);
    static bool IParsable<DebianVersion>.TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out DebianVersion result) => TryParse(s, out result);
}

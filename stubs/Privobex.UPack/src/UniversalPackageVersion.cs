// Stands in for Privobex.UPack.UniversalPackageVersion from the maker's UPack library: a semantic
// version (major.minor.patch[-prerelease][+build]) as universal packages use it.
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Privobex.UPack;

/// <summary>
/// Ordered by semantic versioning precedence: a prerelease sorts below its stable version, and
/// prerelease identifiers compare one by one, numbers numerically and below text. Build metadata is
/// kept but takes no part in ordering or equality. An empty prerelease is stored as null.
/// </summary>
public sealed partial class UniversalPackageVersion : IEquatable<UniversalPackageVersion>, IComparable<UniversalPackageVersion>, IComparable
{
    public UniversalPackageVersion(BigInteger major, BigInteger minor, BigInteger patch)
        : this(major, minor, patch, null)
    {
    }
    public UniversalPackageVersion(BigInteger major, BigInteger minor, BigInteger patch, string? prerelease, string? build = null)
    {
        this.Major = major;
        this.Minor = minor;
        this.Patch = patch;
        this.Prerelease = string.IsNullOrEmpty(prerelease) ? null : prerelease;
        this.Build = string.IsNullOrEmpty(build) ? null : build;
    }

    public BigInteger Major { get; }
    public BigInteger Minor { get; }
    public BigInteger Patch { get; }
    public string? Prerelease { get; }
    public string? Build { get; }

    public static UniversalPackageVersion Parse(string s) => TryParse(s) ?? throw new FormatException($"Invalid universal package version: {s}");
    /// <summary>
    /// Returns null when the text is not a version.
    /// </summary>
    public static UniversalPackageVersion? TryParse(string? s)
    {
        var m = VersionRegex().Match(s ?? string.Empty);
        if (!m.Success)
            return null;

        return new UniversalPackageVersion(
            BigInteger.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
            BigInteger.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
            BigInteger.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
            m.Groups[4].Value,
            m.Groups[5].Value
        );
    }

    public static int Compare(UniversalPackageVersion? a, UniversalPackageVersion? b) => a is null ? (b is null ? 0 : -1) : a.CompareTo(b);

    public int CompareTo(UniversalPackageVersion? other)
    {
        if (other is null)
            return 1;

        int c = this.Major.CompareTo(other.Major);
        if (c == 0)
            c = this.Minor.CompareTo(other.Minor);
        if (c == 0)
            c = this.Patch.CompareTo(other.Patch);
        if (c != 0 || this.Prerelease == other.Prerelease)
            return c;

        if (this.Prerelease == null)
            return 1;
        if (other.Prerelease == null)
            return -1;

        var a = this.Prerelease.Split('.');
        var b = other.Prerelease.Split('.');
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            bool aNumeric = BigInteger.TryParse(a[i], NumberStyles.None, CultureInfo.InvariantCulture, out var an);
            bool bNumeric = BigInteger.TryParse(b[i], NumberStyles.None, CultureInfo.InvariantCulture, out var bn);
            c = aNumeric && bNumeric ? an.CompareTo(bn) : aNumeric ? -1 : bNumeric ? 1 : string.CompareOrdinal(a[i], b[i]);
            if (c != 0)
                return Math.Sign(c);
        }

        return a.Length.CompareTo(b.Length);
    }
    int IComparable.CompareTo(object? obj) => this.CompareTo(obj as UniversalPackageVersion);

    public bool Equals(UniversalPackageVersion? other) => this.CompareTo(other) == 0;
    public override bool Equals(object? obj) => this.Equals(obj as UniversalPackageVersion);
    public override int GetHashCode() => HashCode.Combine(this.Major, this.Minor, this.Patch, this.Prerelease);
    public override string ToString() => $"{this.Major}.{this.Minor}.{this.Patch}{(this.Prerelease != null ? "-" + this.Prerelease : "")}{(this.Build != null ? "+" + this.Build : "")}";

    public static bool operator ==(UniversalPackageVersion? a, UniversalPackageVersion? b) => Compare(a, b) == 0;
    public static bool operator !=(UniversalPackageVersion? a, UniversalPackageVersion? b) => Compare(a, b) != 0;
    public static bool operator <(UniversalPackageVersion? a, UniversalPackageVersion? b) => Compare(a, b) < 0;
    public static bool operator >(UniversalPackageVersion? a, UniversalPackageVersion? b) => Compare(a, b) > 0;
    public static bool operator <=(UniversalPackageVersion? a, UniversalPackageVersion? b) => Compare(a, b) <= 0;
    public static bool operator >=(UniversalPackageVersion? a, UniversalPackageVersion? b) => Compare(a, b) >= 0;

    [GeneratedRegex(@"^([0-9]+)\.([0-9]+)\.([0-9]+)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionRegex();
}

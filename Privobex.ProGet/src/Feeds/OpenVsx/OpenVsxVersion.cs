/*
 * Holds an Open VSX extension version made of exactly three unsigned numeric parts, with parsing,
 * equality and ordering done part by part. It accepts only "major.minor.patch" strings with no
 * prerelease or build suffix, so "1.2.3" is valid while "1.2" and "1.2.3-beta" are rejected. Parse
 * and TryParse share one regex, and the explicit interface members forward to the public ones.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Privobex.ProGet.Feeds.OpenVsx;

/// <inheritdoc/>
public sealed class OpenVsxVersion : IEquatable<OpenVsxVersion>, IComparable<OpenVsxVersion>, IComparable, IParsable<OpenVsxVersion>, IPackageVersion<OpenVsxVersion>
{
    private static readonly Regex VersionRegex = new(@"\A(?<1>[0-9]+)\.(?<2>[0-9]+)\.(?<3>[0-9]+)\z", RegexOptions.Compiled);

    public OpenVsxVersion(ulong major, ulong minor, ulong patch)
    {
        this.Major = major;
        this.Minor = minor;
        this.Patch = patch;
    }

    public ulong Major { get; }
    public ulong Minor { get; }
    public ulong Patch { get; }
    /// <summary>
    /// The version format cannot express a prerelease, so this is constant; OpenVsxManifest reads
    /// the prerelease flag from the vsixmanifest instead.
    /// </summary>
    bool IPackageVersion.IsPrerelease => false;

    /// <inheritdoc/>
    public bool MajorMinorEquals(OpenVsxVersion other)
    {
        if (other == null)
            return false;

        return this.Major == other.Major && this.Minor == other.Minor;
    }
    /// <inheritdoc/>
    public int CompareTo(OpenVsxVersion? other)
    {
        // A null argument compares as -1, so a non-null version orders ahead of null.
        if (other == null)
            return -1;

        // Parts are compared numerically, not as text, so 1.10.0 sorts after 1.9.0.
        int compare = this.Major.CompareTo(other.Major);
        if (compare == 0)
        {
            compare = this.Minor.CompareTo(other.Minor);
            if (compare == 0)
                compare = this.Patch.CompareTo(other.Patch);
        }

        return compare;
    }
    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(this.Major, this.Minor, this.Patch);
    /// <inheritdoc/>
    public override bool Equals(object? obj) => this.Equals(obj as OpenVsxVersion);

    /// <inheritdoc/>
    public bool Equals(OpenVsxVersion? other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other == null)
            return false;

        // Equality uses the parsed numbers, so "01.2.3" and "1.2.3" are equal and both normalize
        // to "1.2.3".
        return this.Major == other.Major && this.Minor == other.Minor && this.Patch == other.Patch;
    }

    /// <inheritdoc/>
    public override string ToString() => $"{this.Major}.{this.Minor}.{this.Patch}";

    /// <inheritdoc/>
    public static OpenVsxVersion Parse(string s)
    {
        // Null or empty input throws an ArgumentException; any other non-matching text throws a
        // FormatException.
        ArgumentException.ThrowIfNullOrEmpty(s);

        if (!TryParse(s, out var result))
            throw new FormatException("Invalid Open VSX version.");

        return result;
    }
    /// <inheritdoc/>
    public static bool TryParse([NotNullWhen(true)] string? s, [MaybeNullWhen(false)] out OpenVsxVersion result)
    {
        result = null;

        if (string.IsNullOrEmpty(s))
            return false;

        var match = VersionRegex.Match(s);
        if (match.Success)
        {
            result = new OpenVsxVersion(ulong.Parse(match.Groups[1].ValueSpan), ulong.Parse(match.Groups[2].ValueSpan), ulong.Parse(match.Groups[3].ValueSpan));
            return true;
        }

        return false;
    }
    int IComparable.CompareTo(object? obj) => this.CompareTo(obj as OpenVsxVersion);
    static OpenVsxVersion IParsable<OpenVsxVersion>.Parse(string s, IFormatProvider? provider) => Parse(s);
    static bool IParsable<OpenVsxVersion>.TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out OpenVsxVersion result) => TryParse(s, out result);
    string IPackageVersion.ToNormalizedUniqueString() => this.ToString();
}

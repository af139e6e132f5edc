/*
 * Holds a SemVer 2.0.0 version with arbitrarily large numeric parts, and parses, orders and
 * formats it. Parse and TryParse share one regex-based parser that reports failure through an
 * error string, so only Parse throws. Equality, hashing and the default ordering all ignore build
 * metadata and compare prerelease text without regard to case. Compare uses build as a final
 * tiebreaker only when asked.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using static Privobex.AH;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Represents the major, minor, patch, prerelease and build components of a SemVer 2.0.0 version.
/// </summary>
internal readonly partial struct ValueSemanticVersion2 : IEquatable<ValueSemanticVersion2>, IComparable<ValueSemanticVersion2>, IComparable
{
    public ValueSemanticVersion2(BigInteger major, BigInteger minor, BigInteger patch, string? prerelease = null, string? build = null)
    {
        this.Major = major;
        this.Minor = minor;
        this.Patch = patch;
        // Empty strings are stored as null, so an empty and an absent prerelease or build compare
        // and hash the same.
        this.Prerelease = prerelease.NullIf(string.Empty);
        this.Build = build.NullIf(string.Empty);
    }

    public BigInteger Major { get; }
    public BigInteger Minor { get; }
    public BigInteger Patch { get; }
    public string? Prerelease { get; }
    public string? Build { get; }

    public static ValueSemanticVersion2 Parse(string s)
    {
        ParseInternal(s, out var error, out var value);

        if (error != null)
            throw new FormatException(error);

        return value;
    }
    public static bool TryParse([NotNullWhen(true)] string? s, out ValueSemanticVersion2 value)
    {
        ParseInternal(s, out var error, out value);

        return error == null;
    }

    public static bool operator ==(in ValueSemanticVersion2 a, in ValueSemanticVersion2 b) => Equals(a, b);
    public static bool operator !=(in ValueSemanticVersion2 a, in ValueSemanticVersion2 b) => !Equals(a, b);
    public static bool operator <(in ValueSemanticVersion2 a, in ValueSemanticVersion2 b) => Compare(a, b) < 0;
    public static bool operator >(in ValueSemanticVersion2 a, in ValueSemanticVersion2 b) => Compare(a, b) > 0;
    public static bool operator <=(in ValueSemanticVersion2 a, in ValueSemanticVersion2 b) => Compare(a, b) <= 0;
    public static bool operator >=(in ValueSemanticVersion2 a, in ValueSemanticVersion2 b) => Compare(a, b) >= 0;

    public static bool Equals(in ValueSemanticVersion2 a, in ValueSemanticVersion2 b)
    {
        // Build metadata is left out, so 1.0.0+a equals 1.0.0+b.
        return a.Major == b.Major && a.Minor == b.Minor && a.Patch == b.Patch && string.Equals(a.Prerelease, b.Prerelease, StringComparison.OrdinalIgnoreCase);
    }
    public static int Compare(in ValueSemanticVersion2 a, in ValueSemanticVersion2 b, bool compareBuild = false)
    {
        // Compares dot-separated identifier lists. nullOrder is the result when the left value is
        // missing and the right one is present, and its negation is returned the other way round.
        int compareString(string? o, string? p, int nullOrder)
        {
            if (o is null && p is null)
                return 0;

            if (o is null && p is not null)
                return nullOrder;

            if (o is not null && p is null)
                return -nullOrder;

            var o1 = o!.Split('.');
            var p1 = p!.Split('.');
            // Walks both lists in step until both run out; if one list runs out first, its owner
            // sorts lower, so alpha sorts before alpha.1.
            for (int i = 0; ; i++)
            {
                var o2 = i < o1.Length ? o1[i] : null;
                var p2 = i < p1.Length ? p1[i] : null;

                if (o2 is null && p2 is null)
                {
                    break;
                }
                else if (o2 is null)
                {
                    return -1;
                }
                else if (p2 is null)
                {
                    return 1;
                }

                // Identifiers that parse as integers compare by value, so 2 sorts before 10. A
                // numeric identifier sorts below a non-numeric one, and two non-numeric ones
                // compare ordinally, ignoring case.
                var numA = BigInteger.TryParse(o2, out var biA);
                var numB = BigInteger.TryParse(p2, out var biB);
                if (numA && numB)
                {
                    var cmp = biA.CompareTo(biB);
                    if (cmp != 0)
                        return cmp;
                }
                else if (!numA && numB)
                {
                    return 1;
                }
                else if (numA && !numB)
                {
                    return -1;
                }
                else
                {
                    var cmp = string.Compare(o2, p2, StringComparison.OrdinalIgnoreCase);
                    if (cmp != 0)
                        return cmp;
                }
            }

            return 0;
        }

        int compare;
        compare = a.Major.CompareTo(b.Major);
        if (compare != 0) return compare;
        compare = a.Minor.CompareTo(b.Minor);
        if (compare != 0) return compare;
        compare = a.Patch.CompareTo(b.Patch);
        if (compare != 0) return compare;

        // With nullOrder 1, a version without a prerelease sorts above one that has it, so 1.0.0
        // is greater than 1.0.0-beta.
        compare = compareString(a.Prerelease, b.Prerelease, 1);
        if (compare != 0) return compare;

        // For build the order is reversed: a missing build sorts below a present one. Build is
        // consulted only when compareBuild is set and everything else is equal.
        if (compareBuild)
            compare = compareString(a.Build, b.Build, -1);

        return compare;
    }

    public bool Equals(ValueSemanticVersion2 other)
    {
        return ValueSemanticVersion2.Equals(this, other);
    }
    public override bool Equals([NotNullWhen(true)] object? obj)
    {
        return obj is ValueSemanticVersion2 version && ValueSemanticVersion2.Equals(this, version);
    }
    public override int GetHashCode()
    {
        // Prerelease is hashed ignoring case, in the same way that Equals compares it.
        return HashCode.Combine(this.Major, this.Minor, this.Patch, StringComparer.OrdinalIgnoreCase.GetHashCode(this.Prerelease ?? string.Empty));
    }
    public override string ToString()
    {
        return this.ToString("G");
    }
    public string ToString(string format)
    {
        // G writes the full version; U leaves out build metadata, so 1.2.3-rc.1+abc becomes
        // 1.2.3-rc.1.
        if (format != "U" && format != "G")
            throw new ArgumentException("Invalid string format specification. Only U or G are valid.");

        StringBuilder sb = new StringBuilder(50);
        sb.Append(this.Major);
        sb.Append('.');
        sb.Append(this.Minor);
        sb.Append('.');
        sb.Append(this.Patch);
        if (this.Prerelease != null)
        {
            sb.Append('-');
            sb.Append(this.Prerelease);
        }
        if (this.Build != null && format != "U")
        {
            sb.Append('+');
            sb.Append(this.Build);
        }
        return sb.ToString();
    }

    public int CompareTo(ValueSemanticVersion2 other)
    {
        return ValueSemanticVersion2.Compare(this, other);
    }
    int IComparable.CompareTo(object? obj)
    {
        // The unboxing cast throws for null or for an object of another type rather than returning
        // an order.
        var other = (ValueSemanticVersion2)obj!;
        return ValueSemanticVersion2.Compare(this, other);
    }

    private static void ParseInternal(string? s, out string? error, out ValueSemanticVersion2 value)
    {
        // A null input is matched as an empty string and so fails the match, giving the same error
        // as any other malformed text.
        var m = SemanticVersionRegex().Match(s ?? string.Empty);
        if (!m.Success)
        {
            error = "String is not a valid semantic version.";
            value = default;
            return;
        }

        // The regex allows only digits here, so these parses cannot fail. BigInteger keeps very
        // large parts from overflowing, and leading zeros are accepted, so 01.2.3 reads as 1.2.3.
        var major = BigInteger.Parse(m.Groups[1].ValueSpan, NumberStyles.Integer);
        var minor = BigInteger.Parse(m.Groups[2].ValueSpan, NumberStyles.Integer);
        var patch = BigInteger.Parse(m.Groups[3].ValueSpan, NumberStyles.Integer);
        var prerelease = m.Groups[4].Value.NullIf(string.Empty);
        var build = m.Groups[5].Value.NullIf(string.Empty);

        error = null;
        value = new(major, minor, patch, prerelease, build);
    }

    /// <summary>
    /// Groups 1 to 3 are the numeric parts, and groups 4 and 5 are the optional prerelease and
    /// build. With explicit capture only these named groups are captured, and an absent optional
    /// group yields an empty value that the parser turns into null.
    /// </summary>
    [GeneratedRegex(@"^(?<1>[0-9]+)\.(?<2>[0-9]+)\.(?<3>[0-9]+)(-(?<4>[0-9a-zA-Z\.-]+))?(\+(?<5>[0-9a-zA-Z\.-]+))?$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
    private static partial Regex SemanticVersionRegex();
}

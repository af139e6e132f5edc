/*
 * Represents a CRAN package version that is checked against a regex and then kept as its raw text.
 * Versions are ordered by walking both strings one numeric segment at a time. Parse and TryParse
 * are the only ways to build one, and the constructor stores the string unchanged. Equality,
 * hashing and ToString all use that raw text, case-insensitively, while Compare reads it as
 * numbers. The operators and interface members forward to the static Equals and Compare, where
 * null sorts below any version.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Privobex.ProGet.Feeds.Cran;

public sealed partial class CranVersion : IEquatable<CranVersion>, IComparable<CranVersion>, IPackageVersion<CranVersion>
{
    public static bool operator ==(CranVersion? a, CranVersion? b) => Equals(a, b);
    public static bool operator !=(CranVersion? a, CranVersion? b) => !Equals(a, b);
    public static bool operator <(CranVersion? a, CranVersion? b) => Compare(a, b) < 0;
    public static bool operator >(CranVersion? a, CranVersion? b) => Compare(a, b) > 0;
    public static bool operator <=(CranVersion? a, CranVersion? b) => Compare(a, b) <= 0;
    public static bool operator >=(CranVersion? a, CranVersion? b) => Compare(a, b) >= 0;

    private CranVersion(string raw)
    {
        this.Raw = raw;
    }

    public string Raw { get; }
    /// <summary>
    /// CRAN versions have no prerelease form here, so this is false for every instance.
    /// </summary>
    bool IPackageVersion.IsPrerelease => false;
    public static CranVersion Parse(string s) => TryParse(s, out var result) ? result : throw new FormatException("Invalid Cran version.");
    public static bool TryParse(string s, [MaybeNullWhen(false)] out CranVersion value)
    {
        if (!string.IsNullOrEmpty(s) && VersionRegex().IsMatch(s))
        {
            value = new CranVersion(s);
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Each side's next segment is compared as a BigInteger, then by the separator that ended it:
    /// end of string ('\0') sorts below '-', which sorts below '.'. For "1.2" against "1.2.1", both
    /// second segments are 2 but end in '\0' versus '.', so the result is -1. Because segments are
    /// read as numbers, "01" and "1" compare as 0, while Equals, which uses the raw text, treats
    /// them as different.
    /// </summary>
    public static int Compare(CranVersion? a, CranVersion? b)
    {
        if (ReferenceEquals(a, b))
            return 0;
        if (a is null)
            return -1;
        if (b is null)
            return 1;

        var sourceSpan = a.Raw.AsSpan();
        var otherSpan = b.Raw.AsSpan();

        while (!sourceSpan.IsEmpty && !otherSpan.IsEmpty)
        {
            if (TryGetNextDigit(ref sourceSpan, out var sourceDigit, out var sourceSeperator))
            {
                if (TryGetNextDigit(ref otherSpan, out var otherDigit, out var otherSeperator))
                {
                    var sorted = sourceDigit.CompareTo(otherDigit);

                    if (sorted == 0)
                        sorted = sourceSeperator.CompareTo(otherSeperator);

                    if (sorted != 0)
                        return sorted;
                }
                else
                {
                    return 1; // otherVersion is shorter, thus less
                }
            }
            else
            {
                return -1; // source is shorter, thus less
            }
        }

        // Reached only when one side runs out first, in which case the side with text left is
        // greater.
        if (sourceSpan.IsEmpty != otherSpan.IsEmpty)
            return sourceSpan.IsEmpty ? -1 : 1;

        return 0;
    }

    public static bool Equals(CranVersion? a, CranVersion? b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null)
            return false;
        return string.Equals(a.Raw, b.Raw, StringComparison.OrdinalIgnoreCase);
    }
    public bool Equals(CranVersion? other) => Equals(this, other);
    public override bool Equals(object? obj) => this.Equals(obj as CranVersion);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Raw);
    public int CompareTo(CranVersion? other) => Compare(this, other);

    public override string ToString() => this.Raw;

    /// <summary>
    /// Consumes one digit run and the '.' or '-' that follows it from the front of source, then
    /// advances source past them. BigInteger keeps long runs from overflowing. A separator at
    /// position 0 or a non-numeric run returns false and leaves source as it was.
    /// </summary>
    private static bool TryGetNextDigit(ref ReadOnlySpan<char> source, out BigInteger digit, out char separator)
    {
        digit = default;
        separator = '\0';

        if (source.IsEmpty)
        {
            return false;
        }

        var index = source.IndexOfAny('.', '-');
        if (index > 0 && BigInteger.TryParse(source[..index], out digit))
        {
            separator = source[index];
            source = source[(index + 1)..];
            return true;
        }
        else if (index < 0 && BigInteger.TryParse(source, out digit))
        {
            source = [];
            return true;
        }
        else
        {
            return false;
        }
    }

    string IPackageVersion.ToNormalizedUniqueString() => this.Raw;

    /// <summary>
    /// Accepts digit runs joined by single '.' or '-' characters, such as "3.6-1"; "1..2" and a
    /// trailing separator are rejected.
    /// </summary>
    [GeneratedRegex(@"^\d+([\.\-]\d+)*$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
    private static partial Regex VersionRegex();

    static CranVersion IParsable<CranVersion>.Parse(string s, IFormatProvider? provider) => Parse(s);
    static bool IParsable<CranVersion>.TryParse(string s, IFormatProvider? provider, [MaybeNullWhen(false)] out CranVersion result) => TryParse(s, out result);
}

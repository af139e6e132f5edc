using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Privobex.ProGet.Feeds.Debian2;

/// <summary>
/// Represents a Debian package version.
/// </summary>
public sealed class Debian2Version : IEquatable<Debian2Version>, IComparable<Debian2Version>, IPackageVersion<Debian2Version>, IParsable<Debian2Version>
{
    private readonly int upstreamOffset;
    private readonly int upstreamLength;
    private readonly int revisionOffset;

    private Debian2Version(string value, uint epoch, int upstreamOffset, int upstreamLength, int revisionOffset)
    {
        this.RawValue = value;
        this.Epoch = epoch;
        this.upstreamOffset = upstreamOffset;
        this.upstreamLength = upstreamLength;
        this.revisionOffset = revisionOffset;
    }

    /// <summary>
    /// Tests whether the current instance is equal to the specified instance.
    /// </summary>
    /// <returns>True if the version objects are equal; otherwise false.</returns>
    public static bool operator ==(Debian2Version? version1, Debian2Version? version2) => Equals(version1, version2);
    /// <summary>
    /// Tests whether the current instance is not equal to the specified instance.
    /// </summary>
    /// <returns>True if the version objects are not equal; otherwise false.</returns>
    public static bool operator !=(Debian2Version? version1, Debian2Version? version2) => !Equals(version1, version2);
    /// <summary>
    /// Tests whether the first version is less than the second.
    /// </summary>
    /// <returns>True if the first version is less than the second; otherwise false.</returns>
    public static bool operator <(Debian2Version? version1, Debian2Version? version2) => Compare(version1, version2) < 0;
    /// <summary>
    /// Tests whether the first version is greater than the second.
    /// </summary>
    /// <returns>True if the first version is greater than the second; otherwise false.</returns>
    public static bool operator >(Debian2Version? version1, Debian2Version? version2) => Compare(version1, version2) > 0;
    /// <summary>
    /// Tests whether the first version is less than or equal to the second.
    /// </summary>
    /// <returns>True if the first version is less than or equal to the second; otherwise false.</returns>
    public static bool operator <=(Debian2Version? version1, Debian2Version? version2) => Compare(version1, version2) <= 0;
    /// <summary>
    /// Tests whether the first version is greater than or equal to the second.
    /// </summary>
    /// <returns>True if the first version is greater than or equal to the second; otherwise false.</returns>
    public static bool operator >=(Debian2Version? version1, Debian2Version? version2) => Compare(version1, version2) >= 0;

    /// <summary>
    /// Gets the epoch of this Debian version, which is the component just before the ':' in the version string.
    /// </summary>
    public uint Epoch { get; }
    /// <summary>
    /// Gets the upstream version. This is the component after the epoch's ':' if specified, or the entire version otherwise, but before the last revision's '-'.
    /// </summary>
    public ReadOnlySpan<char> UpstreamVersion => this.RawValue.AsSpan(this.upstreamOffset, this.upstreamLength);
    /// <summary>
    /// Gets the Debian revision, which is the component after the upstream version's '-' if specified, otherwise empty.
    /// </summary>
    public ReadOnlySpan<char> Revision => this.RawValue.AsSpan(this.revisionOffset);
    /// <summary>
    /// Gets the raw value of this Debian version.
    /// </summary>
    public string RawValue { get; }


    bool IPackageVersion.IsPrerelease => false;

    /// <summary>
    /// Parses a version from its string representation.
    /// </summary>
    /// <param name="s">Version string to parse.</param>
    /// <returns>Parsed version instance.</returns>
    /// <exception cref="ArgumentNullException ">Version string is null.</exception>
    /// <exception cref="FormatException">Version string is not valid.</exception>
    public static Debian2Version Parse(string s)
    {
        ArgumentNullException.ThrowIfNull(s);

        if (!TryParse(s, out var debVersion))
        {
            throw new FormatException("Invalid debian version.");
        }
        return debVersion;
    }
    /// <summary>
    /// Parses a version string and returns a value indicating whether the parse succeeded.
    /// </summary>
    /// <param name="s">Version string to parse.</param>
    /// <param name="version">When parsing succeeds, contains the version object that results from parsing <paramref name="s"/>. When parsing fails, contains null.</param>
    /// <returns>True if the string s was successfully parsed; otherwise false.</returns>
    public static bool TryParse(string? s, [MaybeNullWhen(returnValue: false)] out Debian2Version version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(s))
            return false;

        // version:    [epoch:]upstream_version[-debian_revision]
        // epoch:      numbers
        // debian_revision: [A-Za-z0-9.+~]+ (if the embedded version uses -, the last one is used as a separator)

        // split off the epoch if there is one
        uint epoch = 0;
        // Only the first colon marks the epoch; the epoch text must fit a uint, so a negative or
        // overflowing epoch fails the parse.
        var colon = s.IndexOf(':');
        var vOffset = 0;
        var vLength = s.Length;
        if (colon >= 0)
        {
            if (!uint.TryParse(s.AsSpan(0, colon), out epoch))
                return false;

            vOffset = colon + 1;
            vLength = s.Length - vOffset;
        }

        // An empty upstream version, as in "1:" or "1:-2", is rejected.
        if (vOffset >= s.Length || s[vOffset] == '-')
            return false; // no upstream version

        // split off the revision if there is one
        var dash = s.LastIndexOf('-');
        var revOffset = s.Length;
        if (dash >= 0)
        {
            if (dash == s.Length - 1)
                return false; // it has to have some revision after the '-'

            revOffset = dash + 1;
            // Removes the revision and its dash from the upstream length; for "1:2.0-5" vLength
            // goes from 5 to 3, giving "2.0".
            vLength -= (s.Length - revOffset) + 1;
        }

        // make sure the upstream version only has valid characters (alphanumeric, `+`, `.`, `-`, `~`, or `:`)
        if (!IsVersionStringValid(s.AsSpan(vOffset, vLength)) || !IsVersionStringValid(s.AsSpan(revOffset, s.Length - revOffset)))
            return false;

        version = new Debian2Version(s, epoch, vOffset, vLength, revOffset);
        return true;
    }
    /// <summary>
    /// Compares the specified objects.
    /// </summary>
    /// <param name="a">First value.</param>
    /// <param name="b">Second value.</param>
    /// <returns>Zero if the values are equal; negative if <paramref name="a"/> is less than <paramref name="b"/>; otherwise positive.</returns>
    public static int Compare(Debian2Version? a, Debian2Version? b)
    {
        if (ReferenceEquals(a, b))
            return 0;

        if (a is null)
            return -1;

        if (b is null)
            return 1;

        // compare epoch number
        var compare = a.Epoch.CompareTo(b.Epoch);
        if (compare != 0)
            return compare;

        // same epoch, so compare the upstream versions
        compare = CompareVersionString(a.UpstreamVersion, b.UpstreamVersion);
        if (compare != 0)
            return compare;

        // they all have the same epoch and upstream version number, so look at the revisions
        return CompareVersionString(a.Revision, b.Revision);
    }
    public int CompareTo(Debian2Version? other) => Compare(this, other);

    public static bool Equals(Debian2Version? a, Debian2Version? b)
    {
        if (ReferenceEquals(a, b))
            return true;

        if (a is null || b is null)
            return false;

        // Equality is on the raw text ignoring case, so "1.0" and "1.00" compare as equal under
        // Compare yet are not Equals.
        return string.Equals(a.RawValue, b.RawValue, StringComparison.OrdinalIgnoreCase);
    }
    public bool Equals(Debian2Version? other) => Equals(this, other);
    public override bool Equals(object? obj) => this.Equals(obj as Debian2Version);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.RawValue);
    public override string ToString() => this.RawValue;

    string IPackageVersion.ToNormalizedUniqueString() => this.RawValue;
    static Debian2Version IParsable<Debian2Version>.Parse(string s, IFormatProvider? provider) => Parse(s);
    static bool IParsable<Debian2Version>.TryParse(string? s, IFormatProvider? provider, [MaybeNullWhen(returnValue: false)] out Debian2Version result) => TryParse(s, out result);

    internal static bool IsVersionStringValid(ReadOnlySpan<char> s)
    {
        // characters must be alphanumeric, `+`, `.`, `-`, `~`, or `:`
        for (int i = 0; i < s.Length; i++)
        {
            if (!IsValidCharacter(s[i]))
                return false;
        }

        return true;
    }
    internal static bool IsValidCharacter(char c) => c switch
    {
        >= 'A' and <= 'Z' => true,
        >= 'a' and <= 'z' => true,
        >= '0' and <= '9' => true,
        '~' or '+' or '-' or '.' or ':' => true,
        _ => false
    };

    internal static int CompareVersionString(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
    {
        var versionA = VersionPart.GetNextPart(ref a);
        var versionB = VersionPart.GetNextPart(ref b);

        // Parts alternate between non-digit and digit runs; when the kinds differ, only the side
        // whose part was consumed by the comparison advances, so the two sides stay aligned by
        // kind.
        while (!versionA.IsEmpty || !versionB.IsEmpty)
        {
            if (versionA.IsNumber == versionB.IsNumber)
            {
                var compare = versionA.CompareTo(versionB);
                if (compare != 0)
                    return compare;

                versionA = VersionPart.GetNextPart(ref a);
                versionB = VersionPart.GetNextPart(ref b);
            }
            else if (versionA.IsNumber && !versionB.IsNumber)
            {
                var compare = versionA.CompareTo(versionB);
                if (compare != 0)
                    return compare;

                versionA = VersionPart.GetNextPart(ref a);
            }
            else
            {
                var compare = versionA.CompareTo(versionB);
                if (compare != 0)
                    return compare;

                versionB = VersionPart.GetNextPart(ref b);
            }
        }

        return 0;
    }

    // helper subclass to navigate the upstream version and revision easier, since they both use the same algorithm
    private readonly ref struct VersionPart
    {
        public VersionPart(ReadOnlySpan<char> value)
        {
            this.Value = value;
        }

        public ReadOnlySpan<char> Value { get; }
        /// <summary>
        /// An empty part counts as non-numeric, so at the end of one string it compares as empty
        /// text or as zero.
        /// </summary>
        public bool IsNumber => this.Value.Length > 0 && IsDigit(this.Value[0]);
        public bool IsEmpty => this.Value.IsEmpty;

        public static VersionPart GetNextPart(scoped ref ReadOnlySpan<char> source)
        {
            // figure out where this part ends
            if (source.IsEmpty)
                return default;

            // if the first character is a digit, then select until we reach a non-digit
            // otherwise, select until we reach a digit
            var number = IsDigit(source[0]);
            var index = 1;
            for (; index < source.Length; index++)
            {
                if (IsDigit(source[index]) != number)
                    break; // we've reached another type of character
            }

            // The part is a maximal run of digits or of non-digits; for example "10a" gives "10",
            // then "a".
            var value = source[0..index];
            source = source[index..];
            return new VersionPart(value);
        }

        // spec says "Compare two fragments by considering the initial part (which may be empty) that consists entirely of non-digit characters."
        //   so a part is considered "empty" if it's a number OR null
        public int CompareTo(VersionPart other)
        {
            var left = this.Value;
            if (left.IsEmpty)
            {
                left = other.Value;

                // run through remaining characters
                return left.IsEmpty ? 0 : BigInteger.TryParse(other.Value, out var b) ? BigInteger.Zero.CompareTo(b) : CompareText(this.Value, other.Value);
            }

            // BigInteger allows digit runs of any length without overflow.
            if (BigInteger.TryParse(this.Value, out var a))
            {
                // we're an int, so what about the other
                return BigInteger.TryParse(other.Value, out var b) ? a.CompareTo(b) : a.CompareTo(BigInteger.Zero);
            }

            // we're comparing text, so are we an int?
            if (other.IsNumber)
                return 1;

            // compare each character
            return CompareText(this.Value, other.Value);
        }

        private static bool IsDigit(char c) => c is >= '0' and <= '9';
        private static bool IsLetter(char c) => char.IsAsciiLetter(c);

        private static int Compare(char a, char b)
        {
            if (a == b)
                return 0;

            // '~' sorts before everything, even the end of the string, so "1.0~rc1" is lower than
            // "1.0".
            if (a == '~')
                return -1;

            if (IsLetter(a))
                return IsLetter(b) ? char.ToLowerInvariant(a).CompareTo(char.ToLowerInvariant(b)) : 1;

            // Non-letters sort after letters; the end of the string, '\0', is neither, so it lands
            // after letters here.
            return IsLetter(b) ? -1 : b == '~' ? 1 : a.CompareTo(b);
        }

        private static int CompareText(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
        {
            if (!a.IsEmpty)
            {
                for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
                {
                    // A shorter side is padded with '\0' so that characters are compared up to the
                    // longer length.
                    var c = i < b.Length ? b[i] : '\0';
                    var comp = Compare(i < a.Length ? a[i] : '\0', c);
                    if (comp != 0)
                        return comp;
                }
            }
            else
            {
                for (int i = 0; i < b.Length; i++)
                {
                    var c = i < a.Length ? a[i] : '\0';
                    // -1 * to reverse order, because we removed a
                    var comp = -Compare(b[i], c); // -Compare(b..., a...)
                    if (comp != 0)
                        return comp;
                }
            }

            return 0;
        }
    }
}

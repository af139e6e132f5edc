/*
 * Parses Maven version strings into a major number, up to three more dotted numbers and an
 * optional qualifier, and provides equality and ordering over them. Only TryParse builds
 * instances, keeping the exact input for ToString. The qualifier is matched once, lazily, against
 * a timestamped-snapshot pattern, and IsSnapshot, the date and build-number getters and
 * GetUnresolvedSnapshot all read that one cached match. Operators and the interface members route
 * through the static Equals and Compare, which treat a missing number as 0.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Privobex.ProGet.Feeds.Maven2;

public sealed partial class Maven2Version : IEquatable<Maven2Version>, IComparable<Maven2Version>, IPackageVersion<Maven2Version>
{
    /// <summary>
    /// Holds Match.Empty when there is no qualifier, so Success is false and every snapshot getter
    /// returns false or null.
    /// </summary>
    private readonly Lazy<Match> snapsHitMatch;

    private Maven2Version(string originalString, BigInteger major, BigInteger? minor, BigInteger? incremental, BigInteger? incremental2, string? qualifier)
    {
        this.OriginalString = originalString;
        this.Major = major;
        this.Minor = minor;
        this.Incremental = incremental;
        this.Incremental2 = incremental2;
        this.Qualifier = qualifier;

        this.snapsHitMatch = new(() =>
        {
            return this.Qualifier == null ? Match.Empty : SnapshotQualifierRegex().Match(this.Qualifier);
        });
    }

    public string OriginalString { get; }

    public BigInteger Major { get; }
    public BigInteger? Minor { get; }
    public BigInteger? Incremental { get; }
    public BigInteger? Incremental2 { get; }
    public string? Qualifier { get; }
    /// <summary>
    /// The empty-string check covers qualifiers that are empty but not null.
    /// </summary>
    public bool IsSnapshot => !string.IsNullOrEmpty(this.Qualifier) && this.snapsHitMatch.Value.Success;

    public DateTime? GetDateFromQualifier()
    {
        // Groups 2 and 3 join into 14 digits read as yyyyMMddHHmmss in UTC; digits that form no
        // real calendar time give null instead of throwing.
        if (this.snapsHitMatch.Value.Success && DateTime.TryParseExact(this.snapsHitMatch.Value.Groups[2].Value + this.snapsHitMatch.Value.Groups[3].Value, "yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
            return parsed;

        return null;
    }
    public BigInteger? GetBuildNumberFromQualifier()
    {
        // Group 4 is the digit run after the last hyphen, the build number.
        if (this.snapsHitMatch.Value.Success && BigInteger.TryParse(this.snapsHitMatch.Value.Groups[4].Value, out var parsed))
            return parsed;

        return null;
    }

    public static bool operator ==(Maven2Version? v1, Maven2Version? v2) => Equals(v1, v2);
    public static bool operator !=(Maven2Version? v1, Maven2Version? v2) => !Equals(v1, v2);
    public static bool operator <(Maven2Version? v1, Maven2Version? v2) => Compare(v1, v2) < 0;
    public static bool operator >(Maven2Version? v1, Maven2Version? v2) => Compare(v1, v2) > 0;
    public static bool operator <=(Maven2Version? v1, Maven2Version? v2) => Compare(v1, v2) <= 0;
    public static bool operator >=(Maven2Version? v1, Maven2Version? v2) => Compare(v1, v2) >= 0;

    bool IPackageVersion.IsPrerelease => this.IsSnapshot;
    public string? GetUnresolvedSnapshot()
    {
        // The cut length runs from the timestamp's start to the end of the qualifier. For "1.0-" +
        // 8 digits + "." + 6 digits + "-7", the tail is 17 characters, leaving "1.0-" +
        // "SNAPSHOT"; an "alpha-" prefix survives as "1.0-alpha-SNAPSHOT".
        if (this.snapsHitMatch.Value.Success)
            return this.OriginalString[..^(this.snapsHitMatch.Value.Length - this.snapsHitMatch.Value.Groups[2].Index)] + "SNAPSHOT";

        return null;
    }
    public static bool Equals(Maven2Version? v1, Maven2Version? v2)
    {
        if (ReferenceEquals(v1, v2))
            return true;

        if (v1 is null || v2 is null)
            return false;

        // "1" equals "1.0.0", and because a missing qualifier counts as "0", "1-0" also equals
        // "1"; qualifiers match case-insensitively.
        return v1.Major == v2.Major
            && (v1.Minor ?? 0) == (v2.Minor ?? 0)
            && (v1.Incremental ?? 0) == (v2.Incremental ?? 0)
            && (v1.Incremental2 ?? 0) == (v2.Incremental2 ?? 0)
            && string.Equals(v1.Qualifier ?? "0", v2.Qualifier ?? "0", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Null sorts before any version; two nulls are equal by the reference check.
    /// </summary>
    public static int Compare(Maven2Version? v1, Maven2Version? v2)
    {
        if (ReferenceEquals(v1, v2))
            return 0;

        if (v1 is null)
            return -1;

        if (v2 is null)
            return 1;

        int result;

        result = v1.Major.CompareTo(v2.Major);
        if (result != 0)
            return result;

        result = (v1.Minor ?? 0).CompareTo(v2.Minor ?? 0);
        if (result != 0)
            return result;

        result = (v1.Incremental ?? 0).CompareTo(v2.Incremental ?? 0);
        if (result != 0)
            return result;

        result = (v1.Incremental2 ?? 0).CompareTo(v2.Incremental2 ?? 0);
        if (result != 0)
            return result;

        // Only when both qualifiers, with null read as "0", parse as int are they compared
        // numerically, so "1-10" sorts above "1-9"; otherwise the text rules below apply.
        if (int.TryParse(v1.Qualifier ?? "0", out var x))
        {
            if (int.TryParse(v2.Qualifier ?? "0", out var y))
            {
                return x.CompareTo(y);
            }
        }

        // A plain release sorts above the same version with a text qualifier, such as "SNAPSHOT"
        // or "alpha".
        if (v1.Qualifier == null || v2.Qualifier == null)
            return v1.Qualifier == null ? 1 : -1;

        // Ordinal comparison makes "alpha" < "beta" < "rc" by letter only. This is not Maven's
        // qualifier ordering, so "SNAPSHOT" and other qualifiers sort alphabetically.
        return string.Compare(v1.Qualifier ?? "0", v2.Qualifier ?? "0", StringComparison.OrdinalIgnoreCase);
    }

    bool IEquatable<Maven2Version>.Equals(Maven2Version? other) => Equals(this, other);
    int IComparable<Maven2Version>.CompareTo(Maven2Version? other) => Compare(this, other);
    public sealed override bool Equals(object? obj) => Equals(this, obj as Maven2Version);
    public sealed override string ToString() => this.OriginalString;
    public sealed override int GetHashCode() => this.Major.GetHashCode()
        ^ this.Minor.GetHashCode()
        ^ this.Incremental.GetValueOrDefault().GetHashCode()
        ^ this.Incremental2.GetValueOrDefault().GetHashCode()
        ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.Qualifier ?? string.Empty);
    string IPackageVersion.ToNormalizedUniqueString() => this.ToString();

    static Maven2Version IParsable<Maven2Version>.Parse(string s, IFormatProvider? _)
    {
        if (TryParse(s, out var v, out var error))
            return v;

        throw new FormatException("Invalid Maven version: " + error);
    }
    static bool IParsable<Maven2Version>.TryParse(string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out Maven2Version result) => TryParse(s, out result, out _);
    /// <summary>
    /// The error text is what the IParsable Parse puts into its FormatException.
    /// </summary>
    private static bool TryParse(string? maybeVersion, [MaybeNullWhen(false), NotNullWhen(true)] out Maven2Version? version, out string? error)
    {
        if (string.IsNullOrEmpty(maybeVersion))
        {
            error = "Empty string";
            version = null;
            return false;
        }

        // The pattern accepts one to four dotted digit groups, then an optional hyphen and any
        // qualifier. "1.2-rc1" gives major 1, minor 2, qualifier "rc1"; "1.2.3.4.5" and "v1" fail.
        var match = VersionRegex().Match(maybeVersion);
        if (!match.Success)
        {
            error = "Invalid format";
            version = null;
            return false;
        }

        error = null;
        // BigInteger keeps long digit runs from overflowing. Absent groups are empty strings,
        // which fail TryParse and become null, and an empty qualifier such as in "1.2-" becomes
        // null too.
        version = new Maven2Version(
            originalString: maybeVersion,
            major: BigInteger.Parse(match.Groups[1].Value),
            minor: BigInteger.TryParse(match.Groups[2].Value, out var out2) ? out2 : null,
            incremental: BigInteger.TryParse(match.Groups[3].Value, out var out3) ? out3 : null,
            incremental2: BigInteger.TryParse(match.Groups[4].Value, out var out4) ? out4 : null,
            qualifier: match.Groups[5].Value.NullIf(string.Empty)
        );
        return true;
    }

    /// <summary>
    /// A missing minor counts as 0, so "1" and "1.0" share a major-minor line.
    /// </summary>
    bool IPackageVersion<Maven2Version>.MajorMinorEquals(Maven2Version other) => this.Major == other.Major && (this.Minor ?? 0) == (other.Minor ?? 0);

    [GeneratedRegex(@"^(?<1>[0-9]+)(\.(?<2>[0-9]+))?(\.(?<3>[0-9]+))?(\.(?<4>[0-9]+))?(-(?<5>.*))?$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
    private static partial Regex VersionRegex();
    /// <summary>
    /// Optional prefix ending in a hyphen, then 8 digits, a dot, 6 digits, a hyphen and a build
    /// number, anchored to the whole qualifier.
    /// </summary>
    [GeneratedRegex(@"^(?<1>.*-)?(?<2>\d{8})\.(?<3>\d{6})-(?<4>\d+)$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
    private static partial Regex SnapshotQualifierRegex();
}

/*
 * Holds an apk version string checked by a regex and orders versions with apk-style rules.
 * TryParse records where the '_' suffix sits in the text, so Suffix and IsPrerelease read it
 * without copying. Compare walks both strings in step: numeric dot parts through TryGetNextDigit,
 * then the letters from GetLetters, then the suffix from GetSuffix ranked by CompareSuffixes
 * against SuffixOrder, and last the -r number. Equality and hashing use the exact original text,
 * and all operators and CompareTo route to the static Equals and Compare.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Privobex.ProGet.Feeds.Apk;

public sealed partial class ApkVersion : IComparable<ApkVersion>, IEquatable<ApkVersion>, IPackageVersion<ApkVersion>, IParsable<ApkVersion>
{
    /// <summary>
    /// Start of the suffix text after '_' within OriginalString, or -1 when there is none;
    /// suffixLength is its length.
    /// </summary>
    private readonly int suffixOffset;
    private readonly int suffixLength;

    /// <summary>
    /// apk's suffix kinds in their order; the empty string stands for no suffix.
    /// </summary>
    private static readonly string[] SuffixOrder = ["alpha", "beta", "pre", "rc", "", "cvs", "svn", "git", "hg", "p"];

    private ApkVersion(string raw, int suffixOffset = -1, int suffixLength = 0)
    {
        this.OriginalString = raw;
        this.suffixOffset = suffixOffset;
        this.suffixLength = suffixLength;
    }

    /// <summary>
    /// Both operators go through the static Equals, so null on either side returns a result instead
    /// of throwing.
    /// </summary>
    public static bool operator ==(ApkVersion v1, ApkVersion v2) => Equals(v1, v2);
    public static bool operator !=(ApkVersion v1, ApkVersion v2) => !Equals(v1, v2);
    public static bool operator <(ApkVersion v1, ApkVersion v2) => Compare(v1, v2) < 0;
    public static bool operator >(ApkVersion v1, ApkVersion v2) => Compare(v1, v2) > 0;
    public static bool operator <=(ApkVersion v1, ApkVersion v2) => Compare(v1, v2) <= 0;
    public static bool operator >=(ApkVersion v1, ApkVersion v2) => Compare(v1, v2) >= 0;

    public string OriginalString { get; }

    /// <summary>
    /// For "1.2_rc3-r1" this is "rc3": the text after '_' up to, but not including, "-r".
    /// </summary>
    public ReadOnlySpan<char> Suffix => this.suffixOffset < 0 ? [] : OriginalString.AsSpan(this.suffixOffset, this.suffixLength);

    public bool IsPrerelease
    {
        get
        {
            var s = this.Suffix;
            if (s.IsEmpty)
                return false;

            // Splits off the leading letters as the kind, so "rc3" gives "rc" and "p1" gives "p".
            // Only the four kinds placed before the empty entry in SuffixOrder count as
            // prerelease.
            int numOffset = 0;
            while (numOffset < s.Length)
            {
                if (IsDigit(s[numOffset]))
                    break;

                numOffset++;
            }

            var key = s[..numOffset];
            return key.SequenceEqual("alpha") || key.SequenceEqual("beta") || key.SequenceEqual("pre") || key.SequenceEqual("rc");
        }
    }

    public static ApkVersion Parse(string s)
    {
        // Null throws ArgumentNullException; any other text the regex rejects, including the empty
        // string, throws FormatException.
        ArgumentNullException.ThrowIfNull(s);
        if (!TryParse(s, out var v))
            throw new FormatException("Invalid APK version.");
        return v;
    }

    public static bool TryParse(string? s, [NotNullWhen(true)] out ApkVersion? value)
    {
        // Null and empty strings fail without running the regex.
        if (!string.IsNullOrEmpty(s))
        {
            var m = VersionRegex().Match(s);
            if (m.Success)
            {
                var suffixOffset = -1;
                var suffixLength = 0;
                // Group 1 is the suffix name and number without the '_', for example "p2" in
                // "1.0_p2-r1". Its Index is relative to s, which is the same string that gets
                // stored.
                if (m.Groups[1].Success)
                {
                    suffixOffset = m.Groups[1].Index;
                    suffixLength = m.Groups[1].Length;
                }

                value = new(s, suffixOffset, suffixLength);
                return true;
            }
        }

        value = null;
        return false;
    }
    /// <summary>
    /// Two versions are equal only when their text matches exactly; two nulls are equal, and a
    /// single null is not.
    /// </summary>
    public static bool Equals(ApkVersion v1, ApkVersion v2)
    {
        if (object.ReferenceEquals(v1, v2))
            return true;

        if (v1 is null || v2 is null)
            return false;

        return v1.OriginalString == v2.OriginalString;
    }
    /// <summary>
    /// Order: numeric dot parts, then a '_' suffix against none by SuffixOrder, then letters, then
    /// the suffix by SuffixOrder and its number, then the -r number.
    /// </summary>
    public static int Compare(ApkVersion v1, ApkVersion v2) // 0.23.5_p2_pre2-r3
    {
        // Null sorts before any version, and two nulls are caught by the reference check and
        // compare equal.
        if (object.ReferenceEquals(v1, v2))
            return 0;

        if (v1 is null)
            return -1;
        if (v2 is null)
            return 1;

        // Only OriginalString is used, never the stored suffix offsets, except below where only
        // one side has a suffix.
        ReadOnlySpan<char> s1 = v1.OriginalString, s2 = v2.OriginalString;
        ReadOnlySpan<char> l1, l2, suffix1, suffix2;

        // compare main version numbers, incl everything before '_'
        while (TryGetNextDigit(ref s1, out var d1))
        {
            // v1 still has a numeric part where v2 has none, as in 1.2.1 against 1.2, so v1 is
            // newer. Parts compare as BigInteger, so 1.10 sorts above 1.9 and long digit runs
            // cannot overflow.
            if (!TryGetNextDigit(ref s2, out var d2))
                return 1;

            var comp = d1.CompareTo(d2);
            if (comp != 0)
                return comp;
        }

        // v2 still has a numeric part after v1 ran out, as in 1.2 against 1.2.1.
        if (TryGetNextDigit(ref s2, out var _))
            return -1;

        // Only one side has a suffix: it sorts against none by SuffixOrder, so 1.0_rc1 < 1.0 < 1.0_p1.
        if (v1.Suffix.IsEmpty != v2.Suffix.IsEmpty)
            return CompareSuffixes(v1.Suffix, v2.Suffix);

        // if it's both blank
        if (s1.IsEmpty && s2.IsEmpty)
            return 0;
        // After the numeric parts, the side with nothing left is older, so 1.0 < 1.0a and 1.0 <
        // 1.0-r1.
        if (s1.IsEmpty && !s2.IsEmpty)
            return -1;
        if (!s1.IsEmpty && s2.IsEmpty)
            return +1;

        // compare _pre _p suffixes
        l1 = GetLetters(ref s1);
        // Letters run up to '_' or '-' and compare ordinally, so "1.0a" < "1.0b". An empty run
        // sorts first, so "1.0-r1" < "1.0a-r0".
        l2 = GetLetters(ref s2);
        var suffixComp = l1.CompareTo(l2, StringComparison.Ordinal);
        if (suffixComp != 0)
            return suffixComp;

        // compare _pre _p suffix values
        suffix1 = GetSuffix(ref s1);
        suffix2 = GetSuffix(ref s2);
        // By kind in SuffixOrder, then by number, so "rc9" < "rc10" < "p1".
        suffixComp = CompareSuffixes(suffix1, suffix2);
        if (suffixComp != 0)
            return suffixComp;

        // if we get here, aside from -r values, everyting's the same
        if (s1.StartsWith("-r") && s2.StartsWith("-r"))
        {
            // Release numbers compare as integers, so -r10 sorts after -r9; text that does not
            // parse falls back to ordinal order.
            if (BigInteger.TryParse(s1.Slice(2), out var i1) && BigInteger.TryParse(s2.Slice(2), out var i2))
                return i1.CompareTo(i2);
            else
                return s1.CompareTo(s2, StringComparison.Ordinal);
        }

        // Reached when at most one side still has text, such as "-r0" against nothing; the side
        // with the release number is newer, and otherwise the versions are equal.
        return ((s1.IsEmpty != s2.IsEmpty) ? s1.CompareTo(s2, StringComparison.Ordinal) : 0);
    }

    public int CompareTo(ApkVersion other) => Compare(this, other);
    public bool Equals(ApkVersion other) => Equals(this, other);
    public override bool Equals(object obj) => this.Equals(obj as ApkVersion);
    public override int GetHashCode() => this.OriginalString.GetHashCode();
    public override string ToString() => this.OriginalString;

    private static bool IsDigit(char c) => c is >= '0' and <= '9';
    /// <summary>
    /// Reads the leading digit run as a number, then moves past it and one following '.', so
    /// "13.2-r1" yields 13 and leaves "2-r1". With no leading digit, BigInteger.TryParse of the
    /// empty span fails and source is left unchanged.
    /// </summary>
    private static bool TryGetNextDigit(ref ReadOnlySpan<char> source, out BigInteger digit)
    {
        int i = 0;
        while (i < source.Length && IsDigit(source[i]))
            i++;

        if (BigInteger.TryParse(source[..i], out digit))
        {
            // eat . unless already eaten
            if (i < source.Length && source[i] == '.')
                source = source[(i + 1)..];
            else // eat digit
                source = source[i..];
            return true;
        }
        else
        {
            digit = default;
            return false;
        }
    }

    private static ReadOnlySpan<char> GetLetters(scoped ref ReadOnlySpan<char> source)
    {
        // Stops before the '_' or '-' so that GetSuffix and the -r check still see their marker.
        int index = source.IndexOfAny(['_', '-']);
        if (index >= 0)
        {
            var letters = source[..index];
            source = source[index..];

            return letters;
        }
        else
        {
            var letters = source;
            source = [];

            return letters;
        }
    }

    private static ReadOnlySpan<char> GetSuffix(scoped ref ReadOnlySpan<char> source)
    {
        // Without a leading '_' there is no suffix, and source is left as is so any "-r" part
        // reaches the release check.
        if (source.IsEmpty || source[0] != '_')
            return [];

        // get a suffix, should only get one since the main loop should only have gotten one
        int index = source.IndexOf('-');
        if (index >= 0)
        {
            // Takes the text between '_' and '-', so "_pre2-r3" gives "pre2" and leaves "-r3".
            var suffix = source[1..index];
            source = source[index..];

            return suffix;
        }
        else
        {
            var suffix = source[1..];
            source = [];

            return suffix;
        }
    }

    private static int CompareSuffixes(ReadOnlySpan<char> suffix1, ReadOnlySpan<char> suffix2)
    {
        // A kind not in SuffixOrder sorts before all of them, and among such kinds by text.
        var kind1 = suffix1.TrimEnd("0123456789");
        var kind2 = suffix2.TrimEnd("0123456789");
        var comp = Array.IndexOf(SuffixOrder, kind1.ToString()).CompareTo(Array.IndexOf(SuffixOrder, kind2.ToString()));
        if (comp == 0)
            comp = kind1.CompareTo(kind2, StringComparison.Ordinal);
        if (comp != 0)
            return comp;

        // A missing number counts as 0.
        BigInteger.TryParse(suffix1[kind1.Length..], out var n1);
        BigInteger.TryParse(suffix2[kind2.Length..], out var n2);
        return n1.CompareTo(n2);
    }

    /// <summary>
    /// The normalized form is the original text unchanged.
    /// </summary>
    string IPackageVersion.ToNormalizedUniqueString() => this.ToString();

    /// <summary>
    /// Accepts digits with dot parts, optional lowercase letters, at most one '_' suffix of letters
    /// then digits, and an optional -r number. ExplicitCapture keeps only the named group 1, which
    /// is the suffix, so uppercase text or a second '_' suffix fails TryParse.
    /// </summary>
    [GeneratedRegex(@"\A[0-9]+(\.[0-9]+)*[a-z]*(_(?<1>[a-z]+[0-9]*))?(-r[0-9]+)?\z", RegexOptions.Singleline | RegexOptions.ExplicitCapture)]
    private static partial Regex VersionRegex();

    static ApkVersion IParsable<ApkVersion>.Parse(string s, IFormatProvider? provider) => Parse(s);
    static bool IParsable<ApkVersion>.TryParse(string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out ApkVersion result) => TryParse(s, out result);
}

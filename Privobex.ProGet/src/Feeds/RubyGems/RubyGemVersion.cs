/*
 * Parses, compares and formats RubyGems version strings through two nested sealed subclasses.
 * Parse first tries TryParseSimple, which accepts one to three dot-separated integers without
 * leading zeros and builds a SimpleRubyVersion; any other text is kept verbatim as a
 * StandardRubyVersion. The operators and the static Equals and Compare handle nulls and identical
 * references, then call the left operand's virtual method. A StandardRubyVersion compared with a
 * SimpleRubyVersion hands the work to the simple side and negates the result. Equality holds only
 * between instances of the same subclass.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Privobex.ProGet.Feeds.RubyGems.Marshal;

namespace Privobex.ProGet.Feeds.RubyGems;

public abstract class RubyGemVersion : IEquatable<RubyGemVersion>, IComparable<RubyGemVersion>, IComparable, IPackageVersion<RubyGemVersion>, ISpanFormattable
{
    public abstract string RawVersion { get; }
    public abstract bool IsPrerelease { get; }

    public abstract bool Equals(RubyGemVersion? other);
    public abstract override int GetHashCode();
    public abstract int CompareTo(RubyGemVersion? other);
    public abstract bool TryFormat(Span<char> destination, out int charsWritten, ReadOnlySpan<char> format, IFormatProvider? provider);

    /// <summary>
    /// A private constructor lets only the nested classes derive from this type.
    /// </summary>
    private RubyGemVersion()
    {
    }

    public static bool operator ==(RubyGemVersion? v1, RubyGemVersion? v2) => Equals(v1, v2);
    public static bool operator !=(RubyGemVersion? v1, RubyGemVersion? v2) => !Equals(v1, v2);

    public static bool operator <(RubyGemVersion? v1, RubyGemVersion? v2) => Compare(v1, v2) < 0;
    public static bool operator >(RubyGemVersion? v1, RubyGemVersion? v2) => Compare(v1, v2) > 0;
    public static bool operator <=(RubyGemVersion? v1, RubyGemVersion? v2) => Compare(v1, v2) <= 0;
    public static bool operator >=(RubyGemVersion? v1, RubyGemVersion? v2) => Compare(v1, v2) >= 0;

    public static RubyGemVersion Parse(string s)
    {
        ArgumentNullException.ThrowIfNull(s);

        // Null throws; otherwise the compact numeric form is tried first, and the raw string is
        // kept only when that fails.
        return TryParseSimple(s.AsSpan(), out var simple) ? simple : new StandardRubyVersion(s);
    }
    public static RubyGemVersion Parse(ReadOnlySpan<char> s) => TryParseSimple(s, out var simple) ? simple : new StandardRubyVersion(s);

    public override string ToString() => this.RawVersion;

    public static bool Equals(RubyGemVersion? v1, RubyGemVersion? v2)
    {
        if (ReferenceEquals(v1, v2))
            return true;

        if (v1 is null || v2 is null)
            return false;

        return v1.Equals(v2);
    }
    public static int Compare(RubyGemVersion? v1, RubyGemVersion? v2)
    {
        if (ReferenceEquals(v1, v2))
            return 0;
        if (v1 is null)
            return -1;
        if (v2 is null)
            return 1;

        return v1.CompareTo(v2);
    }

    sealed public override bool Equals(object? obj) => this.Equals(obj as RubyGemVersion);
    /// <summary>
    /// Compares the first two dot-separated segments ignoring case and is false when either side
    /// has fewer than two. For example, "1.2.beta" and "1.2" match.
    /// </summary>
    public virtual bool MajorMinorEquals(RubyGemVersion other)
    {
        var p1 = RawVersion.Split('.');
        var p2 = other.RawVersion.Split('.');
        return p1.Length >= 2 && p2.Length >= 2 && p1[0].Equals(p2[0], StringComparison.OrdinalIgnoreCase) && p1[1].Equals(p2[1], StringComparison.OrdinalIgnoreCase);
    }
    private static bool TryParseSimple(ReadOnlySpan<char> s, [NotNullWhen(true)] out SimpleRubyVersion? v)
    {
        if (s.IsEmpty)
        {
            v = null;
            return false;
        }

        Span<int> parts = stackalloc int[] { -1, -1, -1 };
        var r = s;
        for (var i = 0; i < parts.Length; i++)
        {
            if (r.IsEmpty || !TryConsumeNumericPart(ref r, out parts[i]))
                break;
        }

        if (r.IsEmpty)
        {
            v = new SimpleRubyVersion(parts[0], parts[1], parts[2]);
            return true;
        }

        v = null;
        return false;
    }
    /// <summary>
    /// Any segment that int.TryParse rejects counts as a prerelease marker, including words like
    /// "beta" and numbers too large for int.
    /// </summary>
    private static bool IsPrereleasePart(string p) => !int.TryParse(p, out _);

    int IComparable.CompareTo(object? obj) => CompareTo((RubyGemVersion?)obj);
    string IPackageVersion.ToNormalizedUniqueString() => this.ToString();
    string IFormattable.ToString(string? format, IFormatProvider? formatProvider) => this.ToString();
    static RubyGemVersion IParsable<RubyGemVersion>.Parse(string s, IFormatProvider? provider) => Parse(s);
    static bool IParsable<RubyGemVersion>.TryParse(string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out RubyGemVersion result)
    {
        // Null throws instead of returning false; any other input reports success.
        ArgumentNullException.ThrowIfNull(s);
        result = Parse(s);
        return true;
    }

    /// <summary>
    /// Reads one segment up to the next dot, and on success advances s past that dot. On failure s
    /// is left unchanged, and n is -1 for empty input and 0 otherwise.
    /// </summary>
    internal static bool TryConsumeNumericPart(ref ReadOnlySpan<char> s, out int n)
    {
        if (s.IsEmpty)
        {
            n = -1;
            return false;
        }

        if (s[0] == '-')
        {
            n = 0; // 0 so we don't treat numbers like "12-alpha" as prerelease
            return false;
        }

        // "0.1" and a lone "0" pass, but "01" or "0a" is rejected, so zero-padded numbers stay in
        // the raw form.
        if (s.Length > 1 && s[0] == '0' && s[1] != '.')
        {
            n = 0;
            return false;
        }

        var si = s.IndexOf('.');

        if (si < 0)
        {
            if (int.TryParse(s, out n))
            {
                // The final segment empties s, which ends TryParseSimple's loop with success.
                s = default;
                return true;
            }
        }
        else if (si > 0)
        {
            if (int.TryParse(s[..si], out n))
            {
                s = s[(si + 1)..];
                return true;
            }
        }
        else // first character is '.'
        {
            // An empty segment, as in ".5" or the middle of "1..2", is rejected.
            n = 0;
        }

        return false;
    }

    /// <summary>Standard implementation that performs similar as Ruby's version we just ported.</summary>
    private sealed class StandardRubyVersion : RubyGemVersion
    {
        /// <summary>
        /// The text is kept exactly as given, and Equals and GetHashCode use ordinal string
        /// equality, so "1.0.a" and "1.0.A" differ.
        /// </summary>
        private readonly string raw;

        public StandardRubyVersion(string raw)
        {
            this.raw = raw;
        }

        public StandardRubyVersion(ReadOnlySpan<char> raw)
        {
            this.raw = raw.ToString();
        }

        public override string RawVersion => this.raw;
        public override bool IsPrerelease => this.IsPrereleaseVersion();

        public override bool Equals(RubyGemVersion? other)
        {
            if (ReferenceEquals(this, other))
                return true;
            if (other is null)
                return false;

            // we should only do comparison in one direction (rather than using specializations in the other version)

            return other is not StandardRubyVersion that ? false : this.raw == that.raw;
        }

        public override int GetHashCode() => this.raw.GetHashCode();

        public override int CompareTo(RubyGemVersion? other)
        {
            if (ReferenceEquals(this, other))
                return 0;
            if (other is null)
                return 1;

            // Hands the comparison to the simple side and negates it, so both argument orders give
            // consistent signs.
            if (other is SimpleRubyVersion simple)
                return -simple.CompareTo(this);

            var self = this.raw.Split('.');
            var theOther = other.RawVersion.Split('.');

            for (var i = 0; i < self.Length; ++i)
            {
                if (i >= theOther.Length)
                {
                    return IsPrereleasePart(self[i]) ? -1 : 1;
                }

                // A null result marks a segment that the branches below treat as non-numeric.
                var a = Privobex.AH.ParseInt(self[i]);
                var b = Privobex.AH.ParseInt(theOther[i]);

                if (a != null && b != null)
                {
                    var result = a.Value.CompareTo(b.Value);
                    if (result != 0)
                        return result;
                }
                else if (a is null && b is null)
                {
                    // Both segments are non-numeric: string.CompareTo uses the current culture's
                    // comparison.
                    var result = self[i].CompareTo(theOther[i]);
                    if (result != 0)
                        return result;
                }
                else if (a is null)
                {
                    // A non-numeric segment ranks below a numeric one, so "1.a" < "1.0".
                    return -1;
                }
                else
                {
                    return 1;
                }
            }

            if (theOther.Length > self.Length)
            {
                // Mirrors the check above for when the other version has the extra segment.
                return IsPrereleasePart(theOther[self.Length]) ? 1 : -1;
            }

            return 0;
        }

        public override bool TryFormat(Span<char> destination, out int charsWritten, ReadOnlySpan<char> format, IFormatProvider? provider)
        {
            // The format and provider are ignored; when the buffer is too short, nothing is
            // written.
            if (destination.Length < this.raw.Length)
            {
                charsWritten = 0;
                return false;
            }

            this.raw.CopyTo(destination);
            charsWritten = this.raw.Length;
            return true;
        }

        private bool IsPrereleaseVersion()
        {
            foreach (var c in this.raw)
            {
                // Any character other than a digit or a dot makes the version a prerelease:
                // "1.0.rc1" is one, "1.0" is not.
                if (c is (< '0' or > '9') and not '.')
                    return true;
            }
            return false;
        }
    }

    private sealed class SimpleRubyVersion : RubyGemVersion
    {
        /// <summary>
        /// -1 marks a missing component; versions from Parse always have v1 non-negative, e.g. "7"
        /// gives 7, -1, -1.
        /// </summary>
        private readonly int v1;
        private readonly int v2;
        private readonly int v3;

        public SimpleRubyVersion(int v1, int v2, int v3)
        {
            this.v1 = v1;
            this.v2 = v2;
            this.v3 = v3;
        }

        public override string RawVersion
        {
            get
            {
                if (this.v2 < 0)
                    return this.v1.ToString();

                if (this.v3 < 0)
                {
                    return $"{this.v1}.{this.v2}";
                }
                else
                {
                    return $"{this.v1}.{this.v2}.{this.v3}";
                }
            }
        }
        public override bool IsPrerelease => false;
        public override bool Equals(RubyGemVersion? other)
        {
            if (ReferenceEquals(this, other))
                return true;
            if (other is null)
                return false;

            return other is not SimpleRubyVersion that 
                ? false 
                : this.v1 == that.v1 && this.v2 == that.v2 && this.v3 == that.v3;
        }

        public override int GetHashCode() => HashCode.Combine(this.v1, this.v2, this.v3);

        public override int CompareTo(RubyGemVersion? other)
        {
            if (ReferenceEquals(this, other))
                return 0;
            if (other is null)
                return 1;

            int c;
            
            if (other is SimpleRubyVersion simple)
            {
                // Compares component by component, and because -1 sorts below 0, "1.2" < "1.2.0".
                c = this.v1.CompareTo(simple.v1);
                if (c == 0)
                {
                    c = this.v2.CompareTo(simple.v2);
                    if (c == 0)
                    {
                        c = this.v3.CompareTo(simple.v3);
                    }
                }
                return c;
            }

            // Against a raw-form version, each component is compared with the segment at the same
            // position in the other's text.
            var otherParts = other.RawVersion.Split('.');
            if (otherParts.Length == 0)
                return 1;

            // Only as many components are compared as the other version has segments, so a shorter
            // version whose segments all match compares as 0.
            c = ComparePart(this.v1, otherParts[0]);
            if (c == 0 && otherParts.Length > 1)
            {
                c = ComparePart(this.v2, otherParts[1]);
                if (c == 0 && otherParts.Length > 2)
                {
                    c = ComparePart(this.v3, otherParts[2]);
                    if (c == 0 && otherParts.Length > 3)
                    {
                        // A fourth segment decides the result: a prerelease one puts this version
                        // higher, a numeric one lower, e.g. 1.2.3 > "1.2.3.beta".
                        c = IsPrereleasePart(otherParts[3]) ? 1 : -1;
                    }
                }
            }
            return c;
        }

        public override bool TryFormat(Span<char> destination, out int charsWritten, ReadOnlySpan<char> format, IFormatProvider? provider)
        {
            // The format is ignored. Components are written with dots between them, and false is
            // returned as soon as space runs out, with charsWritten counting what was written so
            // far.
            if (!this.v1.TryFormat(destination, out charsWritten))
                return false;

            if (this.v2 < 0)
                return true;

            var span = destination[charsWritten..];

            if (span.IsEmpty)
                return false;

            span[0] = '.';
            ++charsWritten;
            span = span[1..];

            if (!this.v2.TryFormat(span, out var innerCharsWritten))
                return false;

            charsWritten += innerCharsWritten;

            if (this.v3 < 0)
                return true;

            span = span[innerCharsWritten..];

            if (span.IsEmpty)
                return false;

            span[0] = '.';
            ++charsWritten;
            span = span[1..];

            if (!this.v3.TryFormat(span, out innerCharsWritten))
                return false;

            charsWritten += innerCharsWritten;
            return true;
        }

        /// <summary>
        /// Two simple versions compare v1 and v2 directly, so two single-component versions such as
        /// "7" match because both v2 are -1.
        /// </summary>
        public override bool MajorMinorEquals(RubyGemVersion other) => other is SimpleRubyVersion that 
            ? this.v1 == that.v1 && this.v2 == that.v2 
            : base.MajorMinorEquals(other);

        private static int ComparePart(int v, string p)
        {
            // BigInteger keeps oversized numeric segments numeric; a non-numeric segment ranks
            // below the component, e.g. 2 vs "rc" gives 1.
            if (BigInteger.TryParse(p, out var i))
                return new BigInteger(v).CompareTo(i);

            return 1;
        }
    }
}

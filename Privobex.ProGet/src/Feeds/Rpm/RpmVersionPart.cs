using System.Numerics;
using System.Text;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Rpm
{
    /// <summary>
    /// Contains a portion of an RPM version, such as the version or release.
    /// </summary>
    public readonly struct RpmVersionPart : IComparable<RpmVersionPart>, IEquatable<RpmVersionPart>, ISpanFormattable
    {
        public RpmVersionPart(string? v)
        {
            this.Value = v;
        }

        public static implicit operator RpmVersionPart(string? s) => new RpmVersionPart(s);

        public string? Value { get; }

        public static bool Equals(RpmVersionPart a, RpmVersionPart b) => Compare(a, b) == 0;

        /// <summary>
        /// Null sorts before any non-null value; otherwise both values are split into digit,
        /// letter, "~" and "^" segments and compared pairwise.
        /// </summary>
        public static int Compare(RpmVersionPart a, RpmVersionPart b)
        {
            // comparer from http://wiki.mandriva.com/en/Policies.Distribution_Policy.Packaging.Versions#Implementing_Version_Comparison_for_Mandriva_Linux.3Cspan_style.3D.22--.22.3E

            if (a.Value == b.Value)
                return 0;

            if (a.Value == null)
                return -1;

            if (b.Value == null)
                return 1;

            var pa = GetSegments(a.Value).ToList();
            var pb = GetSegments(b.Value).ToList();

            // A missing segment on the shorter side is passed as null so that "~" and "^" can sort
            // against the end of the string.
            for (int i = 0; i < Math.Max(pa.Count, pb.Count); i++)
            {
                var s1 = i < pa.Count ? pa[i] : null;
                var s2 = i < pb.Count ? pb[i] : null;

                var comparison = CompareSegment(s1, s2);
                if (comparison != 0)
                {
                    // not equal, return value
                    return comparison;
                }
            }

            // strings appear equal until we ran out of values in one, so the shorter one should be
            // less than
            return pa.Count.CompareTo(pb.Count);
        }

        /// <summary>
        /// Compares this version with another using RPM's natural string sorting.
        /// </summary>
        /// <param name="other">Version to compare with.</param>
        /// <returns>A negative value, zero, or a positive value as this version sorts before, equal to, or after the other.</returns>
        public int CompareTo(RpmVersionPart other) => Compare(this, other);
        /// <summary>
        /// Compares this version with another using RPM's natural string sorting.
        /// </summary>
        /// <param name="other">Version to compare with.</param>
        /// <returns>True if the versions are equal; otherwise false.</returns>
        public bool Equals(RpmVersionPart other) => Equals(this, other);
        /// <summary>
        /// Compares this version with an object using RPM's natural string sorting.
        /// </summary>
        /// <param name="obj">Object to compare with.</param>
        /// <returns>True if the versions are equal; otherwise false.</returns>
        public override bool Equals(object? obj) => obj is RpmVersionPart v && this.Equals(v);

        /// <summary>
        /// Returns a constant because values that differ as text can compare equal (for example
        /// "01" and "1"), so no text-based hash would agree with Equals.
        /// </summary>
        public override int GetHashCode() => 0;

        public override string ToString() => this.Value ?? string.Empty;
        /// <summary>
        /// Normalizes numeric segments and joins every segment with dots; for example "1.010a"
        /// gives "1.10.a", and "1_02" gives "1.2".
        /// </summary>
        public string ToUniqueString()
        {
            if (string.IsNullOrEmpty(this.Value))
                return string.Empty;

            var sb = new StringBuilder(this.Value.Length);

            bool first = true;
            foreach (var s in GetSegments(this.Value))
            {
                if (!first)
                    sb.Append('.');
                else
                    first = false;

                // Parsing as a number drops leading zeros, so "007" is written as "7".
                if (BigInteger.TryParse(s, out var n))
                    sb.Append(n);
                else
                    sb.Append(s);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Compares two version segments, treating ~ and ^ specially.
        /// </summary>
        /// <param name="s1">First version segment to compare.</param>
        /// <param name="s2">Second version segment to compare.</param>
        /// <returns>A negative value, zero, or a positive value as the first segment sorts before, equal to, or after the second.</returns>
        private static int CompareSegment(string? s1, string? s2)
        {
            // A null against anything other than "~" or "^" reaches the number checks, where a
            // number beats the null and a letter run sorts after it by ordinal compare.
            if (s1 == s2)
                return 0;

            // special case ~
            if (s1 == "~")
                return -1;
            else if (s2 == "~")
                return 1;

            // special case ^
            if (s1 == "^")
                return s2 == null ? 1 : -1;
            else if (s2 == "^")
                return s1 == null ? -1 : 1;

            if (BigInteger.TryParse(s1, out var n1))
            {
                if (BigInteger.TryParse(s2, out var n2))
                    return n1.CompareTo(n2);
                else
                    return 1; // number is ALWAYS greater than a string
            }
            else if (BigInteger.TryParse(s2, out var n))
            {
                // a string always comes before a number
                return -1;
            }
            else
            {
                // Sign is taken because CompareOrdinal returns a character difference rather than
                // -1, 0 or 1.
                return Math.Sign(string.CompareOrdinal(s1, s2));
            }
        }

        /// <summary>
        /// Splits on changes between digits and letters and on any other character, which is
        /// dropped; for example "10a99b5" gives 10, a, 99, b, 5.
        /// </summary>
        private static IEnumerable<string> GetSegments(string source)
        {
            StringBuilder buffer = new StringBuilder();
            bool lastDigit = false;

            foreach (var c in source)
            {
                // adds support for rpm tilde versioning
                if (c == '~' || c == '^')
                {
                    // "~" and "^" end the current run and are returned as segments of their own.
                    if (buffer.Length > 0)
                    {
                        yield return buffer.ToString();
                        buffer.Clear();
                    }

                    yield return c.ToString();
                    lastDigit = false;
                }
                else if (char.IsAsciiDigit(c))
                {
                    if (buffer.Length > 0 && !lastDigit)
                    {
                        yield return buffer.ToString();
                        buffer.Clear();
                    }

                    buffer.Append(c);
                    lastDigit = true;
                }
                else if (char.IsAsciiLetter(c))
                {
                    // split versions like 10a99b5
                    if (buffer.Length > 0 && lastDigit)
                    {
                        yield return buffer.ToString();
                        buffer.Clear();
                    }

                    buffer.Append(c);
                    lastDigit = false;
                }
                else
                {
                    // something else
                    if (buffer.Length > 0)
                    {
                        yield return buffer.ToString();
                        buffer.Clear();
                    }

                    // Separators such as "." or "-" produce no segment, so "1..2" and "1.2"
                    // compare equal.
                    lastDigit = false;
                }
            }

            if (buffer.Length > 0)
                yield return buffer.ToString();
        }

        public bool TryFormat(Span<char> destination, out int charsWritten, ReadOnlySpan<char> format = default, IFormatProvider? provider = null)
        {
            charsWritten = 0;
            // "G" or an empty format writes the raw value; a null value writes nothing and
            // succeeds.
            if (format.Length == 0 || format.SequenceEqual("G".AsSpan()))
            {
                if (this.Value?.TryCopyTo(destination) ?? true)
                {
                    charsWritten = this.Value?.Length ?? 0;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (format.SequenceEqual("U".AsSpan()))
            {
                // "U" writes the normalized form produced by ToUniqueString.
                string unique = this.ToUniqueString();
                if (unique.TryCopyTo(destination))
                {
                    charsWritten = unique.Length;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                throw new ArgumentException("Invalid format.");
            }
        }

        public string ToString(string? format, IFormatProvider? formatProvider)
        {
            return format switch
            {
                null or "" or "G" => this.Value ?? string.Empty,
                "U" => this.ToUniqueString(),
                _ => throw new ArgumentException("Invalid format.")
            };
        }
    }
}

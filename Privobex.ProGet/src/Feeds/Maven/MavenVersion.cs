using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Privobex.ProGet.Feeds.Maven
{
    /// <summary>
    /// A Maven version, ordered by Maven's own rules: the text is split into number and word items
    /// at '.', '-' and digit/letter changes; numbers compare numerically, trailing zeros and empty
    /// qualifiers are ignored, and known qualifiers sort alpha &lt; beta &lt; milestone &lt; rc &lt;
    /// snapshot &lt; (release) &lt; sp, with other words after them in text order.
    /// </summary>
    public abstract partial class MavenVersion : IEquatable<MavenVersion>, IComparable<MavenVersion>, IPackageVersion<MavenVersion>
    {
        private readonly ListItem items;

        private protected MavenVersion(string originalString)
        {
            this.OriginalString = originalString;
            this.items = ParseItems(originalString);
        }

        public string OriginalString { get; }
        /// <summary>
        /// For a timestamped snapshot such as "1.0-20240131.235959-7", the "1.0-SNAPSHOT" version it
        /// belongs to; otherwise null.
        /// </summary>
        public virtual StandardVersion? GenericSnapshot => null;

        bool IPackageVersion.IsPrerelease => this.OriginalString.EndsWith("-SNAPSHOT", StringComparison.OrdinalIgnoreCase) || this.GenericSnapshot != null;

        public static MavenVersion Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                throw new FormatException("Invalid Maven version.");

            return StandardVersionRegex().IsMatch(s) ? new StandardVersion(s) : new OtherVersion(s);
        }

        public static int Compare(MavenVersion? a, MavenVersion? b)
        {
            if (ReferenceEquals(a, b))
                return 0;
            if (a is null)
                return -1;
            if (b is null)
                return 1;

            return a.items.CompareTo(b.items);
        }

        public static bool operator ==(MavenVersion? a, MavenVersion? b) => Compare(a, b) == 0;
        public static bool operator !=(MavenVersion? a, MavenVersion? b) => Compare(a, b) != 0;
        public static bool operator <(MavenVersion? a, MavenVersion? b) => Compare(a, b) < 0;
        public static bool operator >(MavenVersion? a, MavenVersion? b) => Compare(a, b) > 0;
        public static bool operator <=(MavenVersion? a, MavenVersion? b) => Compare(a, b) <= 0;
        public static bool operator >=(MavenVersion? a, MavenVersion? b) => Compare(a, b) >= 0;

        public bool Equals(MavenVersion? other) => Compare(this, other) == 0;
        public override bool Equals(object? obj) => this.Equals(obj as MavenVersion);
        public override int GetHashCode() => this.items.ToString().GetHashCode();
        public int CompareTo(MavenVersion? other) => Compare(this, other);
        public override string ToString() => this.OriginalString;

        string IPackageVersion.ToNormalizedUniqueString() => this.OriginalString;

        static MavenVersion IParsable<MavenVersion>.Parse(string s, IFormatProvider? provider) => Parse(s);
        static bool IParsable<MavenVersion>.TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out MavenVersion result)
        {
            result = string.IsNullOrWhiteSpace(s) ? null : Parse(s);
            return result != null;
        }

        /// <summary>
        /// major[.minor[.incremental]][-qualifier]
        /// </summary>
        public sealed partial class StandardVersion : MavenVersion
        {
            private readonly Match snapshotMatch;

            internal StandardVersion(string s)
                : base(s)
            {
                var match = StandardVersionRegex().Match(s);
                this.Qualifier = match.Groups[2].Success ? match.Groups[2].Value : null;
                this.snapshotMatch = this.Qualifier == null ? Match.Empty : TimestampQualifierRegex().Match(this.Qualifier);
            }

            public string? Qualifier { get; }
            /// <summary>
            /// The build time of a timestamped snapshot (UTC).
            /// </summary>
            public DateTime? SnapshotDate => this.snapshotMatch.Success && DateTime.TryParseExact(this.snapshotMatch.Groups[2].Value, "yyyyMMdd'.'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
            /// <summary>
            /// The build number of a timestamped snapshot.
            /// </summary>
            public int? BuildNumber => this.snapshotMatch.Success && int.TryParse(this.snapshotMatch.Groups[3].Value, out var n) ? n : null;
            public override StandardVersion? GenericSnapshot => this.snapshotMatch.Success
                ? new StandardVersion(this.OriginalString[..^this.Qualifier!.Length] + this.snapshotMatch.Groups[1].Value + "SNAPSHOT")
                : null;
        }

        private sealed class OtherVersion(string s) : MavenVersion(s);

        [GeneratedRegex(@"^\d+(\.\d+){0,2}(-(?<2>.+))?$", RegexOptions.ExplicitCapture)]
        private static partial Regex StandardVersionRegex();
        [GeneratedRegex(@"^(?<1>(.*-)?)(?<2>\d{8}\.\d{6})-(?<3>\d+)$", RegexOptions.ExplicitCapture)]
        private static partial Regex TimestampQualifierRegex();

        private static ListItem ParseItems(string version)
        {
            version = version.ToLowerInvariant();
            var list = new ListItem();
            var root = list;
            var stack = new Stack<ListItem>();
            stack.Push(list);

            bool isDigit = false;
            int start = 0;
            for (int i = 0; i < version.Length; i++)
            {
                char c = version[i];
                if (c == '.')
                {
                    list.Add(i == start ? IntItem.Zero : ParseItem(isDigit, version[start..i]));
                    start = i + 1;
                }
                else if (c == '-')
                {
                    list.Add(i == start ? IntItem.Zero : ParseItem(isDigit, version[start..i]));
                    start = i + 1;
                    var sub = new ListItem();
                    list.Add(sub);
                    list = sub;
                    stack.Push(list);
                }
                else if (char.IsAsciiDigit(c))
                {
                    if (!isDigit && i > start)
                    {
                        // "1.0.0.x1" is read like "1.0.0-x-1": a word followed by a number starts a sublist.
                        list.Add(new StringItem(version[start..i], true));
                        start = i;
                        var sub = new ListItem();
                        list.Add(sub);
                        list = sub;
                        stack.Push(list);
                    }
                    isDigit = true;
                }
                else
                {
                    if (isDigit && i > start)
                    {
                        list.Add(ParseItem(true, version[start..i]));
                        start = i;
                        var sub = new ListItem();
                        list.Add(sub);
                        list = sub;
                        stack.Push(list);
                    }
                    isDigit = false;
                }
            }

            if (version.Length > start)
                list.Add(ParseItem(isDigit, version[start..]));

            while (stack.Count > 0)
                stack.Pop().Normalize();

            return root;
        }
        private static Item ParseItem(bool isDigit, string text) => isDigit ? new IntItem(BigInteger.Parse(text, CultureInfo.InvariantCulture)) : new StringItem(text, false);

        private abstract class Item
        {
            public abstract bool IsNull { get; }
            public abstract int CompareTo(Item? other);
        }
        private sealed class IntItem(BigInteger value) : Item
        {
            public static readonly IntItem Zero = new(BigInteger.Zero);
            public override bool IsNull => value.IsZero;
            public override int CompareTo(Item? other) => other switch
            {
                null => value.IsZero ? 0 : 1,
                IntItem i => value.CompareTo(i.Value),
                _ => 1
            };
            public BigInteger Value => value;
            public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
        }
        private sealed class StringItem : Item
        {
            private static readonly string[] Qualifiers = ["alpha", "beta", "milestone", "rc", "snapshot", "", "sp"];
            private static readonly string ReleaseIndex = Array.IndexOf(Qualifiers, string.Empty).ToString(CultureInfo.InvariantCulture);
            private readonly string value;

            public StringItem(string value, bool followedByDigit)
            {
                if (followedByDigit && value.Length == 1)
                {
                    value = value[0] switch
                    {
                        'a' => "alpha",
                        'b' => "beta",
                        'm' => "milestone",
                        _ => value
                    };
                }
                this.value = value switch
                {
                    "ga" or "final" or "release" => string.Empty,
                    "cr" => "rc",
                    _ => value
                };
            }

            public override bool IsNull => ComparableQualifier(this.value) == ReleaseIndex;
            public override int CompareTo(Item? other) => other switch
            {
                null => string.CompareOrdinal(ComparableQualifier(this.value), ReleaseIndex),
                IntItem => -1,
                StringItem s => string.CompareOrdinal(ComparableQualifier(this.value), ComparableQualifier(s.value)),
                _ => -1
            };
            public override string ToString() => this.value;

            private static string ComparableQualifier(string qualifier)
            {
                int i = Array.IndexOf(Qualifiers, qualifier);
                return i == -1 ? $"{Qualifiers.Length}-{qualifier}" : i.ToString(CultureInfo.InvariantCulture);
            }
        }
        private sealed class ListItem : Item
        {
            private readonly List<Item> items = [];

            public void Add(Item item) => this.items.Add(item);
            public override bool IsNull => this.items.Count == 0;
            public void Normalize()
            {
                for (int i = this.items.Count - 1; i >= 0; i--)
                {
                    var last = this.items[i];
                    if (last.IsNull)
                        this.items.RemoveAt(i);
                    else if (last is not ListItem)
                        break;
                }
            }
            public override int CompareTo(Item? other)
            {
                switch (other)
                {
                    case null:
                        return this.items.Count == 0 ? 0 : this.items[0].CompareTo(null);
                    case IntItem:
                        return -1;
                    case StringItem:
                        return 1;
                    case ListItem l:
                        for (int i = 0; i < Math.Max(this.items.Count, l.items.Count); i++)
                        {
                            var left = i < this.items.Count ? this.items[i] : null;
                            var right = i < l.items.Count ? l.items[i] : null;
                            int result = left == null ? (right == null ? 0 : -right.CompareTo(null)) : left.CompareTo(right);
                            if (result != 0)
                                return result;
                        }
                        return 0;
                    default:
                        return 1;
                }
            }
            public override string ToString() => "[" + string.Join(",", this.items) + "]";
        }
    }
}

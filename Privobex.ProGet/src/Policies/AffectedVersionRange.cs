#nullable enable

namespace Privobex.ProGet.Policies;

/// <summary>
/// A set of version intervals in interval notation: "[1.0,2.0)" is 1.0 up to but not including 2.0,
/// "(,1.5]" anything up to 1.5, "[3.0,)" 3.0 and later; several intervals may follow one another
/// ("[1.0,1.2),[2.0,2.1)"). A plain version ("1.4.2") is that version alone. Bounds are compared
/// as versions of the scheme of the version being checked.
/// </summary>
public sealed class AffectedVersionRange
{
    private readonly IReadOnlyList<Interval> intervals;

    private AffectedVersionRange(IReadOnlyList<Interval> intervals) => this.intervals = intervals;

    /// <summary>
    /// Every version.
    /// </summary>
    public static AffectedVersionRange All { get; } = new([new Interval(null, false, null, false)]);

    /// <exception cref="FormatException">The text is not a version range.</exception>
    public static AffectedVersionRange Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var s = text.Trim();
        if (s.Length == 0)
            throw new FormatException("A version range cannot be empty.");

        if (s[0] is not ('[' or '('))
        {
            if (s.IndexOfAny(['[', ']', '(', ')', ',']) >= 0)
                throw new FormatException($"Invalid version range: {text}");
            return new([new Interval(s, true, s, true)]);
        }

        var intervals = new List<Interval>();
        int pos = 0;
        while (pos < s.Length)
        {
            if (s[pos] is not ('[' or '('))
                throw new FormatException($"Invalid version range: {text}");

            int end = s.IndexOfAny([']', ')'], pos);
            if (end < 0)
                throw new FormatException($"Invalid version range: {text}");

            var bounds = s[(pos + 1)..end].Split(',');
            bool lowInclusive = s[pos] == '[';
            bool highInclusive = s[end] == ']';
            if (bounds.Length == 1)
            {
                // "[1.0]" is the one version; "(1.0)" matches nothing and is refused.
                var only = bounds[0].Trim();
                if (!lowInclusive || !highInclusive || only.Length == 0)
                    throw new FormatException($"Invalid version range: {text}");
                intervals.Add(new Interval(only, true, only, true));
            }
            else if (bounds.Length == 2)
            {
                var low = bounds[0].Trim();
                var high = bounds[1].Trim();
                intervals.Add(new Interval(low.Length > 0 ? low : null, lowInclusive, high.Length > 0 ? high : null, highInclusive));
            }
            else
            {
                throw new FormatException($"Invalid version range: {text}");
            }

            pos = end + 1;
            while (pos < s.Length && (s[pos] == ',' || char.IsWhiteSpace(s[pos])))
                pos++;
        }

        return new(intervals);
    }

    public bool IsVersionAffected(PackageVersion version)
    {
        ArgumentNullException.ThrowIfNull(version);
        return this.intervals.Any(i => i.Contains(version));
    }

    private sealed record Interval(string? Low, bool LowInclusive, string? High, bool HighInclusive)
    {
        public bool Contains(PackageVersion version)
        {
            if (this.Low != null)
            {
                var low = version.ParseOther(this.Low);
                if (this.LowInclusive ? version < low : !(version > low))
                    return false;
            }

            if (this.High != null)
            {
                var high = version.ParseOther(this.High);
                if (this.HighInclusive ? version > high : !(version < high))
                    return false;
            }

            return true;
        }
    }
}

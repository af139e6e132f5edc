using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Privobex.ProGet.Feeds.Conan;

/// <summary>
/// A Conan version: dot-separated items, an optional "-pre" part and an optional "+build" part.
/// Items compare as numbers when both are numeric and as text otherwise; trailing zero items are
/// ignored, so "1.2" equals "1.2.0"; a prerelease sorts before the same version without one.
/// </summary>
public sealed class ConanVersion : IEquatable<ConanVersion>, IComparable<ConanVersion>, IPackageVersion<ConanVersion>
{
    private readonly string[] items;
    private readonly string[]? pre;
    private readonly string[]? build;

    private ConanVersion(string raw)
    {
        this.Raw = raw;

        var main = raw;
        // The build part is cut off first, so a '-' after '+' belongs to the build: "1.0+b-1" has
        // no prerelease.
        int plus = main.IndexOf('+');
        if (plus >= 0)
        {
            this.build = main[(plus + 1)..].Split('.');
            main = main[..plus];
        }
        int dash = main.IndexOf('-');
        if (dash >= 0)
        {
            this.pre = main[(dash + 1)..].Split('.');
            main = main[..dash];
        }

        var parts = main.Split('.');
        int count = parts.Length;
        // Trailing zero items are dropped, but one item always stays: "1.2.0" keeps "1","2" and
        // "0.0" keeps "0". Prerelease and build items are not trimmed.
        while (count > 1 && IsZero(parts[count - 1]))
            count--;
        this.items = parts[..count];
    }

    public string Raw { get; }

    bool IPackageVersion.IsPrerelease => this.pre != null;

    public static ConanVersion Parse(string s) => TryParse(s, out var v) ? v : throw new FormatException("Invalid Conan version.");
    public static bool TryParse([NotNullWhen(true)] string? s, [MaybeNullWhen(false)] out ConanVersion value)
    {
        // Whitespace, '/' and '@' are rejected; anything else, even empty items, is accepted.
        if (string.IsNullOrWhiteSpace(s) || s.Any(char.IsWhiteSpace) || s.Contains('/') || s.Contains('@'))
        {
            value = null;
            return false;
        }

        value = new ConanVersion(s);
        return true;
    }

    public static int Compare(ConanVersion? a, ConanVersion? b)
    {
        if (ReferenceEquals(a, b))
            return 0;
        // A null version sorts before any version.
        if (a is null)
            return -1;
        if (b is null)
            return 1;

        int c = CompareItems(a.items, b.items);
        if (c != 0)
            return c;

        if (a.pre != null && b.pre == null)
            return -1;
        if (a.pre == null && b.pre != null)
            return 1;
        if (a.pre != null)
        {
            c = CompareItems(a.pre, b.pre!);
            if (c != 0)
                return c;
        }

        // A version without a build sorts before the same version with one.
        if (a.build == null || b.build == null)
            return a.build == null ? (b.build == null ? 0 : -1) : 1;

        return CompareItems(a.build, b.build);
    }

    public static bool operator ==(ConanVersion? a, ConanVersion? b) => Compare(a, b) == 0;
    public static bool operator !=(ConanVersion? a, ConanVersion? b) => Compare(a, b) != 0;
    public static bool operator <(ConanVersion? a, ConanVersion? b) => Compare(a, b) < 0;
    public static bool operator >(ConanVersion? a, ConanVersion? b) => Compare(a, b) > 0;
    public static bool operator <=(ConanVersion? a, ConanVersion? b) => Compare(a, b) <= 0;
    public static bool operator >=(ConanVersion? a, ConanVersion? b) => Compare(a, b) >= 0;

    public bool Equals(ConanVersion? other) => Compare(this, other) == 0;
    public override bool Equals(object? obj) => this.Equals(obj as ConanVersion);
    /// <summary>
    /// Numeric items hash by their BigInteger text, so "01" and "1" agree just as Compare finds
    /// them equal. Only the prerelease count is added because equal prereleases have equal counts;
    /// build is left out.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var i in this.items)
            hash.Add(BigInteger.TryParse(i, out var n) ? n.ToString() : i);
        hash.Add(this.pre?.Length);
        return hash.ToHashCode();
    }
    public int CompareTo(ConanVersion? other) => Compare(this, other);
    public override string ToString() => this.Raw;

    string IPackageVersion.ToNormalizedUniqueString() => this.Raw;

    private static int CompareItems(string[] a, string[] b)
    {
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            // Items compare as numbers only when both parse: "10" > "9", but "10" against "a"
            // compares ordinally.
            int c = BigInteger.TryParse(a[i], out var na) && BigInteger.TryParse(b[i], out var nb)
                ? na.CompareTo(nb)
                : string.CompareOrdinal(a[i], b[i]);
            if (c != 0)
                return c;
        }

        // On an equal prefix the longer list sorts later: "1.2.1" > "1.2".
        return a.Length.CompareTo(b.Length);
    }
    private static bool IsZero(string item) => BigInteger.TryParse(item, out var n) && n.IsZero;

    static ConanVersion IParsable<ConanVersion>.Parse(string s, IFormatProvider? provider) => Parse(s);
    static bool IParsable<ConanVersion>.TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out ConanVersion result) => TryParse(s, out result);
}

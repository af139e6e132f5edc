using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Privobex.ProGet.Feeds.Composer;

/// <summary>
/// A Composer package version: up to four numeric parts and an optional stability suffix
/// (alpha/a, beta/b, RC, patch/pl/p, each with an optional number, or -dev). Ordering follows
/// Composer's normalized form: the numeric parts (missing ones are 0), then stability
/// dev &lt; alpha &lt; beta &lt; RC &lt; stable &lt; patch, then the stability number.
/// </summary>
public sealed partial class ComposerVersion : IEquatable<ComposerVersion>, IComparable<ComposerVersion>, IPackageVersion<ComposerVersion>
{
    /// <summary>
    /// Indexed by stability: 0 dev up to 5 patch. The empty entry at 4 is stable, which has no
    /// suffix.
    /// </summary>
    private static readonly string[] Stabilities = ["dev", "alpha", "beta", "RC", "", "patch"];

    private readonly BigInteger[] parts;
    private readonly int stability;
    private readonly BigInteger[] stabilityNumber;

    private ComposerVersion(string original, BigInteger[] parts, int stability, BigInteger[] stabilityNumber)
    {
        this.OriginalString = original;
        this.parts = parts;
        this.stability = stability;
        this.stabilityNumber = stabilityNumber;
    }

    public string OriginalString { get; }
    /// <summary>
    /// Dev counts as a prerelease. Patch does not.
    /// </summary>
    public bool IsPrerelease => this.stability < 4;

    public static ComposerVersion Parse(string s) => TryParse(s, out var v) ? v : throw new FormatException($"Invalid Composer version: {s}");
    public static bool TryParse([NotNullWhen(true)] string? s, [MaybeNullWhen(false)] out ComposerVersion value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(s))
            return false;

        // The regex allows at most four numeric parts, so a fifth part makes the parse fail.
        var m = VersionRegex().Match(s.Trim());
        if (!m.Success)
            return false;

        // Missing parts stay 0, so "1.2" holds 1, 2, 0, 0.
        var parts = new BigInteger[4];
        var numbers = m.Groups["n"].Captures;
        for (int i = 0; i < numbers.Count; i++)
            parts[i] = BigInteger.Parse(numbers[i].Value);

        int stability = 4;
        BigInteger[] stabilityNumber = [];
        if (m.Groups["s"].Success)
        {
            stability = m.Groups["s"].Value.ToLowerInvariant() switch
            {
                "alpha" or "a" => 1,
                "beta" or "b" => 2,
                "rc" => 3,
                "stable" => 4,
                _ => 5 // patch, pl, p
            };
            // A suffix number may have several parts. For example, "RC1.2" gives 1 and 2.
            stabilityNumber = m.Groups["sn"].Value.Split(['.', '-'], StringSplitOptions.RemoveEmptyEntries).Select(p => BigInteger.Parse(p)).ToArray();
        }
        if (m.Groups["dev"].Success)
            stability = 0;

        // The untrimmed input is kept, so ToString returns the text exactly as given.
        value = new ComposerVersion(s, parts, stability, stabilityNumber);
        return true;
    }

    /// <summary>
    /// Composer's "version_normalized" form, e.g. "1.2" gives "1.2.0.0" and "v1.0-b2" gives "1.0.0.0-beta2".
    /// </summary>
    public string ToLegacyVersionString()
    {
        var s = string.Join('.', this.parts);
        if (this.stability == 0)
            return s + "-dev";
        if (this.stability != 4)
            s += "-" + Stabilities[this.stability] + string.Join('.', this.stabilityNumber);
        return s;
    }

    public static int Compare(ComposerVersion? a, ComposerVersion? b)
    {
        if (ReferenceEquals(a, b))
            return 0;
        // A null version sorts before any version.
        if (a is null)
            return -1;
        if (b is null)
            return 1;

        for (int i = 0; i < 4; i++)
        {
            int c = a.parts[i].CompareTo(b.parts[i]);
            if (c != 0)
                return c;
        }

        int s = a.stability.CompareTo(b.stability);
        if (s != 0)
            return s;

        // Missing suffix numbers count as 0, so "1.0-RC" equals "1.0-RC0".
        for (int i = 0; i < Math.Max(a.stabilityNumber.Length, b.stabilityNumber.Length); i++)
        {
            var x = i < a.stabilityNumber.Length ? a.stabilityNumber[i] : BigInteger.Zero;
            var y = i < b.stabilityNumber.Length ? b.stabilityNumber[i] : BigInteger.Zero;
            int c = x.CompareTo(y);
            if (c != 0)
                return c;
        }

        return 0;
    }

    public static bool operator ==(ComposerVersion? a, ComposerVersion? b) => Compare(a, b) == 0;
    public static bool operator !=(ComposerVersion? a, ComposerVersion? b) => Compare(a, b) != 0;
    public static bool operator <(ComposerVersion? a, ComposerVersion? b) => Compare(a, b) < 0;
    public static bool operator >(ComposerVersion? a, ComposerVersion? b) => Compare(a, b) > 0;
    public static bool operator <=(ComposerVersion? a, ComposerVersion? b) => Compare(a, b) <= 0;
    public static bool operator >=(ComposerVersion? a, ComposerVersion? b) => Compare(a, b) >= 0;

    public bool Equals(ComposerVersion? other) => Compare(this, other) == 0;
    public override bool Equals(object? obj) => this.Equals(obj as ComposerVersion);
    /// <summary>
    /// Leaves out the suffix numbers. Versions that compare equal still share parts and stability,
    /// so equal versions hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(this.parts[0], this.parts[1], this.parts[2], this.parts[3], this.stability);
    public int CompareTo(ComposerVersion? other) => Compare(this, other);
    public override string ToString() => this.OriginalString;

    string IPackageVersion.ToNormalizedUniqueString() => this.ToLegacyVersionString();

    [GeneratedRegex(@"^v?(?<n>[0-9]+)(\.(?<n>[0-9]+)){0,3}([._-]?(?<s>stable|beta|b|RC|alpha|a|patch|pl|p)(?<sn>([.-]?[0-9]+)*))?(?<dev>[.-]?dev)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture)]
    private static partial Regex VersionRegex();

    static ComposerVersion IParsable<ComposerVersion>.Parse(string s, IFormatProvider? provider) => Parse(s);
    static bool IParsable<ComposerVersion>.TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out ComposerVersion result) => TryParse(s, out result);
}

using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace Privobex.ProGet.Feeds.Pypi;

/// <summary>
/// A PEP 440 version: [N!]N(.N)*[{a|b|rc}N][.postN][.devN][+local], with the spellings PEP 440
/// allows (alpha, beta, c, pre, preview, rev, r, "-N" post releases, a leading "v", "-" or "_"
/// separators). Ordering follows PEP 440: epoch, release (trailing zeros ignored), dev-only releases
/// before prereleases before the final release, then post and dev numbers, then the local label.
/// </summary>
public sealed partial class PypiVersion : IEquatable<PypiVersion>, IComparable<PypiVersion>, IPackageVersion<PypiVersion>
{
    private readonly BigInteger epoch;
    private readonly BigInteger[] release;
    /// <summary>
    /// Kind is 0 for a, 1 for b and 2 for rc; PreKey places -1 and 3 around these.
    /// </summary>
    private readonly (int Kind, BigInteger Number)? pre;
    private readonly BigInteger? post;
    private readonly BigInteger? dev;
    private readonly string[]? local;

    private PypiVersion(string originalString, BigInteger epoch, BigInteger[] release, (int, BigInteger)? pre, BigInteger? post, BigInteger? dev, string[]? local)
    {
        this.OriginalString = originalString;
        this.epoch = epoch;
        this.release = release;
        this.pre = pre;
        this.post = post;
        this.dev = dev;
        this.local = local;
    }

    public string OriginalString { get; }
    public bool IsPrerelease => this.pre != null || this.dev != null;

    public static PypiVersion Parse(string s) => TryParse(s, out var v) ? v : throw new FormatException($"Invalid PyPI version: {s}");
    public static bool TryParse([NotNullWhen(true)] string? s, [MaybeNullWhen(false)] out PypiVersion value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(s))
            return false;

        // Matching uses the trimmed text, while OriginalString keeps s as given.
        var m = VersionRegex().Match(s.Trim());
        if (!m.Success)
            return false;

        var epoch = m.Groups["epoch"].Success ? BigInteger.Parse(m.Groups["epoch"].Value) : BigInteger.Zero;
        // BigInteger, so arbitrarily long numeric components cannot overflow.
        var release = m.Groups["release"].Value.Split('.').Select(p => BigInteger.Parse(p)).ToArray();

        (int, BigInteger)? pre = null;
        if (m.Groups["pre_l"].Success)
        {
            int kind = m.Groups["pre_l"].Value.ToLowerInvariant() switch
            {
                "a" or "alpha" => 0,
                "b" or "beta" => 1,
                _ => 2 // c, rc, pre, preview
            };
            // A missing number means 0, so "1.0a" equals "1.0a0".
            pre = (kind, m.Groups["pre_n"].Success ? BigInteger.Parse(m.Groups["pre_n"].Value) : BigInteger.Zero);
        }

        BigInteger? post = null;
        // "1.0-1" is an implicit post release, post 1.
        if (m.Groups["post_n1"].Success)
            post = BigInteger.Parse(m.Groups["post_n1"].Value);
        else if (m.Groups["post_l"].Success)
            post = m.Groups["post_n2"].Success ? BigInteger.Parse(m.Groups["post_n2"].Value) : BigInteger.Zero;

        BigInteger? dev = null;
        if (m.Groups["dev_l"].Success)
            dev = m.Groups["dev_n"].Success ? BigInteger.Parse(m.Groups["dev_n"].Value) : BigInteger.Zero;

        // Lowercased, with separators unified, so "+Ubuntu-1" equals "+ubuntu.1".
        string[]? local = m.Groups["local"].Success ? m.Groups["local"].Value.ToLowerInvariant().Split('.', '-', '_') : null;

        value = new PypiVersion(s, epoch, release, pre, post, dev, local);
        return true;
    }

    public static int Compare(PypiVersion? a, PypiVersion? b)
    {
        // null sorts before any version; two nulls are equal.
        if (ReferenceEquals(a, b))
            return 0;
        if (a is null)
            return -1;
        if (b is null)
            return 1;

        int c = a.epoch.CompareTo(b.epoch);
        if (c != 0)
            return c;

        c = CompareRelease(a.release, b.release);
        if (c != 0)
            return c;

        c = PreKey(a).CompareTo(PreKey(b));
        if (c != 0)
            return c;

        // no post release sorts before any post release
        c = (a.post ?? BigInteger.MinusOne).CompareTo(b.post ?? BigInteger.MinusOne);
        if (c != 0)
            return c;

        // a dev release sorts before the same version without one
        c = a.dev == null ? (b.dev == null ? 0 : 1) : b.dev == null ? -1 : a.dev.Value.CompareTo(b.dev.Value);
        if (c != 0)
            return c;

        return CompareLocal(a.local, b.local);
    }

    public static bool operator ==(PypiVersion? a, PypiVersion? b) => Compare(a, b) == 0;
    public static bool operator !=(PypiVersion? a, PypiVersion? b) => Compare(a, b) != 0;
    public static bool operator <(PypiVersion? a, PypiVersion? b) => Compare(a, b) < 0;
    public static bool operator >(PypiVersion? a, PypiVersion? b) => Compare(a, b) > 0;
    public static bool operator <=(PypiVersion? a, PypiVersion? b) => Compare(a, b) <= 0;
    public static bool operator >=(PypiVersion? a, PypiVersion? b) => Compare(a, b) >= 0;

    public bool Equals(PypiVersion? other) => Compare(this, other) == 0;
    public override bool Equals(object? obj) => this.Equals(obj as PypiVersion);
    /// <summary>
    /// Trailing zeros are trimmed for the hash because 1.0 and 1.0.0 compare equal; pre labels and
    /// numeric local segments are normalized too, so equal versions hash alike.
    /// </summary>
    public override int GetHashCode() => this.ToNormalizedUniqueString(trimZeros: true).GetHashCode();
    public int CompareTo(PypiVersion? other) => Compare(this, other);
    public override string ToString() => this.OriginalString;

    /// <summary>
    /// The PEP 440 normal form, e.g. "1.0-Alpha_1.POST2" gives "1.0a1.post2".
    /// </summary>
    public string ToNormalizedUniqueString() => this.ToNormalizedUniqueString(trimZeros: false);

    /// <summary>
    /// With trimZeros false, "1.0" and "1.0.0" give different strings although they compare equal.
    /// </summary>
    private string ToNormalizedUniqueString(bool trimZeros)
    {
        var sb = new StringBuilder();
        if (!this.epoch.IsZero)
            sb.Append(this.epoch).Append('!');

        int count = this.release.Length;
        if (trimZeros)
        {
            // At least one component stays: "0.0" gives "0".
            while (count > 1 && this.release[count - 1].IsZero)
                count--;
        }
        sb.AppendJoin('.', this.release.Take(count));

        if (this.pre is { } p)
            sb.Append(p.Kind switch { 0 => "a", 1 => "b", _ => "rc" }).Append(p.Number);
        if (this.post is { } post)
            sb.Append(".post").Append(post);
        if (this.dev is { } dev)
            sb.Append(".dev").Append(dev);
        if (this.local != null)
            sb.Append('+').AppendJoin('.', this.local.Select(l => BigInteger.TryParse(l, out var n) ? n.ToString() : l));

        return sb.ToString();
    }

    private static int CompareRelease(BigInteger[] a, BigInteger[] b)
    {
        // Missing components count as zero: 1.0 equals 1.0.0, and 1.0.1 is greater than 1.0.
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : BigInteger.Zero;
            var y = i < b.Length ? b[i] : BigInteger.Zero;
            int c = x.CompareTo(y);
            if (c != 0)
                return c;
        }
        return 0;
    }
    /// <summary>
    /// A dev release with no pre or post part sorts before every prerelease of its release; a
    /// version with no prerelease sorts after all of them.
    /// </summary>
    private static (int, BigInteger) PreKey(PypiVersion v)
    {
        if (v.pre is { } p)
            return (p.Kind, p.Number);
        // Only a dev release with neither pre nor post part gets -1: 1.0.dev1 sorts before 1.0a1,
        // while 1.0.post1.dev1 takes the final-release key and sorts after 1.0 by its post number.
        if (v.post == null && v.dev != null)
            return (-1, BigInteger.Zero);
        return (3, BigInteger.Zero);
    }
    /// <summary>
    /// No local label sorts first; numeric segments sort after alphanumeric ones and compare as
    /// numbers; a longer label wins when the shared segments are equal.
    /// </summary>
    private static int CompareLocal(string[]? a, string[]? b)
    {
        if (a == null || b == null)
            return a == null ? (b == null ? 0 : -1) : 1;

        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            bool an = BigInteger.TryParse(a[i], out var x);
            bool bn = BigInteger.TryParse(b[i], out var y);
            // Where one segment is numeric and the other is not, the numeric one is greater: "+1"
            // sorts after "+abc".
            int c = an && bn ? x.CompareTo(y) : an != bn ? (an ? 1 : -1) : string.CompareOrdinal(a[i], b[i]);
            if (c != 0)
                return c;
        }
        // "+abc" sorts before "+abc.1".
        return a.Length.CompareTo(b.Length);
    }

    /// <summary>
    /// A leading "v" and letter case are ignored; "$" demands that the whole trimmed text match.
    /// </summary>
    [GeneratedRegex(@"^v?(?:(?<epoch>[0-9]+)!)?(?<release>[0-9]+(?:\.[0-9]+)*)(?:[-_\.]?(?<pre_l>alpha|a|beta|b|preview|pre|c|rc)[-_\.]?(?<pre_n>[0-9]+)?)?(?:-(?<post_n1>[0-9]+)|[-_\.]?(?<post_l>post|rev|r)[-_\.]?(?<post_n2>[0-9]+)?)?(?:[-_\.]?(?<dev_l>dev)[-_\.]?(?<dev_n>[0-9]+)?)?(?:\+(?<local>[a-z0-9]+(?:[-_\.][a-z0-9]+)*))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture)]
    private static partial Regex VersionRegex();

    static PypiVersion IParsable<PypiVersion>.Parse(string s, IFormatProvider? provider) => Parse(s);
    static bool IParsable<PypiVersion>.TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out PypiVersion result) => TryParse(s, out result);
}

/*
 * Represents an RPM epoch:version-release triple: it parses it from text, orders it and formats it
 * back. Parse strips a leading "digits:" epoch, then splits the rest at the first hyphen into
 * version and release. Version and release are each wrapped in an RpmVersionPart, which ranks
 * them. Compare orders by epoch, then version, then release, and every equality member goes
 * through Compare. ToString leaves out a zero epoch and an empty release; ToUniqueString does the
 * same but formats each part with the "U" specifier.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Privobex.ProGet.Feeds.Rpm;

public sealed partial class FullRpmVersion : IComparable<FullRpmVersion>, IEquatable<FullRpmVersion>, IPackageVersion<FullRpmVersion>, IParsable<FullRpmVersion>
{
    /// <summary>
    /// Matches only a run of ASCII digits followed by a colon at the very start. ExplicitCapture
    /// means only the numbered group 1 is captured, and it holds just the digits.
    /// </summary>
    [GeneratedRegex(@"^(?<1>[0-9]+):", RegexOptions.ExplicitCapture)]
    private static partial Regex EpochRegex();

    public FullRpmVersion(string? version, string? release, uint epoch = 0)
    {
        this.Epoch = epoch;
        this.Version = new RpmVersionPart(version);
        this.Release = new RpmVersionPart(release);
    }

    public uint Epoch { get; }
    public RpmVersionPart Version { get; }
    public RpmVersionPart Release { get; }

    bool IPackageVersion.IsPrerelease => false;

    public static FullRpmVersion Parse(string s)
    {
        // Null or empty input gives epoch 0 with a null version and a null release, rather than
        // throwing.
        if (string.IsNullOrEmpty(s))
            return new FullRpmVersion(null, null);

        uint epoch = 0;
        var e = EpochRegex().Match(s);
        if (e.Success)
        {
            // The regex has already ensured digits only, so NumberStyles.None accepts the capture;
            // a digit run beyond uint range makes uint.Parse throw. For "2:1.0-3" the epoch is 2
            // and s becomes "1.0-3".
            epoch = uint.Parse(e.Groups[1].ValueSpan, NumberStyles.None);
            s = s[e.Length..];
        }

        // A count of 2 cuts only at the first hyphen, so "1.0-3.el8-x" gives version "1.0" and
        // release "3.el8-x". With no hyphen the release is null.
        var parts = s.Split('-', 2);
        return new FullRpmVersion(parts[0], parts.Length > 1 ? parts[1] : null, epoch);
    }

    /// <summary>
    /// Epoch is compared first, so "1:1.0" is newer than "2.0".
    /// </summary>
    public static int Compare(FullRpmVersion? a, FullRpmVersion? b)
    {
        // Two nulls are equal, and null sorts below any instance.
        if (ReferenceEquals(a, b)) return 0;
        if (a is null) return -1;
        if (b is null) return 1;

        var c = a.Epoch.CompareTo(b.Epoch);
        if (c != 0)
            return c;

        c = a.Version.CompareTo(b.Version);
        if (c != 0)
            return c;

        return a.Release.CompareTo(b.Release);
    }
    /// <summary>
    /// Equality means Compare returns 0, so it follows RpmVersionPart's ordering rather than raw
    /// text.
    /// </summary>
    public static bool Equals(FullRpmVersion? a, FullRpmVersion? b) => Compare(a, b) == 0;

    public int CompareTo(FullRpmVersion? other) => Compare(this, other);
    public bool Equals(FullRpmVersion? other) => Equals(this, other);
    public override bool Equals(object? obj) => obj is FullRpmVersion v && this.Equals(v);

    /// <summary>
    /// Every instance hashes to 0, so equal instances always share a hash code under the
    /// Compare-based Equals. Hash-based collections then place all instances in one bucket.
    /// </summary>
    public override int GetHashCode() => 0;
    public override string ToString()
    {
        var sb = new StringBuilder();

        if (this.Epoch != 0)
            sb.Append($"{this.Epoch}:");

        sb.Append(this.Version.Value ?? string.Empty);

        // A null release and an empty release format the same, with no trailing hyphen.
        if (!string.IsNullOrEmpty(this.Release.Value))
        {
            sb.Append('-');
            sb.Append(this.Release.Value ?? string.Empty);
        }

        return sb.ToString();
    }
    public string ToUniqueString()
    {
        if (this.Epoch == 0)
        {
            if (string.IsNullOrEmpty(this.Release.Value))
            {
                return this.Version.ToUniqueString();
            }
            else
            {
                return $"{this.Version:U}-{this.Release:U}";
            }
        }
        else
        {
            if (string.IsNullOrEmpty(this.Release.Value))
            {
                return $"{this.Epoch}:{this.Version:U}";
            }
            else
            {
                return $"{this.Epoch}:{this.Version:U}-{this.Release:U}";
            }
        }
    }
    /// <summary>
    /// "G", empty and null give ToString(); "U" gives ToUniqueString(); any other format throws
    /// ArgumentException.
    /// </summary>
    public string ToString(string? format, IFormatProvider? formatProvider) => format switch
    {
        "G" or "" or null => this.ToString(),
        "U" => this.ToUniqueString(),
        _ => throw new ArgumentException("Invalid format."),
    };
    string IPackageVersion.ToNormalizedUniqueString() => this.ToUniqueString();
    static FullRpmVersion IParsable<FullRpmVersion>.Parse(string s, IFormatProvider? provider) => Parse(s);
    static bool IParsable<FullRpmVersion>.TryParse(string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out FullRpmVersion result)
    {
        // Parse maps null to an empty version, so this reports success for any input; an epoch
        // above uint range throws rather than returning false.
        result = Parse(s!);
        return true;
    }
}

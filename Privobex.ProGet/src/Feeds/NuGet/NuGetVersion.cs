using System.Diagnostics.CodeAnalysis;
using NuGetVersioning = global::NuGet.Versioning;

namespace Privobex.ProGet.Feeds.NuGet;

/// <summary>
/// A NuGet package version. Parsing and ordering follow NuGet's own rules (NuGet.Versioning):
/// legacy four-part versions are accepted, metadata is ignored and release labels compare
/// case-insensitively. Text that is not a NuGet version parses to an <see cref="InvalidNuGetVersion"/>,
/// because remote v2 feeds can list such versions.
/// </summary>
public class NuGetVersion : IEquatable<NuGetVersion>, IComparable<NuGetVersion>, IComparable, IPackageVersion<NuGetVersion>, IParsable<NuGetVersion>
{
    private readonly NuGetVersioning.NuGetVersion? v;

    private protected NuGetVersion(NuGetVersioning.NuGetVersion? v, string text)
    {
        this.v = v;
        this.Text = text;
    }

    private protected string Text { get; }

    public int Major => this.v?.Major ?? 0;
    public int Minor => this.v?.Minor ?? 0;
    public int Patch => this.v?.Patch ?? 0;
    public int Revision => this.v?.Revision ?? 0;
    public string Release => this.v?.Release ?? string.Empty;
    public bool IsPrerelease => this.v?.IsPrerelease ?? false;

    public static bool operator ==(NuGetVersion? a, NuGetVersion? b) => Compare(a, b) == 0;
    public static bool operator !=(NuGetVersion? a, NuGetVersion? b) => Compare(a, b) != 0;
    public static bool operator <(NuGetVersion? a, NuGetVersion? b) => Compare(a, b) < 0;
    public static bool operator >(NuGetVersion? a, NuGetVersion? b) => Compare(a, b) > 0;
    public static bool operator <=(NuGetVersion? a, NuGetVersion? b) => Compare(a, b) <= 0;
    public static bool operator >=(NuGetVersion? a, NuGetVersion? b) => Compare(a, b) >= 0;

    /// <summary>
    /// Never fails on non-empty text: text that is not a NuGet version gives an <see cref="InvalidNuGetVersion"/>.
    /// </summary>
    public static NuGetVersion Parse(string s)
    {
        ArgumentException.ThrowIfNullOrEmpty(s);
        return TryParse(s) ?? new InvalidNuGetVersion(s);
    }
    public static NuGetVersion Parse(string s, IFormatProvider? provider) => Parse(s);
    /// <summary>
    /// Returns null when the text is not a NuGet version.
    /// </summary>
    public static NuGetVersion? TryParse(string? s) => NuGetVersioning.NuGetVersion.TryParse(s, out var v) ? new NuGetVersion(v, s!) : null;

    /// <summary>
    /// Parses another version string in the same way this version was parsed.
    /// </summary>
    public NuGetVersion ParseSame(string s) => Parse(s);

    /// <summary>
    /// Invalid versions sort below valid ones, and among themselves by their text; null sorts below all.
    /// </summary>
    public static int Compare(NuGetVersion? a, NuGetVersion? b)
    {
        if (ReferenceEquals(a, b))
            return 0;
        if (a is null)
            return -1;
        if (b is null)
            return 1;
        if (a.v is null || b.v is null)
            return a.v is not null ? 1 : b.v is not null ? -1 : string.Compare(a.Text, b.Text, StringComparison.OrdinalIgnoreCase);
        return NuGetVersioning.VersionComparer.Default.Compare(a.v, b.v);
    }

    public int CompareTo(NuGetVersion? other) => Compare(this, other);
    public bool Equals(NuGetVersion? other) => other is not null && Compare(this, other) == 0;
    public override bool Equals(object? obj) => this.Equals(obj as NuGetVersion);
    public override int GetHashCode() => this.v is null ? StringComparer.OrdinalIgnoreCase.GetHashCode(this.Text) : NuGetVersioning.VersionComparer.Default.GetHashCode(this.v);
    /// <summary>
    /// The text the version was parsed from.
    /// </summary>
    public override string ToString() => this.Text;
    /// <summary>
    /// The normalized form, e.g. 1.0 and 1.0.0.0 both give 1.0.0, without metadata.
    /// </summary>
    public string ToNormalizedString() => this.v?.ToNormalizedString() ?? this.Text;
    /// <summary>
    /// The normalized form, which identifies the version in storage.
    /// </summary>
    public string UniquePart => this.ToNormalizedString();
    /// <summary>
    /// The text the version was parsed from, without metadata.
    /// </summary>
    public string OriginalUniquePart => this.Text.Split('+')[0];
    /// <summary>
    /// The original text (without metadata) when it differs from the normalized form, e.g. "1.0"
    /// for 1.0.0; files stored under that spelling are found by it. Null otherwise.
    /// </summary>
    public string? GetAlias() => this.OriginalUniquePart != this.UniquePart ? this.OriginalUniquePart : null;
    public bool MajorMinorEquals(NuGetVersion other) => other is not null && this.Major == other.Major && this.Minor == other.Minor;

    int IComparable.CompareTo(object? obj) => this.CompareTo(obj as NuGetVersion);
    string IPackageVersion.ToNormalizedUniqueString() => this.ToNormalizedString();
    static bool IParsable<NuGetVersion>.TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out NuGetVersion result) => (result = string.IsNullOrEmpty(s) ? null! : Parse(s)) is not null;
}

/// <summary>
/// Version text that NuGet's rules do not accept; kept as text so such packages can still be listed.
/// </summary>
public sealed class InvalidNuGetVersion : NuGetVersion, IPackageVersion
{
    internal InvalidNuGetVersion(string text) : base(null, text)
    {
    }

    bool IPackageVersion.IsValid => false;
}

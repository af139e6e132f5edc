using System.Diagnostics.CodeAnalysis;

#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// A parsed package version of any feed type, with the text it was parsed from. Versions of one
/// type compare by their parsed value; versions of different types compare by text.
/// </summary>
public abstract class PackageVersion : IEquatable<PackageVersion>, IComparable<PackageVersion>, IComparable
{
    private protected PackageVersion(string originalString) => this.OriginalString = originalString;

    public string OriginalString { get; }
    /// <summary>
    /// True when no version text was given (an empty version).
    /// </summary>
    public bool IsUnspecified => string.IsNullOrEmpty(this.OriginalString);
    public abstract bool IsPrerelease { get; }

    public abstract string ToNormalizedUniqueString();
    public abstract bool MajorMinorEquals(PackageVersion other);
    public abstract bool Equals(PackageVersion? other);
    public abstract int CompareTo(PackageVersion? other);
    /// <summary>
    /// Parses other text by the rules of this version's type.
    /// </summary>
    public abstract PackageVersion ParseOther(string s);

    public static bool operator ==(PackageVersion? a, PackageVersion? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(PackageVersion? a, PackageVersion? b) => !(a == b);
    /// <summary>
    /// Null sorts before every version.
    /// </summary>
    public static bool operator <(PackageVersion? a, PackageVersion? b) => a is null ? b is not null : a.CompareTo(b) < 0;
    public static bool operator >(PackageVersion? a, PackageVersion? b) => b < a;
    public static bool operator <=(PackageVersion? a, PackageVersion? b) => !(b < a);
    public static bool operator >=(PackageVersion? a, PackageVersion? b) => !(a < b);

    int IComparable.CompareTo(object? obj) => this.CompareTo(obj as PackageVersion);
    public override bool Equals(object? obj) => this.Equals(obj as PackageVersion);
    public override int GetHashCode() => this.ToNormalizedUniqueString().GetHashCode();
    public override string ToString() => this.OriginalString;
}

/// <summary>
/// A package version parsed by the rules of <typeparamref name="TVersion"/>. Text those rules do not
/// accept is kept as an invalid version: ParsedVersion is then null and it compares by its text.
/// </summary>
public sealed class PackageVersion<TVersion> : PackageVersion where TVersion : IPackageVersion<TVersion>
{
    public PackageVersion(TVersion? parsedVersion, string originalString) : base(originalString) => this.ParsedVersion = parsedVersion;
    public PackageVersion(TVersion parsedVersion) : this(parsedVersion, parsedVersion.ToString()!)
    {
    }

    public TVersion? ParsedVersion { get; }
    public bool Valid => this.ParsedVersion is not null && this.ParsedVersion.IsValid;
    public override bool IsPrerelease => this.ParsedVersion?.IsPrerelease ?? false;

    /// <summary>
    /// Never fails: text that is not a valid version gives an invalid version.
    /// </summary>
    public static PackageVersion<TVersion> Parse(string s, IFormatProvider? provider = null) => new(TVersion.TryParse(s, provider, out var parsed) ? parsed : default, s);
    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [NotNullWhen(true)] out PackageVersion<TVersion>? result)
    {
        result = s is not null && TVersion.TryParse(s, provider, out var parsed) && parsed is not null ? new(parsed, s) : null;
        return result is not null;
    }
    /// <summary>
    /// Parses the text, or gives null when it is not a valid version.
    /// </summary>
    public static PackageVersion<TVersion>? ParseN(string? s) => TryParse(s, null, out var result) ? result : null;

    public override PackageVersion ParseOther(string s) => Parse(s);
    public override string ToNormalizedUniqueString() => this.ParsedVersion?.ToNormalizedUniqueString() ?? this.OriginalString;
    public bool MajorMinorEquals(PackageVersion<TVersion> other) => this.ParsedVersion is not null && other.ParsedVersion is not null ? this.ParsedVersion.MajorMinorEquals(other.ParsedVersion) : this.Equals(other);
    public override bool MajorMinorEquals(PackageVersion other) => other is PackageVersion<TVersion> v && this.MajorMinorEquals(v);
    public override bool Equals(PackageVersion? other)
    {
        if (other is PackageVersion<TVersion> { ParsedVersion: not null } v && this.ParsedVersion is not null)
            return this.ParsedVersion.Equals(v.ParsedVersion);
        return other is not null && this.OriginalString == other.OriginalString;
    }
    /// <summary>
    /// A null other sorts first.
    /// </summary>
    public override int CompareTo(PackageVersion? other)
    {
        if (other is null)
            return 1;
        if (other is PackageVersion<TVersion> { ParsedVersion: not null } v && this.ParsedVersion is not null)
            return this.ParsedVersion.CompareTo(v.ParsedVersion);
        return string.Compare(this.OriginalString, other.OriginalString, StringComparison.OrdinalIgnoreCase);
    }
}

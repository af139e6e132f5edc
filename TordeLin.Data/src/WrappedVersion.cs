using System.Diagnostics.CodeAnalysis;
using Privobex.UPack;

#nullable enable

namespace TordeLin.Data;

/// <summary>
/// A package version as the hub shows and reads it; it converts to and from
/// UniversalPackageVersion.
/// </summary>
public sealed class WrappedVersion
{
    private readonly UniversalPackageVersion version;

    private WrappedVersion(UniversalPackageVersion version) => this.version = version;

    /// <summary>
    /// Accepts a full major.minor.patch version with an optional prerelease tag.
    /// </summary>
    public static bool TryParse(string? s, [NotNullWhen(true)] out WrappedVersion? version)
    {
        var v = UniversalPackageVersion.TryParse(s);
        version = v != null ? new WrappedVersion(v) : null;
        return version != null;
    }

    public override string ToString() => this.version.ToString();

    public static implicit operator UniversalPackageVersion(WrappedVersion v) => v.version;
    public static explicit operator WrappedVersion(UniversalPackageVersion v) => new(v);
}

/*
 * Holds one entry of an upstream package index: the package name, its version and the raw control
 * bytes that are copied into the merged index. Equality and ordering use only the name, compared
 * case-insensitively, and the version; the control bytes never affect either.
 */
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Feeds.Cran;

public sealed class CranPackageStanza(string name, PackageVersion<CranVersion> version, ReadOnlyMemory<byte> control) : IEquatable<CranPackageStanza>, IComparable<CranPackageStanza>
{
    public string Name { get; } = name;
    public PackageVersion<CranVersion> Version { get; } = version;
    public ReadOnlyMemory<byte> Control { get; } = control;
    public int CompareTo(CranPackageStanza? other)
    {
        // A null other sorts first, so any stanza compares greater than null.
        if (other == null)
            return 1;

        var fn = string.Compare(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
        return fn == 0 ? this.Version.CompareTo(other.Version) : fn;
    }
    public bool Equals(CranPackageStanza? other)
    {
        return string.Equals(this.Name, other?.Name, StringComparison.OrdinalIgnoreCase) && this.Version.Equals(other?.Version);
    }
    public override bool Equals(object? obj) => this.Equals(obj as CranPackageStanza);
    /// <summary>
    /// Hashes the name case-insensitively so that stanzas that are equal under Equals also get the
    /// same hash code.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name), this.Version);
    public override string ToString() => $"{this.Name} {this.Version}";
}

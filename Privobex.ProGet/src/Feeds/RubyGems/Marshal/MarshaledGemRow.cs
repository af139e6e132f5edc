using System.Collections;

namespace Privobex.ProGet.Feeds.RubyGems.Marshal;

/// <summary>
/// Rows in specs group, data streamed back into array-of-array structure as elements of +@all+ and +@prerelease+ in binary dump of BinaryTable.
/// </summary>
internal sealed class MarshaledGemRow : ICollection, IEquatable<MarshaledGemRow>
{
    /// <summary>
    /// Acts as a three-item collection of name, version and platform, so it is written out as an
    /// array.
    /// </summary>
    public MarshaledGemRow(string name, RubyGemVersion version, string platform)
    {
        this.Name = name;
        this.Version = version;
        this.Platform = platform;
    }

    public string Name { get; }
    public RubyGemVersion Version { get; }
    public string Platform { get; }

    int ICollection.Count => 3;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => this;

    public bool Equals(MarshaledGemRow? other)
    {
        if (other == null)
            return false;
        if (ReferenceEquals(other, this))
            return true;

        // name, version, and platform frequency counted separately to optimize writes (reference equality), but these are "true" for distinct values
        return string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase)
            && object.Equals(this.Version, other.Version)
            && string.Equals(this.Platform, other.Platform, StringComparison.OrdinalIgnoreCase);
    }
    public override bool Equals(object? obj) => this.Equals(obj as MarshaledGemRow);
    /// <summary>
    /// Platform is left out of the hash; rows differing only by platform share a hash but stay
    /// unequal.
    /// </summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name) ^ this.Version.GetHashCode();


    void ICollection.CopyTo(Array array, int index)
    {
        // Copy order must match the enumerator below: name, version, platform.
        array.SetValue(this.Name, index);
        array.SetValue(this.Version, index + 1);
        array.SetValue(this.Platform, index + 2);
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
        yield return this.Name;
        yield return this.Version;
        yield return this.Platform;
    }
}

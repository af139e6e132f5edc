#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// What every feed type's version class tells about itself.
/// </summary>
public interface IPackageVersion
{
    bool IsPrerelease { get; }
    /// <summary>
    /// Version types that keep text their rules reject as a parsed value say false here.
    /// </summary>
    bool IsValid => true;
    string ToNormalizedUniqueString();
}

/// <summary>
/// A feed type's version class: parsable, comparable and equatable with its own kind.
/// </summary>
public interface IPackageVersion<TVersion> : IPackageVersion, IComparable<TVersion>, IEquatable<TVersion>, IParsable<TVersion>
    where TVersion : IPackageVersion<TVersion>
{
    /// <summary>
    /// Version types without major and minor parts match only an equal version.
    /// </summary>
    bool MajorMinorEquals(TVersion other) => this.Equals(other);
}

/*
 * Holds one package property as a name, its CLR type and a possibly null value. Equality and
 * hashing use only the name, ignoring case, so "Version" and "version" match whatever their
 * values, and Union keeps one entry per name.
 */
using System;

#nullable enable

namespace Privobex.ProGet.Feeds.NuGet.V2;

public readonly struct NuGetPackagePropertyInfo(string propertyName, Type propertyType, object? propertyValue)
    : IEquatable<NuGetPackagePropertyInfo>
{
    private readonly string name = propertyName;
    private readonly Type type = propertyType;
    private readonly object? value = propertyValue;

    /// <summary>
    /// Infers the type from the value's runtime type, so a null value is rejected here rather than
    /// typed.
    /// </summary>
    public NuGetPackagePropertyInfo(string propertyName, object propertyValue) : this(propertyName, (propertyValue ?? throw new ArgumentNullException(nameof(propertyValue))).GetType(), propertyValue)
    {
    }

    public string PropertyName => this.name;
    public Type PropertyType => this.type;
    public object? PropertyValue => this.value;

    public bool Equals(NuGetPackagePropertyInfo other) => string.Equals(this.name, other.name, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj)
    {
        return obj is NuGetPackagePropertyInfo info && this.Equals(info);
    }

    /// <summary>
    /// A default instance has no name, so hashing treats it as empty rather than throwing.
    /// </summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.name ?? string.Empty);

    /// <summary>
    /// Produces name=value, for example Id=Foo.
    /// </summary>
    public override string ToString() => $"{this.name}={this.value}";
}

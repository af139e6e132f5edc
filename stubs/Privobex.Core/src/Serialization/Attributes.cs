// Stands in for the serialization attributes of the maker's core library (Privobex.Serialization).
namespace Privobex.Serialization;

/// <summary>
/// The property is saved by <see cref="Persistence"/>; an encrypted one is not written as plain text.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PersistentAttribute : Attribute
{
    public bool Encrypted { get; set; }
}

/// <summary>
/// Persisted XML written under the named type ("Namespace.Type,Assembly") loads into this class.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class PersistFromAttribute(string typeName) : Attribute
{
    public string TypeName { get; } = typeName;
}

/// <summary>
/// The class or property is written by the binary formatter.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property)]
public sealed class SlimSerializableAttribute : Attribute
{
}

/// <summary>
/// The name the property is written under.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SerializedNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>
/// A former name the property is still read from, optionally through a converter, until the given
/// version.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public sealed class SerializedAliasAttribute(string name, Type? converterType = null, int removeAfter = 0) : Attribute
{
    public string Name { get; } = name;
    public Type? ConverterType { get; } = converterType;
    public int RemoveAfter { get; } = removeAfter;
}

/// <summary>
/// Receives the saved values that no persistent property of the class took, for upgrading old data.
/// </summary>
public interface IMissingPersistentPropertyHandler
{
    void OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties);
}

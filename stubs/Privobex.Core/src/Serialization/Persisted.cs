// Stands in for Privobex.Serialization.Persisted<T> from the maker's core library: a column that
// holds persisted-object XML, read into an object when first asked for.
namespace Privobex.Serialization;

public sealed class Persisted<T>(string? xml) where T : class
{
    private readonly Lazy<T?> value = new(() => Persistence.DeserializeFromPersistedObjectXml<T>(xml));

    /// <summary>
    /// The object, or null when the XML is missing or cannot be read as a <typeparamref name="T"/>.
    /// </summary>
    public T? Value => this.value.Value;
    public bool IsValid => this.Value is not null;

    public string? WriteToXml() => xml;
}

// Stands in for Privobex.Serialization.Persisted<T> from the maker's core library: a column that
// holds persisted-object XML, read into an object when first asked for.
namespace Privobex.Serialization;

public sealed class Persisted<T>(string? xml) where T : class
{
    private readonly Lazy<(T? Value, string? Error)> read = new(() =>
    {
        try
        {
            return (Persistence.DeserializeFromPersistedObjectXml<T>(xml, throwOnError: true), null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    });

    /// <summary>
    /// The object, or null when the XML is missing or cannot be read as a <typeparamref name="T"/>.
    /// </summary>
    public T? Value => this.read.Value.Value;
    public bool IsValid => this.Value is not null;
    /// <summary>
    /// Why the XML could not be read, or null when it was read (or is missing).
    /// </summary>
    public string? ErrorMessage => this.read.Value.Error;

    public string? WriteToXml() => xml;
}

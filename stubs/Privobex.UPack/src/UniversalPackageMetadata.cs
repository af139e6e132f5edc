// Stands in for Privobex.UPack.UniversalPackageMetadata from the maker's UPack library: the
// properties of a universal package's upack.json, as a dictionary that keeps unknown properties.
using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Privobex.UPack;

/// <summary>
/// Property names match ignoring case. Parsed JSON objects become dictionaries, arrays lists, and
/// other values strings, numbers or booleans; values set by code (such as JsonNode trees) are
/// written back as they are.
/// </summary>
public sealed class UniversalPackageMetadata : IDictionary<string, object?>
{
    private readonly Dictionary<string, object?> properties = new(StringComparer.OrdinalIgnoreCase);

    public string? Group
    {
        get => this["group"]?.ToString();
        set => this["group"] = value;
    }
    public string? Name
    {
        get => this["name"]?.ToString();
        set => this["name"] = value;
    }
    /// <summary>
    /// Null when the version is missing; an invalid version throws when read.
    /// </summary>
    public UniversalPackageVersion? Version
    {
        get => this["version"] switch
        {
            null => null,
            UniversalPackageVersion v => v,
            var v => UniversalPackageVersion.Parse(v.ToString()!)
        };
        set => this["version"] = value;
    }

    /// <summary>
    /// A missing property reads as null.
    /// </summary>
    public object? this[string key]
    {
        get => this.properties.TryGetValue(key, out var value) ? value : null;
        set => this.properties[key] = value;
    }

    public static UniversalPackageMetadata Parse(Stream stream)
    {
        using var doc = JsonDocument.Parse(stream);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new FormatException("upack.json must hold a JSON object.");

        var metadata = new UniversalPackageMetadata();
        foreach (var p in doc.RootElement.EnumerateObject())
            metadata[p.Name] = Read(p.Value);
        return metadata;

        static object? Read(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => Read(p.Value), StringComparer.OrdinalIgnoreCase),
            JsonValueKind.Array => e.EnumerateArray().Select(Read).ToList(),
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        };
    }

    /// <summary>
    /// Writes the properties as one JSON object.
    /// </summary>
    public void WriteJson(Stream stream)
    {
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        Write(writer, this);
        writer.Flush();

        static void Write(Utf8JsonWriter writer, object? value)
        {
            switch (value)
            {
                case null:
                    writer.WriteNullValue();
                    break;
                case JsonNode node:
                    node.WriteTo(writer);
                    break;
                case string or UniversalPackageVersion:
                    writer.WriteStringValue(value.ToString());
                    break;
                case bool b:
                    writer.WriteBooleanValue(b);
                    break;
                case DateTime or DateTimeOffset:
                    JsonSerializer.Serialize(writer, value, value.GetType());
                    break;
                case IDictionary<string, object?> dictionary:
                    writer.WriteStartObject();
                    foreach (var (k, v) in dictionary)
                    {
                        writer.WritePropertyName(k);
                        Write(writer, v);
                    }
                    writer.WriteEndObject();
                    break;
                case IEnumerable items:
                    writer.WriteStartArray();
                    foreach (var item in items)
                        Write(writer, item);
                    writer.WriteEndArray();
                    break;
                case IConvertible c:
                    writer.WriteRawValue(Convert.ToString(c, System.Globalization.CultureInfo.InvariantCulture)!);
                    break;
                default:
                    writer.WriteStringValue(value.ToString());
                    break;
            }
        }
    }

    public ICollection<string> Keys => this.properties.Keys;
    public ICollection<object?> Values => this.properties.Values;
    public int Count => this.properties.Count;
    bool ICollection<KeyValuePair<string, object?>>.IsReadOnly => false;
    public void Add(string key, object? value) => this.properties.Add(key, value);
    public bool ContainsKey(string key) => this.properties.ContainsKey(key);
    public bool Remove(string key) => this.properties.Remove(key);
    public bool TryGetValue(string key, out object? value) => this.properties.TryGetValue(key, out value);
    public void Clear() => this.properties.Clear();
    void ICollection<KeyValuePair<string, object?>>.Add(KeyValuePair<string, object?> item) => this.properties.Add(item.Key, item.Value);
    bool ICollection<KeyValuePair<string, object?>>.Contains(KeyValuePair<string, object?> item) => ((ICollection<KeyValuePair<string, object?>>)this.properties).Contains(item);
    void ICollection<KeyValuePair<string, object?>>.CopyTo(KeyValuePair<string, object?>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object?>>)this.properties).CopyTo(array, arrayIndex);
    bool ICollection<KeyValuePair<string, object?>>.Remove(KeyValuePair<string, object?> item) => ((ICollection<KeyValuePair<string, object?>>)this.properties).Remove(item);
    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => this.properties.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
}

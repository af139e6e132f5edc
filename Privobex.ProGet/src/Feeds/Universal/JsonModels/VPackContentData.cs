using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privobex.ProGet.Feeds.Universal.JsonModels;

/// <summary>
/// One content item of a virtual package: where it goes (virtualPath) and where it comes from.
/// </summary>
public sealed record VPackContentData
{
    public string? VirtualPath { get; set; }
    public VPackContentSourceData? Source { get; set; }
}

/// <summary>
/// A source with a url is a file to download; any other names a package (name, group, version)
/// and the folder in it (path) to take the files from.
/// </summary>
[JsonConverter(typeof(VPackContentSourceConverter))]
public abstract record VPackContentSourceData
{
    /// <summary>
    /// The expected hash of the content, when the source gives one.
    /// </summary>
    public string? Hash { get; set; }
}

public sealed record VPackContentPackageSourceData : VPackContentSourceData
{
    public string Name { get; set; } = string.Empty;
    public string? Group { get; set; }
    public string Version { get; set; } = string.Empty;
    [JsonPropertyName("path")]
    public string? PackagePath { get; set; }
}

public sealed record VPackContentFileSourceData : VPackContentSourceData
{
    public string? Url { get; set; }
}

internal sealed class VPackContentSourceConverter : JsonConverter<VPackContentSourceData>
{
    public override VPackContentSourceData? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var obj = doc.RootElement;
        string? get(string name) => obj.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

        if (get("url") is { } url)
            return new VPackContentFileSourceData { Url = url, Hash = get("hash") };

        return new VPackContentPackageSourceData { Name = get("name") ?? string.Empty, Group = get("group"), Version = get("version") ?? string.Empty, PackagePath = get("path"), Hash = get("hash") };
    }
    public override void Write(Utf8JsonWriter writer, VPackContentSourceData value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        if (value is VPackContentFileSourceData file)
        {
            writer.WriteString("url", file.Url);
        }
        else if (value is VPackContentPackageSourceData package)
        {
            writer.WriteString("name", package.Name);
            if (package.Group != null)
                writer.WriteString("group", package.Group);
            writer.WriteString("version", package.Version);
            if (package.PackagePath != null)
                writer.WriteString("path", package.PackagePath);
        }
        if (value.Hash != null)
            writer.WriteString("hash", value.Hash);
        writer.WriteEndObject();
    }
}

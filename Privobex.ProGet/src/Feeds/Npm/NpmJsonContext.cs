using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privobex.ProGet.Feeds.Npm;

/// <summary>
/// Only the "dist-tags" member of a registry's package document.
/// </summary>
internal sealed class NpmPackageResponseTagsOnly
{
    [JsonPropertyName("dist-tags")]
    public Dictionary<string, string>? Tags { get; set; }
}

/// <summary>
/// A registry's package document: each version's package.json, the time map and the readme.
/// </summary>
internal sealed class NpmPackageResponse
{
    [JsonPropertyName("versions")]
    public Dictionary<string, JsonElement>? Versions { get; set; }
    [JsonPropertyName("time")]
    public JsonElement? Time { get; set; }
    [JsonPropertyName("readme")]
    public string? Readme { get; set; }
}

/// <summary>
/// The result of a registry's /-/v1/search request.
/// </summary>
internal sealed class NpmSearchResponse
{
    [JsonPropertyName("objects")]
    public NpmSearchResult[] Objects { get; set; } = [];
}

internal sealed class NpmSearchResult
{
    [JsonPropertyName("package")]
    public JsonElement Package { get; set; }
}

[JsonSerializable(typeof(NpmPackageResponseTagsOnly))]
[JsonSerializable(typeof(NpmPackageResponse))]
[JsonSerializable(typeof(NpmSearchResponse))]
internal sealed partial class NpmJsonContext : JsonSerializerContext;

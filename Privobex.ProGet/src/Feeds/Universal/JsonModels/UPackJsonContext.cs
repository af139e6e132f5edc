using System.Text.Json.Serialization;

namespace Privobex.ProGet.Feeds.Universal.JsonModels;

/// <summary>
/// upack.json and feed API JSON: camel-case names, read ignoring case, nulls left out.
/// </summary>
[JsonSerializable(typeof(UPackManifest))]
[JsonSerializable(typeof(UpackVersionData))]
[JsonSerializable(typeof(UpackPackageData))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class UPackJsonContext : JsonSerializerContext
{
}

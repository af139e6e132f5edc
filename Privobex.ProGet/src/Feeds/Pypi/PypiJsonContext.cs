using System.Text.Json.Serialization;

namespace Privobex.ProGet.Feeds.Pypi;

/// <summary>
/// Source-generated reading of the PEP 691 JSON simple index, whose member names are kebab-case
/// ("requires-python", "upload-time", ...).
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.KebabCaseLower, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(SimplePypiProjectInfo))]
internal sealed partial class PypiJsonContext : JsonSerializerContext;

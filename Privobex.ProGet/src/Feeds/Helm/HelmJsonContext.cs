using System.Text.Json.Serialization;

namespace Privobex.ProGet.Feeds.Helm;

/// <summary>
/// Reading of the public chart index's API, whose property names are snake_case (logo_image_id,
/// available_versions).
/// </summary>
[JsonSerializable(typeof(ArtifactHubRepository))]
[JsonSerializable(typeof(ArtifactHubChart2))]
[JsonSerializable(typeof(ArtifactHubPackagesResponse))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true)]
internal sealed partial class HelmJsonContext : JsonSerializerContext
{
}

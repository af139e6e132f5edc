using System.Text.Json.Serialization;

namespace Privobex.ProGet.Feeds.Docker.Replication;

/// <summary>
/// Serialization of the container replication payloads exchanged between servers.
/// </summary>
[JsonSerializable(typeof(JsonDockerRepo))]
[JsonSerializable(typeof(JsonDockerTag))]
[JsonSerializable(typeof(IEnumerable<JsonDockerTag>))]
[JsonSerializable(typeof(JsonDockerImage))]
internal sealed partial class DockerJsonContext : JsonSerializerContext
{
}

using System.Text.Json.Serialization;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ReplicationHealthHandler.ReplicationHealth))]
[JsonSerializable(typeof(ReplicationHealthHandler.ReplicationClient))]
[JsonSerializable(typeof(ReplicationHealthHandler.ReplicationFeedDetail))]
[JsonSerializable(typeof(ReplicationHealthHandler.ReplicationDetail))]
public partial class ReplicationHealthJsonContext : JsonSerializerContext;

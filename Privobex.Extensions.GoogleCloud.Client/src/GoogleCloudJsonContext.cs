using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Privobex.Extensions.GoogleCloud.Client;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, NumberHandling = JsonNumberHandling.AllowReadingFromString)]
[JsonSerializable(typeof(StorageObjectListResponse))]
[JsonSerializable(typeof(BucketResource))]
[JsonSerializable(typeof(RewriteResponse))]
internal sealed partial class GoogleCloudJsonContext : JsonSerializerContext
{
}

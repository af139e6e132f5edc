using System.Text.Json.Serialization;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Packages
{
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(PackageStatus))]
    internal sealed partial class PackagesApiJsonContext : JsonSerializerContext
    {
    }
}

using System.Text.Json.Serialization;
using System.Collections.Immutable;
using System.Text.Json.Serialization.Metadata;
using System.Text.Json;
using Privobex.ProGet.Feeds.OpenVsx.OpenVsxApi;
using MarketplaceApi = Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

namespace Privobex.ProGet.Feeds.OpenVsx
{
    [JsonSerializable(typeof(QueryResult))]
    [JsonSerializable(typeof(PackageJson))]
    [JsonSerializable(typeof(MarketplaceApi.MarketplaceExtensionQuery))]
    [JsonSerializable(typeof(MarketplaceApi.MarketplaceResultWrapper<MarketplaceApi.MarketplaceExtensionQueryResults>))]
    [JsonSerializable(typeof(MarketplaceApi.MarketplaceErrorResponse))]
    [JsonSourceGenerationOptions(
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    internal sealed partial class OpenVsxJsonContext : JsonSerializerContext
    {
    }
}

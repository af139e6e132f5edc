using System.Text.Json.Serialization;
using Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;

namespace Privobex.ProGet.Feeds.OpenVsx;

[JsonSerializable(typeof(PackageJson))]
[JsonSerializable(typeof(OpenVsxApi.QueryResult))]
[JsonSerializable(typeof(MarketplaceApi.MarketplaceErrorResponse))]
[JsonSerializable(typeof(MarketplaceApi.MarketplaceExtensionQuery))]
[JsonSerializable(typeof(MarketplaceApi.MarketplaceResultWrapper<MarketplaceApi.MarketplaceExtensionQueryResults>))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase
)]
internal sealed partial class OpenVsxJsonContext : JsonSerializerContext
{
}

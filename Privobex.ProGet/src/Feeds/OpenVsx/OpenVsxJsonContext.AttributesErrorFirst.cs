using System.Collections.Immutable;
using System.Text.Json.Serialization;
using Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;
using Privobex.ProGet.Feeds.OpenVsx.OpenVsxApi;

namespace Privobex.ProGet.Feeds.OpenVsx;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(MarketplaceApi.MarketplaceErrorResponse))]
[JsonSerializable(typeof(MarketplaceApi.MarketplaceResultWrapper<MarketplaceApi.MarketplaceExtensionQueryResults>))]
[JsonSerializable(typeof(MarketplaceApi.MarketplaceExtensionQuery))]
[JsonSerializable(typeof(OpenVsxApi.QueryResult))]
[JsonSerializable(typeof(PackageJson))]
internal sealed partial class OpenVsxJsonContext : JsonSerializerContext;

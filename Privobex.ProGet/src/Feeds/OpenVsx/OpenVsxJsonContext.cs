namespace Privobex.ProGet.Feeds.OpenVsx
{
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Privobex.ProGet.Feeds.OpenVsx.PackageJson))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Privobex.ProGet.Feeds.OpenVsx.OpenVsxApi.QueryResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceErrorResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultWrapper<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryResults>))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    internal sealed partial class OpenVsxJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}

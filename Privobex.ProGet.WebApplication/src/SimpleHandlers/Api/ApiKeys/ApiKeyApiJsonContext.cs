namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.ApiKeys
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.ApiKeys.ApiKeyConfig>))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
    internal sealed partial class ApiKeyApiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}

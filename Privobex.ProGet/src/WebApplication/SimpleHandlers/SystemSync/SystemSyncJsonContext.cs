namespace Privobex.ProGet.WebApplication.SimpleHandlers.SystemSync;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
[System.Text.Json.Serialization.JsonSerializable(typeof(Privobex.ProGet.WebApplication.SimpleHandlers.SystemSync.AssessmentTypeMetadata))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Privobex.ProGet.WebApplication.SimpleHandlers.SystemSync.AssessmentMetadata))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Privobex.ProGet.WebApplication.SimpleHandlers.SystemSync.CommentMetadata))]
public partial class SystemSyncJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
}

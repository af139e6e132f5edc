using System.Collections.Generic;
using Privobex.Web;

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca
{
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(AuditPackageInput))]
    [JsonSerializable(typeof(IEnumerable<AuditVulnerabilityInfo>))]
    [JsonSerializable(typeof(BuildAnalysisData))]
    [JsonSerializable(typeof(AuditContainerInfo))]
    internal sealed partial class ScaApiJsonContext : JsonSerializerContext
    {
    }
}

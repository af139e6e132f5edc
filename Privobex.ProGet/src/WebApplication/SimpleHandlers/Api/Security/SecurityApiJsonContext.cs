using System.Collections.Generic;
using System.Text.Json.Serialization;

#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Security;

[JsonSerializable(typeof(IEnumerable<SecurityUser>))]
[JsonSerializable(typeof(IEnumerable<SecurityTask>))]
[JsonSerializable(typeof(IEnumerable<SecurityGroup>))]
[JsonSerializable(typeof(IEnumerable<SecurityPrivilege>))]
[JsonSerializable(typeof(IEnumerable<SecurityAttribute>))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class SecurityApiJsonContext : JsonSerializerContext
{
}

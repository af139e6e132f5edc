using System.Collections.Generic;
using System.Text.Json.Serialization;

#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Licenses;

/// <summary>
/// The licenses API's JSON: a list of licenses is written, one license is read for add and update.
/// Empty collections are sent as null, so nulls are left out.
/// </summary>
[JsonSerializable(typeof(IEnumerable<LicenseInfo>))]
[JsonSerializable(typeof(LicenseInfo))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class LicenseApiJsonContext : JsonSerializerContext
{
}

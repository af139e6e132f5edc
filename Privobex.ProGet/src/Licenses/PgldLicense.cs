using System.Text.Json.Serialization;

#nullable enable
namespace Privobex.ProGet.Licenses;

/// <summary>
/// One license of the downloadable license database: its code, name, known URLs and text.
/// </summary>
public sealed class PgldLicense
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string[] Urls { get; init; } = [];
    public required string Text { get; init; }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PgldLicense))]
internal sealed partial class PgldJsonContext : JsonSerializerContext
{
}

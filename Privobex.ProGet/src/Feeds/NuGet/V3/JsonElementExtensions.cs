using System.Text.Json;

namespace Privobex.ProGet.Feeds.NuGet.V3;

/// <summary>
/// Reads optional properties of a v3 API JSON object: a missing property, or one of another JSON
/// type, reads as null (or as an undefined element).
/// </summary>
internal static class JsonElementExtensions
{
    public static JsonElement GetPropertyOrDefault(this JsonElement obj, string name) => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var value) ? value : default;
    public static string? GetStringOrDefault(this JsonElement obj, string name) => obj.GetPropertyOrDefault(name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
    public static bool? GetBooleanOrNull(this JsonElement obj, string name) => obj.GetPropertyOrDefault(name).ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };
    public static int? GetInt32OrNull(this JsonElement obj, string name) => obj.GetPropertyOrDefault(name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var i) ? i : null;
    public static long? GetInt64OrNull(this JsonElement obj, string name) => obj.GetPropertyOrDefault(name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var l) ? l : null;
    /// <summary>
    /// The time in UTC.
    /// </summary>
    public static DateTime? GetDateTimeOrNull(this JsonElement obj, string name) => obj.GetPropertyOrDefault(name) is { ValueKind: JsonValueKind.String } value && value.TryGetDateTimeOffset(out var d) ? d.UtcDateTime : null;
}

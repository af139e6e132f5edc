using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privobex.ProGet.Feeds.Conan;

/// <summary>
/// A recipe or package revision as the Conan v2 API returns it: the revision hash and its UTC time.
/// </summary>
public sealed record ConanRevision(
    [property: JsonPropertyName("revision")] string Revision,
    [property: JsonPropertyName("time"), JsonConverter(typeof(ConanRevision.TimeConverter))] DateTime Time)
{
    /// <summary>
    /// Conan writes times as "2024-01-02T03:04:05.678+0000", an offset without a colon that the
    /// default reader does not accept.
    /// </summary>
    internal sealed class TimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return DateTimeOffset.Parse(reader.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime;
        }
        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'+0000'", CultureInfo.InvariantCulture));
        }
    }
}

public sealed class ConanRevisionListResponse
{
    [JsonPropertyName("revisions")]
    public ConanRevision[]? Revisions { get; set; }
}

[JsonSerializable(typeof(ConanRevision))]
[JsonSerializable(typeof(ConanRevisionListResponse))]
internal sealed partial class ConanJsonContext : JsonSerializerContext;

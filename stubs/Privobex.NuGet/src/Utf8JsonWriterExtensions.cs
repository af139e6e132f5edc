// Stands in for the JSON writer helpers of the maker's Privobex.Extensions.NuGet library.
using System.Text.Json;

namespace Privobex.Extensions.NuGet;

public static class Utf8JsonWriterExtensions
{
    /// <summary>
    /// Writes the property, or, when omitIfNull is set and the value is null, leaves it out.
    /// </summary>
    public static void WriteString(this Utf8JsonWriter writer, string propertyName, string? value, bool omitIfNull)
    {
        if (value is null && omitIfNull)
            return;

        writer.WriteString(propertyName, value);
    }
}

/*
 * Adds a WriteProperty overload for each value type to Newtonsoft's JsonTextWriter; each writes a
 * property name followed by its value, so callers emit a name/value pair in one call.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;
internal static class JsonExtensions
{
    public static void WriteProperty(this JsonTextWriter json, string name, string? value)
    {
        json.WritePropertyName(name);
        json.WriteValue(value);
    }
    public static void WriteProperty(this JsonTextWriter json, string name, int value)
    {
        json.WritePropertyName(name);
        json.WriteValue(value);
    }
    public static void WriteProperty(this JsonTextWriter json, string name, bool value)
    {
        json.WritePropertyName(name);
        json.WriteValue(value);
    }
    public static void WriteProperty(this JsonTextWriter json, string name, DateTimeOffset value)
    {
        json.WritePropertyName(name);
        json.WriteValue(value);
    }
    /// <summary>
    /// An empty sequence writes an empty array, [].
    /// </summary>
    public static void WriteProperty(this JsonTextWriter json, string name, IEnumerable<string> value)
    {
        json.WritePropertyName(name);
        json.WriteStartArray();
        foreach (var s in value)
            json.WriteValue(s);
        json.WriteEndArray();
    }
    /// <summary>
    /// A null dictionary still writes an empty object, {}, rather than a JSON null. Each entry goes
    /// through the string overload, so null values are written as JSON null.
    /// </summary>
    public static void WriteProperty(this JsonTextWriter json, string name, IReadOnlyDictionary<string, string>? value)
    {
        json.WritePropertyName(name);
        json.WriteStartObject();
        if (value != null)
        {
            foreach (var kvp in value)
                json.WriteProperty(kvp.Key, kvp.Value);
        }
        json.WriteEndObject();
    }
}

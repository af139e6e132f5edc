/*
 * Adds one-call property helpers to Newtonsoft's JsonTextWriter. Each overload writes the property
 * name and then its value. String sequences become JSON arrays of strings, and string dictionaries
 * become nested objects. Every overload writes a property name, so the writer must already be
 * inside an object when any of them is called.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

internal static class JsonExtensions
{
    public static void WriteProperty(this Newtonsoft.Json.JsonTextWriter json, string name, string value)
    {
        json.WritePropertyName(name);
        json.WriteValue(value);
    }
    public static void WriteProperty(this Newtonsoft.Json.JsonTextWriter json, string name, int value)
    {
        json.WritePropertyName(name);
        json.WriteValue(value);
    }
    public static void WriteProperty(this Newtonsoft.Json.JsonTextWriter json, string name, bool value)
    {
        json.WritePropertyName(name);
        json.WriteValue(value);
    }
    public static void WriteProperty(this Newtonsoft.Json.JsonTextWriter json, string name, DateTimeOffset value)
    {
        json.WritePropertyName(name);
        json.WriteValue(value);
    }
    public static void WriteProperty(this Newtonsoft.Json.JsonTextWriter json, string name, IEnumerable<string> value)
    {
        json.WritePropertyName(name);
        json.WriteStartArray();
        foreach (var v in value)
            json.WriteValue(v);
        json.WriteEndArray();
    }
    public static void WriteProperty(this Newtonsoft.Json.JsonTextWriter json, string name, IReadOnlyDictionary<string, string> value)
    {
        json.WritePropertyName(name);
        json.WriteStartObject();
        foreach (var kv in value)
        {
            // Each entry becomes a string property of the nested object through the string
            // overload, so property order follows the order in which the dictionary enumerates.
            WriteProperty(json, kv.Key, kv.Value);
        }
        json.WriteEndObject();
    }
}

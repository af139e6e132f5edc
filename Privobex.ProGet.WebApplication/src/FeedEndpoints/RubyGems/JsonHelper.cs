/*
 * Extension methods on Newtonsoft's JsonTextWriter that write a property name and its value in one
 * call. The scalar overloads pass the value straight to WriteValue. String sequences become JSON
 * arrays, and string dictionaries become nested objects whose entries go back through the string
 * overload. The writer must already be inside an open object.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems
{
    internal static class JsonHelper
    {
        public static void WriteProperty(this JsonTextWriter json, string name, string value)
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
        public static void WriteProperty(this JsonTextWriter json, string name, IEnumerable<string> value)
        {
            json.WritePropertyName(name);
            json.WriteStartArray();
            // An empty sequence writes []. The caller must pass a non-null sequence, because this
            // overload makes no null check.
            foreach (var item in value)
                json.WriteValue(item);
            json.WriteEndArray();
        }
        public static void WriteProperty(this JsonTextWriter json, string name, IReadOnlyDictionary<string, string> value)
        {
            json.WritePropertyName(name);
            json.WriteStartObject();
            // A null dictionary still writes an empty {}, so the property name is never left
            // without a value.
            if (value != null)
            {
                foreach (var kvp in value)
                    json.WriteProperty(kvp.Key, kvp.Value);
            }
            json.WriteEndObject();
        }
    }
}

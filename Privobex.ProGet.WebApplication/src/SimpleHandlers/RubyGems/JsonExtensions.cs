/*
 * Extension helpers that write a JSON property name and its value on a Newtonsoft JsonTextWriter
 * in one call, so the RubyGems formatters can emit each field with a single line.
 */
using System;
using System.Collections.Generic;
using Privobex.ProGet.Feeds.RubyGems;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.RubyGems
{
    internal static class JsonExtensions
    {
        /// <summary>
        /// Each scalar overload writes the name before the value, because Newtonsoft needs a
        /// property name ahead of each value inside an object.
        /// </summary>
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
        /// <summary>
        /// Writes the sequence as a JSON array in enumeration order. An empty sequence gives [],
        /// and the property is still written.
        /// </summary>
        public static void WriteProperty(this JsonTextWriter json, string name, IEnumerable<string> value)
        {
            json.WritePropertyName(name);
            json.WriteStartArray();
            foreach (var item in value)
                json.WriteValue(item);
            json.WriteEndArray();
        }
        /// <summary>
        /// Writes a nested object and sends each entry through the string overload. An empty
        /// dictionary gives {}.
        /// </summary>
        public static void WriteProperty(this JsonTextWriter json, string name, IReadOnlyDictionary<string,string> value)
        {
            json.WritePropertyName(name);
            json.WriteStartObject();
            foreach (var item in value)
                json.WriteProperty(item.Key, item.Value);
            json.WriteEndObject();
        }
    }
}

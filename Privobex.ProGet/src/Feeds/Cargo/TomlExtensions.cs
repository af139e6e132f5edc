/*
 * Extension helpers that read typed values from Tomlyn tables. Most of them return null, false or
 * an empty array for a null table or a missing key instead of throwing.
 */
using System.Collections;
using Tomlyn.Model;

namespace Privobex.ProGet.Feeds.Cargo
{
    public static class TomlExtensions
    {
        public static TomlTable GetTable(this TomlTable table, string name)
        {
            if (table == null) return null;
            return table.GetNullableProperty<TomlTable>(name);
        }
        public static TomlTableArray GetTableArray(this TomlTable table, string name)
        {
            if (table == null) return null;
            return table.GetNullableProperty<TomlTableArray>(name);
        }
        public static T[] GetArrayProperty<T>(this TomlTable table, string name)
        {
            // A missing key, or a value that is not a TOML array, gives an empty array. Cast
            // throws InvalidCastException when an element is not of type T.
            return (table?.GetNullableProperty<TomlArray>(name) as IEnumerable)?.Cast<T>().ToArray() ?? [];
        }
        public static T GetProperty<T>(this TomlTable table, string name)
        {
            // Unlike the other helpers, this one does no null or key check, and the cast throws
            // when the value is not of type T.
            return (T)table[name];
        }
        public static bool GetBoolProperty(this TomlTable table, string name)
        {
            // True only when the key exists and its string form parses as true; bool.TryParse
            // ignores case, so "True" and "true" both count.
            return table != null && table.ContainsKey(name) && bool.TryParse(table?[name]?.ToString(), out var value) && value;
        }
        public static bool? GetNullableBoolProperty(this TomlTable table, string name)
        {
            // Null when the table or key is missing or the value does not parse as a boolean.
            return table != null && table.ContainsKey(name) ? bool.TryParse(table?[name]?.ToString(), out var value) ? value : null : null;
        }
        public static int? GetNullableIntProperty(this TomlTable table, string name)
        {
            // The value's string form is passed to AH.ParseInt; a null table or missing key gives
            // null.
            return table != null && table.ContainsKey(name) ? AH.ParseInt(table?[name]?.ToString()) : null;
        }
        /// <summary>
        /// Null when the key is missing or its value is not of type T.
        /// </summary>
        public static T GetNullableProperty<T>(this TomlTable table, string name) where T : class
        {
            if (table?.ContainsKey(name) == true)
            {
                return table?[name] as T;
            }
            else
            {
                return null;
            }
        }
    }
}

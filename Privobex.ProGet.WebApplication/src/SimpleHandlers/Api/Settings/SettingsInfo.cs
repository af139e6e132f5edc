/*
 * Exposes a static property, found by reflection, as a named setting whose current value is
 * captured as text when the object is built. SetValue turns text back into the property's type,
 * treating arrays as comma-separated lists of bool, int or string items. Reads and writes pass
 * null as the target, so they work only with static properties.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Settings
{
    internal sealed class SettingsInfo
    {
        private readonly PropertyInfo property;

        internal SettingsInfo(string scope, PropertyInfo property)
        {
            this.property = property;

            // For example, scope "Web" and property "Port" give "Web.Port".
            this.Name = scope + "." + this.property.Name;
            // Value is read only once here, so a later SetValue call does not change it.
            this.Value = this.GetValue();
            this.Description = this.property.GetCustomAttribute<DescriptionAttribute>()?.Description;
            // Any other type, arrays included, is reported as String.
            this.ValueType = this.property.PropertyType == typeof(bool) ? SettingsInfoValueType.Boolean : this.property.PropertyType == typeof(int) ? SettingsInfoValueType.Integer : SettingsInfoValueType.String;
        }

        public string Name { get; init; }
        public string Value { get; init; }
        public string Description { get; init; }
        public SettingsInfoValueType ValueType { get; init; }

        internal void SetValue(string value)
        {
            if (this.property.PropertyType.IsArray)
            {
                var itemType = this.property.PropertyType.GetElementType();

                Array array;
                // Null, empty or whitespace-only input stores an empty array rather than null.
                if (string.IsNullOrEmpty(value?.Trim()))
                {
                    array = Array.CreateInstance(itemType, 0);
                }
                else
                {
                    // Blank entries are dropped, so "1,,2" yields two items; string items keep any
                    // surrounding spaces.
                    var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries);
                    array = Array.CreateInstance(itemType, parts.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        var part = itemType == typeof(bool) ? (object)bool.Parse(parts[i]) : itemType == typeof(int) ? (object)int.Parse(parts[i]) : parts[i];
                        array.SetValue(part, i);
                    }
                }

                this.property.SetValue(null, array);
                return;
            }

            // Invalid text makes Parse throw, and the property then keeps its old value.
            object convertedValue = this.ValueType switch
            {
                SettingsInfoValueType.Integer => int.Parse(value),
                SettingsInfoValueType.Boolean => bool.Parse(value),
                _ => value
            };

            this.property.SetValue(null, convertedValue);
        }
        private string GetValue()
        {
            var value = this.property.GetValue(null);
            if (value is null)
                return null;

            if (this.property.PropertyType.IsArray)
            {
                // Items are joined with commas, the same format SetValue splits on.
                return string.Join(',', ((Array)value).Cast<object>().Select(o => o.ToString()));
            }

            return value.ToString();
        }
    }
}

// Stand-in for the maker's configuration-table support (Privobex.Configuration): a settings class
// marked [ConfigTable<TSource>] reads and writes its values through TSource, cached until cleared.
using System.Collections.Frozen;
using System.ComponentModel;
using System.Globalization;

namespace Privobex.Configuration;

/// <summary>
/// Where a settings table keeps its values: all of them at once, and one at a time.
/// </summary>
public interface IConfigTableSource
{
    static abstract FrozenDictionary<string, string> GetValues();
    static abstract void SetValue(string key, string value);
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ConfigTableAttribute<TSource> : Attribute where TSource : IConfigTableSource
{
}

/// <summary>
/// The values of a settings table, loaded from the source on first use and kept until
/// <see cref="InvalidateCache"/>.
/// </summary>
public sealed class ConfigTable<TSource> where TSource : IConfigTableSource
{
    private volatile FrozenDictionary<string, string>? values;

    public string? GetValue(string key)
    {
        var current = this.values ??= TSource.GetValues();
        return current.TryGetValue(key, out var value) ? value : null;
    }
    public void SetValue(string key, string? value)
    {
        TSource.SetValue(key, value!);
        this.InvalidateCache();
    }
    public void InvalidateCache() => this.values = null;

    /// <summary>
    /// Converts a stored text to a value; a missing or empty text, or one that does not convert,
    /// gives null.
    /// </summary>
    public static T? Parse<T>(string? text) where T : struct
    {
        if (string.IsNullOrEmpty(text))
            return null;

        try
        {
            return (T?)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }
    /// <summary>
    /// Converts a value to the text it is stored as; null stays null, dates use the round-trip form.
    /// </summary>
    public static string? Format<T>(T value) => value switch
    {
        null => null,
        DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };
}

// Stand-in for the maker's database layer (Privobex.Data): fills row objects from a data reader by
// matching column names to property names.

using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Reflection;

namespace Privobex.Data;

/// <summary>
/// Maps result rows onto objects: each column sets the writable public property of the same name
/// (case-insensitive); columns without a property, and properties without a column, are skipped.
/// </summary>
public static class StrongDataReader
{
    private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> properties = new();

    /// <summary>
    /// Reads the current result set, then disposes the result.
    /// </summary>
    public static IEnumerable<T> Read<T>(DatabaseCommandResult result)
    {
        using (result)
        {
            foreach (var row in ReadRows<T>(result.Reader))
                yield return row;
        }
    }

    internal static IEnumerable<T> ReadRows<T>(DbDataReader reader)
    {
        var setters = GetSetters<T>(reader);
        while (reader.Read())
            yield return CreateRow<T>(reader, setters);
    }
    internal static async Task<List<T>> ReadRowsAsync<T>(DbDataReader reader)
    {
        var setters = GetSetters<T>(reader);
        var rows = new List<T>();
        while (await reader.ReadAsync().ConfigureAwait(false))
            rows.Add(CreateRow<T>(reader, setters));
        return rows;
    }

    private static (int Ordinal, PropertyInfo Property)[] GetSetters<T>(DbDataReader reader)
    {
        var props = properties.GetOrAdd(
            typeof(T),
            t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0)
                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase)
        );

        var setters = new List<(int, PropertyInfo)>();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            if (props.TryGetValue(reader.GetName(i), out var prop))
                setters.Add((i, prop));
        }

        return [.. setters];
    }
    private static T CreateRow<T>(DbDataReader reader, (int Ordinal, PropertyInfo Property)[] setters)
    {
        var row = Activator.CreateInstance<T>()!;
        foreach (var (ordinal, prop) in setters)
            prop.SetValue(row, ConvertValue(reader.GetValue(ordinal), prop.PropertyType));
        return row;
    }

    /// <summary>
    /// Converts a value read from the database (or an output argument) to the target type: Y/N
    /// text to YNIndicator or bool, text or numbers to enums, and otherwise through a one-argument
    /// constructor or conversion operator of the target, or IConvertible.
    /// </summary>
    internal static object? ConvertValue(object? value, Type targetType)
    {
        if (value is null or DBNull)
            return targetType.IsValueType && Nullable.GetUnderlyingType(targetType) == null ? Activator.CreateInstance(targetType) : null;

        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (type.IsInstanceOfType(value))
            return value;

        if (type == typeof(YNIndicator))
            return value is bool b ? (YNIndicator)b : YNIndicator.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!);
        if (type == typeof(bool) && value is string or char)
            return (bool)YNIndicator.Parse(value.ToString()!);
        if (type.IsEnum)
            return value is string s ? Enum.Parse(type, s, true) : Enum.ToObject(type, value);
        if (type == typeof(DateTime) && value is DateTimeOffset dto)
            return dto.UtcDateTime;
        if (type == typeof(Guid) && value is string g)
            return Guid.Parse(g);
        if (type == typeof(string))
            return Convert.ToString(value, CultureInfo.InvariantCulture);

        var valueType = value.GetType();
        var ctor = type.GetConstructor([valueType]);
        if (ctor != null)
            return ctor.Invoke([value]);

        var op = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m => m.Name is "op_Implicit" or "op_Explicit" && m.ReturnType == type && m.GetParameters() is [var p] && p.ParameterType.IsAssignableFrom(valueType));
        if (op != null)
            return op.Invoke(null, [value]);

        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}

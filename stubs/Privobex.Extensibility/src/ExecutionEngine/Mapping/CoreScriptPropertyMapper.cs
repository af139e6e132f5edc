// Stand-in for the maker's execution engine: turns runtime values into the .NET values of the
// properties they are assigned to.
using System.Collections;
using System.Globalization;
using System.Reflection;

namespace Privobex.ExecutionEngine.Mapping;

/// <summary>
/// Converts a runtime value to a property's type: text, numbers, booleans, enums, lists of these,
/// or the runtime value itself. Subclasses say how the host's properties are marked.
/// </summary>
public abstract class CoreScriptPropertyMapper
{
    protected CoreScriptPropertyMapper()
    {
    }

    protected abstract Type? TemplateContainerType { get; }
    protected abstract IEnumerable<string> GetScriptAliases(PropertyInfo property);
    protected abstract PropertyInfo? GetTemplateContainerTemplateProperty(Type templateType);
    protected abstract bool IsOutputProperty(PropertyInfo property);
    protected abstract bool ShouldExpandVariables(PropertyInfo property);

    /// <summary>
    /// The element type of a list, array or other sequence type; null for strings and non-sequences.
    /// </summary>
    public static Type? GetEnumerableType(Type type)
    {
        if (type == typeof(string))
            return null;
        if (type.IsArray)
            return type.GetElementType();
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            return type.GetGenericArguments()[0];

        return type.GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            ?.GetGenericArguments()[0];
    }

    /// <param name="type">The type to convert to; the property's type when null.</param>
    protected object? CoerceValue(RuntimeValue value, PropertyInfo property, Type? type = null)
    {
        return Coerce(value, type ?? property.PropertyType);
    }

    private static object? Coerce(RuntimeValue value, Type type)
    {
        if (type == typeof(RuntimeValue) || type == typeof(object))
            return value;

        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying != null)
            return value.ValueType == RuntimeValueType.Scalar && string.IsNullOrEmpty(value.AsString()) ? null : Coerce(value, underlying);

        if (type == typeof(string))
            return value.AsString();

        if (GetEnumerableType(type) is { } elementType)
        {
            var items = value.ValueType == RuntimeValueType.Vector ? value.AsEnumerable() : [value];
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
            foreach (var item in items)
                list.Add(Coerce(item, elementType));

            if (type.IsArray)
            {
                var array = Array.CreateInstance(elementType, list.Count);
                list.CopyTo(array, 0);
                return array;
            }

            return list;
        }

        var text = value.AsString();
        if (type.IsEnum)
            return Enum.Parse(type, text, true);
        if (type == typeof(bool))
            return bool.Parse(text);

        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

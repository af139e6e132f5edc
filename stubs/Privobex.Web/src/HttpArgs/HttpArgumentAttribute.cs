// Stand-in for the maker's web framework: attributes that bind a handler's properties to request
// arguments (query string, form, URL path) and write them back into URLs.
using System.Globalization;

namespace Privobex.Web.HttpArgs;

/// <summary>
/// Binds the property it marks to an argument of the request.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public abstract class HttpArgumentAttribute : Attribute
{
    /// <summary>
    /// When false, a request without the argument is answered with 400.
    /// </summary>
    public bool IsOptional { get; set; }

    /// <summary>
    /// Reads the argument from the request, converted to <paramref name="targetType"/>; null when
    /// the request does not carry it.
    /// </summary>
    protected internal abstract object? Decode(string argumentName, Type targetType, AhHttpContext context);
    /// <summary>
    /// Writes the argument into a URL being built.
    /// </summary>
    protected internal abstract void Encode(string argumentName, object? value, PageFreeUrlBuilder targetUrl);
}

/// <summary>
/// Binds to the query string argument named like the property, or to the posted form field of that
/// name when the query string lacks it. Arrays take every value given (repeated or comma-separated).
/// </summary>
public class QueryStringArgumentAttribute : HttpArgumentAttribute
{
    protected internal override object? Decode(string argumentName, Type targetType, AhHttpContext context)
    {
        var values = context.Request.QueryString.GetValues(argumentName) ?? context.Request.Form.GetValues(argumentName);
        if (values == null || values.Length == 0)
            return null;

        try
        {
            if (targetType.IsArray)
            {
                var elementType = targetType.GetElementType()!;
                var items = values.SelectMany(v => v.Split(',', StringSplitOptions.RemoveEmptyEntries)).ToArray();
                var array = Array.CreateInstance(elementType, items.Length);
                for (int i = 0; i < items.Length; i++)
                    array.SetValue(this.ConvertFromString(elementType, items[i]), i);

                return array;
            }

            var value = values[0];
            if (value.Length == 0 && targetType != typeof(string))
                return null;

            return this.ConvertFromString(targetType, value);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException or InvalidCastException)
        {
            throw new HttpException(400, $"Invalid value for the {argumentName} argument: {ex.Message}", ex);
        }
    }
    protected internal override void Encode(string argumentName, object? value, PageFreeUrlBuilder targetUrl)
    {
        if (value == null)
            return;

        if (value is Array array && value is not byte[])
        {
            foreach (var item in array)
            {
                var s = item == null ? null : this.ConvertToString(item);
                if (s != null)
                    targetUrl.QueryString.Add(new(argumentName, s));
            }

            return;
        }

        var text = this.ConvertToString(value);
        if (text != null)
            targetUrl.QueryString.Add(new(argumentName, text));
    }

    /// <summary>
    /// Converts one argument value to <paramref name="targetType"/> (nullable types, enums by name,
    /// dates and other convertible types, all culture-invariant).
    /// </summary>
    protected virtual object? ConvertFromString(Type targetType, string value)
    {
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (type == typeof(string))
            return value;
        if (type.IsEnum)
            return Enum.Parse(type, value, true);
        if (type == typeof(bool))
            return bool.Parse(value);
        if (type == typeof(DateTime))
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (type == typeof(Guid))
            return Guid.Parse(value);

        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Converts a value to its argument text; null leaves the argument out.
    /// </summary>
    protected virtual string? ConvertToString(object value)
    {
        return value switch
        {
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }
}

/// <summary>
/// A query string argument written as "Y" or "N" for a bool property.
/// </summary>
public sealed class YNQueryStringArgumentAttribute : QueryStringArgumentAttribute
{
    protected override object? ConvertFromString(Type targetType, string value)
    {
        return value.ToUpperInvariant() switch
        {
            "Y" => true,
            "N" => false,
            _ => throw new FormatException($"\"{value}\" is neither Y nor N.")
        };
    }
    protected override string? ConvertToString(object value) => value is true ? "Y" : "N";
}

/// <summary>
/// A query string argument naming a type as "Namespace.Type, Assembly" for a Type property.
/// </summary>
public sealed class QualifiedTypeQueryStringArgumentAttribute : QueryStringArgumentAttribute
{
    protected override object? ConvertFromString(Type targetType, string value)
    {
        var type = Type.GetType(value, false, true);
        if (type == null)
        {
            var typeName = value.Split(',')[0].Trim();
            type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName, false, true)).FirstOrDefault(t => t != null);
        }

        return type ?? throw new ArgumentException($"Type \"{value}\" was not found.");
    }
    protected override string? ConvertToString(object value)
    {
        var type = (Type)value;
        return type.FullName + "," + type.Assembly.GetName().Name;
    }
}

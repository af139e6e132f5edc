/*
 * Turns XML row elements into objects of a row type. For each type it builds a compiled delegate
 * once; the delegate creates the object and sets every public property from the child element
 * whose name matches that property. The delegates are cached per type, and both DeserializeRow and
 * DeserializeRows get theirs from that cache, which is filled on first use. GetParseExpression
 * sends YNIndicator, byte[] and DateTime properties to custom parsers and uses XElement's explicit
 * conversions for everything else.
 */
using System.Collections.Frozen;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml.Linq;
using Privobex.Data;

#nullable enable

namespace Privobex.ProGet.Data;

internal static class XmlDataSetMan
{
    /// <summary>
    /// Never changed in place; when a type is added, a new frozen copy replaces it.
    /// </summary>
    private static FrozenDictionary<Type, Delegate> rowInitializers = FrozenDictionary<Type, Delegate>.Empty;

    public static TTable? DeserializeRow<TTable>(XElement? rowElement)
    {
        if (rowElement == null)
            return default;

        // A null element gives default, which is null for a reference row type.
        return GetRowInitializer<TTable>().Invoke(rowElement);
    }
    public static IList<TTable> DeserializeRows<TTable>(IEnumerable<XElement>? rowElements)
    {
        // A null sequence gives an empty list rather than null.
        if (rowElements == null)
            return [];

        var initializer = GetRowInitializer<TTable>();
        var results = new List<TTable>();
        foreach (var rowElement in rowElements)
            results.Add(initializer.Invoke(rowElement));

        return results;
    }

    private static Func<XElement, TTable> GetRowInitializer<TTable>()
    {
        if (!rowInitializers.TryGetValue(typeof(TTable), out var del))
        {
            // Copies the current snapshot into a mutable dictionary, adds the new delegate and
            // freezes it again. TryAdd fails only if another caller stored this type after the
            // lookup above; either way the delegate just built is returned.
            var prevrowInitializers = rowInitializers.ToDictionary();

            var r = BuildRowInitializer<TTable>();
            del = r;

            if (prevrowInitializers.TryAdd(typeof(TTable), del))
                rowInitializers = prevrowInitializers.ToFrozenDictionary();
        }

        return (Func<XElement, TTable>)del;
    }
    private static Func<XElement, TTable> BuildRowInitializer<TTable>()
    {
        var elementParameter = Expression.Parameter(typeof(XElement), "element");
        var getElement = typeof(XElement).GetMethod(nameof(XElement.Element))!;

        // For a type with Id and Name properties this builds element => new TTable { Id =
        // (int)element.Element("Id"), Name = (string)element.Element("Name") }. Every public
        // property is bound, so each needs a setter, and the type needs a parameterless
        // constructor.
        Expression<Func<XElement, TTable>> factory = Expression.Lambda<Func<XElement, TTable>>(
            Expression.MemberInit(
                Expression.New(typeof(TTable)),
                typeof(TTable).GetProperties()
                .Select(p => Expression.Bind(
                    p,
                    GetParseExpression(
                        p.PropertyType,
                        Expression.Call(elementParameter, getElement, Expression.Convert(Expression.Constant(p.Name), typeof(XName)))
                    )
                ))
            ),
            elementParameter
        );

        return factory.Compile();
    }
    private static Expression GetParseExpression(Type type, Expression arg)
    {
        if (type == typeof(YNIndicator))
            return Expression.Call(typeof(XmlDataSetMan).GetMethod(nameof(ParseYNIndicator), BindingFlags.Static | BindingFlags.NonPublic)!, arg);
        if (type == typeof(YNIndicator?))
            return Expression.Call(typeof(XmlDataSetMan).GetMethod(nameof(ParseNullableYNIndicator), BindingFlags.Static | BindingFlags.NonPublic)!, arg);
        if (type == typeof(byte[]))
            return Expression.Call(typeof(XmlDataSetMan).GetMethod(nameof(ParseByteArray), BindingFlags.Static | BindingFlags.NonPublic)!, arg);
        if (type == typeof(DateTime))
            return Expression.Call(typeof(XmlDataSetMan).GetMethod(nameof(ParseDateTime), BindingFlags.Static | BindingFlags.NonPublic)!, arg);
        if (type == typeof(DateTime?))
            return Expression.Call(typeof(XmlDataSetMan).GetMethod(nameof(ParseNullableDateTime), BindingFlags.Static | BindingFlags.NonPublic)!, arg);
        else
            return Expression.Convert(arg, type);
    }

    /// <summary>
    /// Any text other than the listed true spellings, including "N" or a missing element, becomes
    /// false before the cast from bool.
    /// </summary>
    private static YNIndicator ParseYNIndicator(XElement e) => (YNIndicator)((string?)e is "Y" or "y" or "true" or "TRUE" or "True");
    /// <summary>
    /// Unrecognised text or a missing element gives null, so "yes" becomes null rather than true.
    /// </summary>
    private static YNIndicator? ParseNullableYNIndicator(XElement e) => (string?)e switch
    {
        "Y" or "y" => (YNIndicator)true,
        "N" or "n" => (YNIndicator)false,
        "true" or "TRUE" or "True" => (YNIndicator)true,
        "false" or "FALSE" or "False" => (YNIndicator)false,
        _ => null
    };

    /// <summary>
    /// Parses with the current culture and converts to UTC; text without an offset is read as local
    /// time. A missing element throws.
    /// </summary>
    private static DateTime ParseDateTime(XElement e) => DateTimeOffset.Parse((string?)e!).UtcDateTime;
    private static DateTime? ParseNullableDateTime(XElement e)
    {
        // Text that won't parse, or a missing element, gives null instead of throwing.
        if (DateTimeOffset.TryParse((string?)e, out var dt))
            return dt.UtcDateTime;
        else
            return null;
    }

    /// <summary>
    /// A missing element gives null and an empty element gives an empty array. Other text is
    /// decoded as Base64 and throws FormatException if it isn't valid Base64.
    /// </summary>
    private static byte[] ParseByteArray(XElement e) => (string?)e switch
    {
        null => null!,
        "" => [],
        var text => Convert.FromBase64String(text)
    };
}

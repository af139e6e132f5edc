// Stands in for Privobex.Serialization.Persistence from the maker's core library: saves an object's
// [Persistent] properties as XML and creates the object again from that XML.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml.Linq;
using Privobex.Diagnostics;

namespace Privobex.Serialization;

/// <summary>
/// The XML names the object's type and holds one element per property that is not null:
/// <code>
/// &lt;PersistedObject Type="Namespace.ConnectorConfig,assembly"&gt;
///   &lt;Timeout&gt;10&lt;/Timeout&gt;
///   &lt;Tags&gt;&lt;Item&gt;a&lt;/Item&gt;&lt;Item&gt;b&lt;/Item&gt;&lt;/Tags&gt;
///   &lt;Headers&gt;&lt;Item Key="Origin"&gt;Acme&lt;/Item&gt;&lt;/Headers&gt;
///   &lt;Rule&gt;&lt;PersistedObject Type="..."&gt;...&lt;/PersistedObject&gt;&lt;/Rule&gt;
/// &lt;/PersistedObject&gt;
/// </code>
/// Encrypted properties are written base64-encoded with Encrypted="true": no key is configured by
/// any caller, so this stand-in only keeps them out of plain sight.
/// </summary>
public static class Persistence
{
    private const string RootName = "PersistedObject";
    private const string ItemName = "Item";
    private static readonly ConcurrentDictionary<string, Type?> typeCache = new();

    public static string? SerializeToPersistedObjectXml(this object? instance)
    {
        return instance is null ? null : WriteObject(instance).ToString(SaveOptions.DisableFormatting);
    }

    public static object? DeserializeFromPersistedObjectXml(string? xml) => Deserialize(xml, true, false, false);

    /// <param name="throwOnError">When false, XML that cannot be read gives null.</param>
    /// <param name="deflate">The text may also be base64 of deflate-compressed XML.</param>
    /// <param name="logErrors">A failure is also written to the log.</param>
    /// <param name="throwIfUnknownElement">An element naming no persistent property throws instead of being passed over.</param>
    public static T? DeserializeFromPersistedObjectXml<T>(string? xml, bool throwOnError = false, bool deflate = false, bool logErrors = false, bool throwIfUnknownElement = false) where T : class
    {
        throwOnError |= throwIfUnknownElement;
        var value = Deserialize(xml, throwOnError, deflate, logErrors, throwIfUnknownElement);
        if (value is null or T)
            return (T?)value;

        if (throwOnError)
            throw new InvalidCastException($"Persisted object is a {value.GetType().FullName}, not a {typeof(T).FullName}.");

        return null;
    }

    /// <param name="skipOnCommentOrProcessing">Comments and processing instructions before the object are passed over.</param>
    public static bool TryDeserializeFromPersistedObjectXml<T>(string? xml, out T? value, bool throwOnError = false, bool skipOnCommentOrProcessing = false) where T : class
    {
        value = DeserializeFromPersistedObjectXml<T>(xml, throwOnError);
        return value is not null;
    }

    public static bool IsTypeOrSubclass<T>(string? xml, bool throwIfInvalid = true) => GetPersistedType(xml, throwIfInvalid) is { } t && typeof(T).IsAssignableFrom(t);
    public static bool IsExactType<T>(string? xml) => GetPersistedType(xml, false) == typeof(T);

    /// <param name="declaredOnly">Only the properties declared by the type itself, not inherited ones.</param>
    public static IEnumerable<PropertyInfo> GetPersistentProperties(Type type, bool declaredOnly)
    {
        var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | (declaredOnly ? BindingFlags.DeclaredOnly : 0);
        return type.GetProperties(flags).Where(p => Attribute.IsDefined(p, typeof(PersistentAttribute), true) && p.GetIndexParameters().Length == 0);
    }

    private static Type? GetPersistedType(string? xml, bool throwIfInvalid)
    {
        try
        {
            return string.IsNullOrWhiteSpace(xml) ? null : ResolveType((string?)XElement.Parse(xml).Attribute("Type") ?? string.Empty);
        }
        catch when (!throwIfInvalid)
        {
            return null;
        }
    }

    private static object? Deserialize(string? xml, bool throwOnError, bool deflate, bool logErrors, bool throwIfUnknownElement = false)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return null;

        try
        {
            if (deflate && !xml.TrimStart().StartsWith('<'))
            {
                using var input = new DeflateStream(new MemoryStream(Convert.FromBase64String(xml)), CompressionMode.Decompress);
                using var reader = new StreamReader(input);
                xml = reader.ReadToEnd();
            }

            return ReadObject(XElement.Parse(xml), throwIfUnknownElement);
        }
        catch (Exception ex) when (!throwOnError)
        {
            if (logErrors)
                Logger.Log(MessageLevel.Error, "Unable to read persisted object: " + ex.Message, "Persistence", ex.ToString(), ex);

            return null;
        }
    }

    private static XElement WriteObject(object instance)
    {
        var type = instance.GetType();
        var element = new XElement(RootName, new XAttribute("Type", $"{type.FullName},{type.Assembly.GetName().Name}"));
        foreach (var property in GetPersistentProperties(type, false))
        {
            var value = property.GetValue(instance);
            if (value is null)
                continue;

            var child = new XElement(property.Name);
            if (property.GetCustomAttribute<PersistentAttribute>(true)!.Encrypted)
            {
                child.Add(new XAttribute("Encrypted", "true"));
                var text = value is byte[] bytes ? Convert.ToBase64String(bytes) : FormatScalar(value);
                child.Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
            }
            else
            {
                WriteValue(child, value);
            }

            element.Add(child);
        }

        return element;
    }

    private static void WriteValue(XElement element, object value)
    {
        if (IsScalar(value.GetType()))
            element.Value = FormatScalar(value);
        else if (value is IDictionary entries)
            element.Add(entries.Keys.Cast<object>().Select(k => new XElement(ItemName, new XAttribute("Key", k), WriteItem(entries[k] ?? string.Empty).Nodes())));
        else if (value is IEnumerable items)
            element.Add(items.Cast<object?>().Select(i => i is null ? new XElement(ItemName, new XAttribute("Null", "true")) : WriteItem(i)));
        else
            element.Add(WriteObject(value));

        static XElement WriteItem(object item)
        {
            var e = new XElement(ItemName);
            WriteValue(e, item);
            return e;
        }
    }

    private static object ReadObject(XElement element, bool throwIfUnknownElement)
    {
        var typeName = (string?)element.Attribute("Type") ?? throw new InvalidDataException("Persisted object has no Type attribute.");
        var type = ResolveType(typeName) ?? throw new InvalidDataException($"Persisted type {typeName} was not found.");
        var instance = Activator.CreateInstance(type, true)!;
        var properties = GetPersistentProperties(type, false).GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First());
        Dictionary<string, string>? missing = null;

        foreach (var child in element.Elements())
        {
            if (!properties.TryGetValue(child.Name.LocalName, out var property) || !property.CanWrite)
            {
                if (throwIfUnknownElement)
                    throw new InvalidDataException($"Persisted type {typeName} has no property {child.Name.LocalName}.");
                (missing ??= [])[child.Name.LocalName] = child.Value;
                continue;
            }

            object? value;
            if ((bool?)child.Attribute("Encrypted") == true)
            {
                var text = Encoding.UTF8.GetString(Convert.FromBase64String(child.Value));
                value = property.PropertyType == typeof(byte[]) ? Convert.FromBase64String(text) : ParseScalar(text, property.PropertyType);
            }
            else
            {
                value = ReadValue(child, property.PropertyType, throwIfUnknownElement);
            }

            property.SetValue(instance, value);
        }

        if (instance is IMissingPersistentPropertyHandler handler)
            handler.OnDeserializedMissingProperties(missing ?? []);

        return instance;
    }

    private static object? ReadValue(XElement element, Type type, bool throwIfUnknownElement)
    {
        if ((bool?)element.Attribute("Null") == true)
            return null;

        if (IsScalar(type))
            return ParseScalar(element.Value, type);

        if (element.Element(RootName) is { } nested && !element.Elements(ItemName).Any())
            return ReadObject(nested, throwIfUnknownElement);

        if (typeof(IDictionary).IsAssignableFrom(type))
        {
            var dictionary = (IDictionary)Activator.CreateInstance(type)!;
            foreach (var item in element.Elements(ItemName))
                dictionary[ParseScalar((string)item.Attribute("Key")!, type.GetGenericArguments()[0])!] = ReadValue(item, type.GetGenericArguments()[1], throwIfUnknownElement);
            return dictionary;
        }

        var itemType = type.IsArray ? type.GetElementType()! : type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
        var items = element.Elements(ItemName).Select(i => ReadValue(i, itemType, throwIfUnknownElement)).ToList();
        var array = Array.CreateInstance(itemType, items.Count);
        for (int i = 0; i < items.Count; i++)
            array.SetValue(items[i], i);

        if (type.IsAssignableFrom(array.GetType()))
            return array;

        var list = (IList)Activator.CreateInstance(type.IsInterface ? typeof(List<>).MakeGenericType(itemType) : type)!;
        foreach (var item in items)
            list.Add(item);

        return list;
    }

    private static bool IsScalar(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset)
            || type == typeof(Guid) || type == typeof(TimeSpan) || type == typeof(byte[]) || type == typeof(SecureString) || type == typeof(Version) || type == typeof(Uri);
    }

    private static string FormatScalar(object value) => value switch
    {
        byte[] bytes => Convert.ToBase64String(bytes),
        SecureString s => AH.Unprotect(s) ?? string.Empty,
        DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("o", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    private static object? ParseScalar(string text, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(string))
            return text;
        if (type == typeof(byte[]))
            return Convert.FromBase64String(text);
        if (type == typeof(SecureString))
            return AH.CreateSecureString(text);
        if (type.IsEnum)
            return Enum.Parse(type, text, true);
        if (type == typeof(DateTime))
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (type == typeof(DateTimeOffset))
            return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (type == typeof(Guid))
            return Guid.Parse(text);
        if (type == typeof(TimeSpan))
            return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
        if (type == typeof(Version))
            return Version.Parse(text);
        if (type == typeof(Uri))
            return new Uri(text, UriKind.RelativeOrAbsolute);

        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// "Namespace.Type,Assembly": found by that name, else by the full name in any loaded assembly,
    /// else as a class marked [PersistFrom] with that name.
    /// </summary>
    private static Type? ResolveType(string typeName)
    {
        return typeCache.GetOrAdd(typeName, static name =>
        {
            var type = Type.GetType(name, false);
            if (type is not null)
                return type;

            var fullName = name.Split(',')[0].Trim();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                if (assembly.GetType(fullName, false) is { } t)
                    return t;
            }

            var wanted = name.Replace(" ", string.Empty);
            foreach (var assembly in assemblies.Where(a => !a.IsDynamic))
            {
                Type?[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types;
                }

                foreach (var t in types)
                {
                    if (t is not null && t.GetCustomAttributes<PersistFromAttribute>(false).Any(a => string.Equals(a.TypeName.Replace(" ", string.Empty), wanted, StringComparison.OrdinalIgnoreCase)))
                        return t;
                }
            }

            return null;
        });
    }
}

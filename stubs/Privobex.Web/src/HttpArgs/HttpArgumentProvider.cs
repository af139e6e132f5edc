// Stand-in for the maker's web framework: sets a handler's argument properties from the request,
// and builds handler URLs with arguments.
using System.Reflection;
using Privobex.Web.PageFree;

namespace Privobex.Web.HttpArgs;

public static class HttpArgumentProvider
{
    /// <summary>
    /// Sets each property of <paramref name="handler"/> marked with an
    /// <see cref="HttpArgumentAttribute"/> from the request. A missing required argument, or a
    /// value that does not convert, is answered with 400; a call of an [AjaxMethod] (named in
    /// __AhAjax), served at its page's path, takes its own arguments and needs none of the page's.
    /// </summary>
    public static void InitializeArguments(object handler, AhHttpContext context)
    {
        foreach (var (property, attribute) in GetArgumentProperties(handler.GetType()))
        {
            var value = attribute.Decode(property.Name, property.PropertyType, context);
            if (value != null)
                property.SetValue(handler, value);
            else if (!attribute.IsOptional && context.Request.QueryString["__AhAjax"] == null)
                throw new HttpException(400, $"The {property.Name} argument is required.");
        }
    }

    /// <summary>
    /// Builds the URL of <typeparamref name="T"/> (its canonical URL) with the given arguments;
    /// null arguments are left out.
    /// </summary>
    public static string BuildUrl<T>(params KeyValuePair<string, object?>[] args) => BuildUrl(typeof(T), args);
    public static string BuildUrl(Type handlerType, params KeyValuePair<string, object?>[] args)
    {
        var url = PageFreeHandler.GetUrl(handlerType) ?? throw new ArgumentException($"{handlerType.FullName} has no URL.");
        var builder = new PageFreeUrlBuilder(url);
        var properties = GetArgumentProperties(handlerType).ToList();

        foreach (var arg in args)
        {
            var match = properties.FirstOrDefault(p => string.Equals(p.Property.Name, arg.Key, StringComparison.OrdinalIgnoreCase));
            if (match.Attribute != null)
                match.Attribute.Encode(match.Property.Name, arg.Value, builder);
            else if (arg.Value != null)
                builder.QueryString.Add(new(arg.Key, arg.Value.ToString() ?? string.Empty));
        }

        return builder.ToString();
    }

    private static IEnumerable<(PropertyInfo Property, HttpArgumentAttribute Attribute)> GetArgumentProperties(Type type)
    {
        for (var t = type; t != null && t != typeof(object); t = t.BaseType)
        {
            foreach (var property in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var attribute = property.GetCustomAttribute<HttpArgumentAttribute>(true);
                if (attribute != null && property.CanWrite)
                    yield return (property, attribute);
            }
        }
    }
}

/// <summary>
/// A URL being built: the base path, path segments appended after it, and query string arguments.
/// </summary>
public sealed class PageFreeUrlBuilder(string baseUrl)
{
    public string BaseUrl { get; } = baseUrl;
    public List<string> UrlArguments { get; } = [];
    public List<KeyValuePair<string, string>> QueryString { get; } = [];

    public override string ToString()
    {
        var url = this.BaseUrl;
        foreach (var segment in this.UrlArguments)
            url = url.TrimEnd('/') + "/" + Uri.EscapeDataString(segment);

        if (this.QueryString.Count > 0)
            url += (url.Contains('?') ? "&" : "?") + string.Join("&", this.QueryString.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));

        return url;
    }
}

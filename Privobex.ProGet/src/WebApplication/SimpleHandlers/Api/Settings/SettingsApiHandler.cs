/*
 * Exposes the public static properties of ProGetConfig through an HTTP settings API.
 * /api/settings/list returns them as JSON, and /api/settings/set assigns one of them from query
 * arguments. The handler first checks that the caller may manage settings, then dispatches on the
 * URL segment held in the stored match. GetAllSettings walks ProGetConfig and its nested types by
 * reflection and wraps each property in a SettingsInfo, which reads the current value as text when
 * it is built. SettingsInfo.SetValue converts a string back to the property's type and writes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Privobex.Licensing;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.UPack;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Settings;

[CanonicalRegexUrl(@"/api/settings/{action}")]
[LicenseNotRequired]
internal sealed partial class SettingsApiHandler : ProGetApiKeySecuredHandler, IPageFreeRegexHandler, IHttpAsyncHandler
{
    private Match match;

    public SettingsApiHandler(Match match) => this.match = match;

    [GeneratedRegex(@"^/api/settings/(?<1>.*)$")]
    public static partial Regex UrlRegex();

    protected override async Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        if (!apiContext.CanManageSettings())
            throw new HttpException(403, "Not authorized to manage settings");

        // Group 1 is the rest of the path after /api/settings/, so "/api/settings/list" yields
        // "list"; any other text, including an empty one, falls to the 400 case.
        var action = this.match.Groups[1].Value;

        switch (action)
        {
            case "list":
                StandardApiHandler.EnsureMethod(context, "GET", "HEAD");
                await ListSettingsAsync(context, output);
                break;
            case "set":
                StandardApiHandler.EnsureMethod(context, "POST");
                SetValue(context);
                break;
            default:
                throw new HttpException(400, "Invalid request URL.");
        }
    }

    static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) => new SettingsApiHandler(match);

    private static async Task ListSettingsAsync(AhHttpContext context, Stream output)
    {
        context.Response.ContentType = "application/json";

        // Only a case-insensitive "true" counts; a missing or other value hides properties marked
        // Undisclosed.
        var showAll = string.Equals(context.Request.QueryString["showAll"], bool.TrueString, System.StringComparison.OrdinalIgnoreCase);

        var list = GetAllSettings(typeof(ProGetConfig), null, showAll);
        await JsonSerializer.SerializeAsync(output, list, SettingsApiJsonContext.Default.IEnumerableSettingsInfo, context.CancellationToken);
    }
    private static void SetValue(AhHttpContext context)
    {
        var name = context.Request.QueryString["name"];
        if (string.IsNullOrEmpty(name))
            throw new HttpException(400, "Required query argument missing: name");

        var value = context.Request.QueryString["value"] ?? throw new HttpException(400, "Required query argument missing: value");

        // Lookup always includes undisclosed settings, so a setting hidden from the default list
        // can still be set by its full dotted name, e.g. "Licensing.Key", matched without regard
        // to case.
        var setting = GetAllSettings(typeof(ProGetConfig), null, true).FirstOrDefault(s => name.Equals(s.Name, StringComparison.OrdinalIgnoreCase))
            ?? throw new HttpException(400, "setting " + name + " does not exist");

        try
        {
            setting.SetValue(value);

            // After a new licence key is written, the cached licensing information is flushed so
            // later checks read the new key.
            if (string.Equals(name, "Licensing.Key", StringComparison.OrdinalIgnoreCase))
                LicensingInformation.FlushCache();
        }
        catch (FormatException ex)
        {
            // Conversion failures such as bool.Parse("yes") or int.Parse("x") in an array element
            // surface as FormatException and are returned to the client as a 400 with the parser's
            // message.
            throw new HttpException(400, "Invalid value for " + name + ": " + ex.Message);
        }
        catch (ArgumentNullException)
        {
            throw new HttpException(400, "Value required for " + name);
        }
    }

    private static IEnumerable<SettingsInfo> GetAllSettings(Type rootType, string? rootScope, bool includeAll)
    {
        // Properties marked Undisclosed are dropped unless includeAll is set, except any property
        // named "Key", which is listed either way.
        var properties = rootType.GetProperties(BindingFlags.GetProperty | BindingFlags.SetProperty | BindingFlags.Static | BindingFlags.Public)
            .Where(p => includeAll || !Attribute.IsDefined(p, typeof(UndisclosedAttribute)) || p.Name == "Key");

        foreach (var prop in properties)
            yield return new(rootScope, prop);

        // Recurses into nested types and builds the dotted scope from the outer names, so a
        // property X in a type B nested in A gets the name "A.B.X".
        foreach (var nestedType in rootType.GetNestedTypes())
        {
            var scope = nestedType.Name;
            if (!string.IsNullOrEmpty(rootScope))
                scope = $"{rootScope}.{scope}";

            foreach (var setting in GetAllSettings(nestedType, scope, includeAll))
                yield return setting;
        }
    }
}

[JsonSerializable(typeof(IEnumerable<SettingsInfo>))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UseStringEnumConverter = true
)]
internal sealed partial class SettingsApiJsonContext : JsonSerializerContext
{
}

internal sealed partial class SettingsInfo
{
    private readonly PropertyInfo property;

    internal SettingsInfo(string? scope, PropertyInfo property)
    {
        this.property = property;
        // The scope prefix makes each name unique across nested types; SetValue in the handler
        // finds a setting by comparing against this name.
        this.Name = scope + "." + this.property.Name;
        this.Value = this.GetValue();
        this.Description = property.GetCustomAttribute<DescriptionAttribute>()?.Description;
        var valueType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        // Nullable wrappers are unwrapped first, so bool? reports Boolean and int? reports
        // Integer; arrays and every other type report Text.
        this.ValueType = valueType == typeof(bool) ? SettingsInfoValueType.Boolean
            : valueType == typeof(int) ? SettingsInfoValueType.Integer
            : SettingsInfoValueType.Text;
    }

    public string Name { get; }
    public string? Value { get; }
    public string? Description { get; }
    public SettingsInfoValueType ValueType { get; }

    internal void SetValue(string? value)
    {
        if (this.property.PropertyType.IsArray)
        {
            var elementType = this.property.PropertyType.GetElementType()!;

            Array array;
            // An empty or whitespace-only value clears the array to zero elements.
            if (string.IsNullOrEmpty(value?.Trim()))
            {
                array = Array.CreateInstance(elementType, 0);
            }
            else
            {
                // Splits on commas and drops empty entries, so "1,,2" gives a two-element array;
                // string elements keep any spaces around them.
                var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries);
                array = Array.CreateInstance(elementType, parts.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object? converted = elementType == typeof(bool) ? bool.Parse(parts[i])
                        : elementType == typeof(int) ? int.Parse(parts[i])
                        : parts[i];

                    array.SetValue(converted, i);
                }
            }

            this.property.SetValue(null, array);
        }
        else
        {
            var propType = Nullable.GetUnderlyingType(this.property.PropertyType) ?? this.property.PropertyType;

            // Strings are stored as given; a null value is also stored directly, clearing a
            // nullable setting.
            if (propType == typeof(string) || value == null)
            {
                this.property.SetValue(null, value);
            }
            else
            {
                // Non-string scalar types are converted only when they implement IParsable of
                // themselves, through the generic Parse method closed over that type.
                var parsable = typeof(IParsable<>).MakeGenericType(propType);
                if (propType.IsAssignableTo(parsable))
                {
                    MethodInfo method = typeof(SettingsInfo).GetMethod(nameof(Parse), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(propType);
                    this.property.SetValue(null, method.Invoke(null, [value]));
                }
            }
        }
    }

    private string? GetValue()
    {
        var value = this.property.GetValue(null);
        // Arrays are joined with commas, e.g. {1, 2} becomes "1,2", the same form SetValue splits
        // back into elements.
        if (value != null && this.property.PropertyType.IsArray)
            return string.Join(',', ((Array)value).Cast<object>().Select(o => o.ToString()));

        return value?.ToString();
    }
}

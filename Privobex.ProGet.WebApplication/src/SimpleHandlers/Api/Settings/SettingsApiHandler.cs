/*
 * Exposes configuration through /api/settings/list and /api/settings/set, for keys allowed to
 * manage settings. Both operations build the setting list by reflecting over ProGetConfig's public
 * static properties and its nested types, so each nested class becomes a dotted scope. List
 * serializes that sequence as camel-case JSON through the source-generated context at the end. Set
 * finds one entry by case-insensitive name, assigns the value and turns parse errors into 400.
 * Changing the licensing key also flushes the cached license information.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Settings;

[CanonicalRegexUrl]
internal sealed partial class SettingsApiHandler(System.Text.RegularExpressions.Match match) : ProGetApiKeySecuredHandler, IPageFreeRegexHandler
{
    [System.Text.RegularExpressions.GeneratedRegex("^/api/settings/(?<1>.*)$")]
    public static partial System.Text.RegularExpressions.Regex UrlRegex();

    protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        if (!apiContext.CanManageSettings())
        {
            throw new HttpException(403, "Not authorized to manage settings");
        }

        // Group 1 is everything after /api/settings/, and the switch is case-sensitive, so only
        // exact "list" or "set" match; "List" or "list/" give 400.
        switch (match.Groups[1].Value)
        {
            case "list":
                StandardApiHandler.EnsureMethod(context, "GET", "HEAD");
                await ListSettingsAsync(context, output);
                break;
            case "set":
                StandardApiHandler.EnsureMethod(context, "POST");
                SetValue(context, output);
                break;
            default:
                throw new HttpException(400, "Invalid request URL.");
        }
    }

    private static async Task ListSettingsAsync(AhHttpContext context, LoggedResponseStream output)
    {
        context.Response.ContentType = "application/json";

        // Only a showAll value of "true", in any letter case, includes undisclosed settings. A
        // missing or other value hides them.
        var includeAll = bool.TrueString.Equals(context.Request.QueryString["showAll"], System.StringComparison.OrdinalIgnoreCase);

        var settings = GetAllSettings(typeof(ProGetConfig), null, includeAll);

        await JsonSerializer.SerializeAsync(output, settings, SettingsApiJsonContext.Default.IEnumerableSettingsInfo, context.CancellationToken);
    }

    private static void SetValue(AhHttpContext context, LoggedResponseStream output)
    {
        var name = context.Request.QueryString["name"];
        if (string.IsNullOrEmpty(name))
            throw new HttpException(400, "Required query argument missing: " + nameof(name));

        // Unlike name, an empty value is accepted here; only a missing value is rejected.
        var value = context.Request.QueryString["value"] ?? throw new HttpException(400, "Required query argument missing: " + nameof(value));

        // Always includes undisclosed settings, so a setting can be set even when list hides it.
        // The first case-insensitive name match wins.
        var setting = GetAllSettings(typeof(ProGetConfig), null, true).FirstOrDefault(s => name.Equals(s.Name, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(400, $"setting {name} does not exist");

        try
        {
            setting.SetValue(value);

            if (string.Equals(name, "Licensing.Key", StringComparison.OrdinalIgnoreCase))
            {
                LicensingInformation.FlushCache();
            }
        }
        catch (FormatException ex)
        {
            throw new HttpException(400, $"Invalid value for {name}: {ex.Message}");
        }
        catch (ArgumentNullException)
        {
            throw new HttpException(400, "Value required for " + name);
        }
    }

    private static IEnumerable<SettingsInfo> GetAllSettings(Type rootType, string rootScope, bool includeAll)
    {
        // Keeps a property when includeAll is set, when it lacks UndisclosedAttribute, or when it
        // is named Key, so Key properties are always listed.
        var props = rootType.GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.Public).Where(p => includeAll || !Attribute.IsDefined(p, typeof(UndisclosedAttribute)) || p.Name == "Key");
        foreach (var prop in props)
        {
            yield return new SettingsInfo(rootScope, prop);
        }

        // The walk is depth-first: a type's own properties come before its nested types'. For
        // nested class A containing B, the scopes are "A" then "A.B", and root properties get a
        // null scope.
        foreach (var childType in rootType.GetNestedTypes())
        {
            var childScope = childType.Name;
            if (!string.IsNullOrEmpty(rootScope))
                childScope = rootScope + "." + childScope;

            foreach (var setting in GetAllSettings(childType, childScope, includeAll))
            {
                yield return setting;
            }
        }
    }

    /// <summary>
    /// One handler is created per matched URL, and the captured Match supplies the path segment
    /// that ProcessRequestAsync switches on.
    /// </summary>
    static IHttpAsyncHandler IPageFreeRegexHandler.Create(System.Text.RegularExpressions.Match match) => new SettingsApiHandler(match);
}

[JsonSerializable(typeof(IEnumerable<SettingsInfo>))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.Never, UseStringEnumConverter = true)]
internal sealed partial class SettingsApiJsonContext : JsonSerializerContext;

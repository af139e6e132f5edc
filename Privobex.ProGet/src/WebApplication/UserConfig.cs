/*
 * Keeps per-user settings as string key/value pairs, named by the calling property through
 * CallerMemberName. Reads go through GetUserConfig, which caches the user's whole dictionary in
 * the context cache for five minutes under the prefix plus the user name. Writes save one value to
 * the database, then drop that cache entry. With no context, an anonymous user or an empty user
 * name, reads see an empty dictionary and writes do nothing.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication;

internal static class UserConfig
{
    const string RootCacheKey = "CurrentUserConfig:";

    /// <summary>
    /// The key defaults to the caller's name, so the CurrentCulture getter reads key
    /// "CurrentCulture"; a missing key gives null.
    /// </summary>
    static string? ReadValue([CallerMemberName] string? key = null)
    {
        var values = GetUserConfig();
        values.TryGetValue(key!, out var value);
        return value;
    }
    static void WriteValue(string? value, [CallerMemberName] string? key = null)
    {
        var ctx = AhHttpContext.Current;
        if (ctx is null || !WebUserContext.IsAvailable || WebUserContext.IsAnonymous)
            return;

        var userName = WebUserContext.UserInfo?.Name;
        if (string.IsNullOrEmpty(userName))
            return;

        DB.UserConfiguration_SetValue(userName, key!, value);

        // Without this removal, reads could keep serving the old value for up to five minutes.
        ctx.Cache.Remove(RootCacheKey + userName, null);
    }
    /// <summary>
    /// Absent or unparseable text gives null, which the properties turn into false.
    /// </summary>
    static bool? ReadBoolean([CallerMemberName] string? key = null) => bool.TryParse(ReadValue(key), out var value) ? value : null;
    /// <summary>
    /// bool.ToString writes "True" or "False", which bool.TryParse reads back.
    /// </summary>
    static void WriteValue(bool value, [CallerMemberName] string? key = null) => WriteValue(value.ToString(), key);

    static ImmutableDictionary<string, string> GetUserConfig()
    {
        var ctx = AhHttpContext.Current;
        if (ctx is null || !WebUserContext.IsAvailable || WebUserContext.IsAnonymous)
            return ImmutableDictionary<string, string>.Empty;

        var userName = WebUserContext.UserInfo?.Name;
        if (string.IsNullOrEmpty(userName))
            return ImmutableDictionary<string, string>.Empty;

        // A miss, or a cached object of another type, reloads from the database.
        if (ctx.Cache.Get(RootCacheKey + userName, null) is not ImmutableDictionary<string, string> values)
        {
            values = ReadValues(userName);
            ctx.Cache.Add(RootCacheKey + userName, values, DateTime.UtcNow.AddMinutes(5), null);
        }

        return values;
    }
    static ImmutableDictionary<string, string> ReadValues(string userName)
    {
        var values = DB.UserConfiguration_GetUserConfiguration(userName);

        if (values.Count == 0)
            return ImmutableDictionary<string, string>.Empty;

        var builder = ImmutableDictionary<string, string>.Empty.ToBuilder();

        foreach (var value in values)
            builder[value.Key_Name] = value.Value_Text;

        return builder.ToImmutable();
    }


    public static string? CurrentCulture
    {
        get => ReadValue();
        set => WriteValue(value);
    }
    public static string? ThreadCulture
    {
        get => ReadValue();
        set => WriteValue(value);
    }
    public static TimeZoneInfo? TimeZone
    {
        get
        {
            var str = ReadValue();
            if (string.IsNullOrWhiteSpace(str))
                return null;
            // The value is tried first as a system zone id, then as a serialized zone; if both
            // throw, null is returned.
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(str);
            }
            catch
            {
            }
            try
            {
                return TimeZoneInfo.FromSerializedString(str);
            }
            catch
            {
            }

            return null;
        }
        set
        {
            if (value is null)
            {
                WriteValue(null);
            }
            else if (!string.IsNullOrWhiteSpace(value.Id))
            {
                WriteValue(value.Id);
            }
            else
            {
                WriteValue(value.ToSerializedString());
            }
        }
    }
    public static bool DictionaryEditModeEnabled
    {
        get => ReadBoolean() ?? false;
        set => WriteValue(value);
    }
    public static bool DarkMode
    {
        get => ReadBoolean() ?? false;
        set => WriteValue(value);
    }
}

/*
 * Reads and writes per-user settings for the signed-in web user, keyed by the calling property's
 * name via CallerMemberName. Reads go through GetUserConfig, which loads all of a user's rows once
 * via ReadValues and keeps the immutable dictionary in the request context cache for five minutes
 * under a per-user key. Writes store one value in the database and then drop that cached entry, so
 * the next read reloads from the database. With no context, an unavailable or anonymous user, or
 * an empty user name, reads find no values and writes do nothing.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication;

/// <summary>
/// Holds Per-User configuraiton. These are stored in the [dbo].[User_Configuration] table, unlike other settings (i.e. <see cref="Config"/>).
/// </summary>
internal static class UserConfig
{
    private const string RootCacheKey = "CurrentUserConfig:";

    #region Helpers

    /// <summary>
    /// The key defaults to the caller's member name, so the DarkMode getter looks up "DarkMode".
    /// The empty dictionary returned for anonymous requests makes this return null.
    /// </summary>
    private static string? ReadValue([CallerMemberName] string? key = null)
    {
        var userConfig = GetUserConfig();
        userConfig.TryGetValue(key!, out var value);
        return value;
    }
    private static void WriteValue(string value, [CallerMemberName] string? key = null)
    {
        var ahContext = AhHttpContext.Current;
        if (ahContext is null || !WebUserContext.IsAvailable || WebUserContext.IsAnonymous)
            return;

        var userName = WebUserContext.UserInfo?.Name;
        if (string.IsNullOrEmpty(userName))
            return;

        DB.UserConfiguration_SetValue(userName, key!, value);

        // clear cached values
        ahContext.Cache.Remove(RootCacheKey + userName);
    }
    private static bool? ReadBoolean([CallerMemberName] string? key = null)
    {
        var value = ReadValue(key);
        // Missing or unparseable text gives null. bool.ToString writes "True" or "False", which
        // TryParse reads back regardless of case.
        return bool.TryParse(value, out var result) ? result : null;
    }
    private static void WriteValue(bool value, [CallerMemberName] string? key = null)
    {
        WriteValue(value.ToString(), key);
    }
    private static ImmutableDictionary<string, string> GetUserConfig()
    {
        var ahContext = AhHttpContext.Current;
        if (ahContext is null || !WebUserContext.IsAvailable || WebUserContext.IsAnonymous)
            return [];

        var userName = WebUserContext.UserInfo?.Name;
        if (string.IsNullOrEmpty(userName))
            return [];

        // cache in memory to avoid unnecessary database requests
        if (ahContext.Cache[RootCacheKey + userName] is not ImmutableDictionary<string, string> cachedUserConfig)
        {
            cachedUserConfig = ReadValues(userName);

            // The expiry is absolute, so changes made for this user outside WriteValue can stay
            // unseen for up to five minutes.
            ahContext.Cache.Add(RootCacheKey + userName, cachedUserConfig, DateTime.UtcNow.AddMinutes(5));
        }

        return cachedUserConfig;
    }
    private static ImmutableDictionary<string, string> ReadValues(string userName)
    {
        var config = DB.UserConfiguration_GetUserConfiguration(userName);
        if (config.Count == 0)
            return [];

        var builder = ImmutableDictionary<string, string>.Empty.ToBuilder();
        foreach (var c in config)
            builder[c.Key_Name] = c.Value_Text;

        return builder.ToImmutable();
    }

    #endregion

    public static string? CurrentCulture
    {
        get => ReadValue();
        set => WriteValue(value!);
    }
    public static TimeZoneInfo? TimeZone
    {
        get
        {
            var timeZoneID = ReadValue();

            if (string.IsNullOrWhiteSpace(timeZoneID))
                return null;
            // Tries the stored text first as a system time zone ID, then as a serialized custom
            // zone. Each failure is swallowed, so an unrecognized value yields null.
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(timeZoneID); 
            }
            catch
            {
            }
            try
            {
                return TimeZoneInfo.FromSerializedString(timeZoneID);
            }
            catch
            {
            }
            return null;
        }
        set
        {
            // Mirrors the getter's order: the Id is stored when present, and the serialized form
            // only for zones without one.
            if (value == null) 
                WriteValue(null!);
            else if (!string.IsNullOrWhiteSpace(value.Id))
                WriteValue(value.Id);
            else
                WriteValue(value.ToSerializedString()); // rare case of a custom timezone
        }
    }

    public static bool DictionaryEditModeEnabled
    {
        get => ReadBoolean() is true;
        set => WriteValue(value);
    }
    public static bool DarkMode
    {
        get => ReadBoolean() is true;
        set => WriteValue(value);
    }


}

/*
 * Looks up a localization key in the current dictionary and falls back to the default dictionary
 * when that lookup returns null. The key and the text are wrapped in a LocalizedString. A key
 * missing from both dictionaries ends up with an empty Value.
 */
namespace Privobex.ProGet.WebApplication;

public static class LocalizationHelpers
{
    public static LocalizedString GetValue(string key)
    {
        return new LocalizedString(key, RuntimeLocalizationDictionary.Current.GetValue(key) ?? RuntimeLocalizationDictionary.Default.GetValue(key));
    }

    public static LocalizedString GetValue(string key, params (string Name, string Value)[] arguments)
    {
        return new LocalizedString(key, RuntimeLocalizationDictionary.Current.GetValue(key, arguments) ?? RuntimeLocalizationDictionary.Default.GetValue(key, arguments));
    }
}

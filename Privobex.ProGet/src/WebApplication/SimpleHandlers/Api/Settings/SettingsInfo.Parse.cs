using System.Globalization;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Settings;

partial class SettingsInfo
{
    /// <summary>
    /// Parses a posted value for a setting of a parsable type; SetValue calls it by reflection.
    /// </summary>
    private static T Parse<T>(string value) where T : IParsable<T> => T.Parse(value, CultureInfo.InvariantCulture);
}

/*
 * Reads and writes configuration values in the database. GetValues returns a frozen snapshot with
 * case-insensitive keys, so "Key" and "key" find the same entry.
 */
namespace Privobex.ProGet.Configuration;

using System.Collections.Frozen;
using Privobex.Configuration;
using Privobex.ProGet.Data;

internal sealed class ConfigSource : IConfigTableSource
{
    public static FrozenDictionary<string, string> GetValues() => DB.Context.Default.Configuration_GetConfiguration().ToFrozenDictionary(v => v.Key_Name, v => v.Value_Text, StringComparer.OrdinalIgnoreCase);
    public static void SetValue(string key, string value) => DB.Configuration_SetValue(key, value);
}

/*
 * Binds loosely typed API input onto the public properties of a derived class, and sets aside
 * prefixed names as variables. ParseAndAssignProperties walks a JSON reader and reads each
 * property name followed by its value as text. A name starting with '$', '@' or '%' goes, minus
 * that character, into the case-insensitive Variables dictionary. Any other name is matched
 * case-insensitively to a public instance property and converted by ChangeType.
 * ParseVariablesFromRequest applies the same prefix rule to query-string and form keys and returns
 * a new dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

internal abstract class CommonInput
{
    /// <summary>
    /// Keys compare ignoring case, so "$Name" and "%name" write the same entry and the later one
    /// wins.
    /// </summary>
    public CommonInput() => this.Variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    [JsonIgnore]
    public IDictionary<string, string> Variables { get; protected set; }

    public void ParseAndAssignProperties(JsonTextReader json)
    {
        // The lookup is built from the runtime type, so properties of the derived class are found,
        // and a JSON name "feedname" sets FeedName. ToDictionary throws if two public properties
        // differ only by case.
        var propLookup = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

        while (json.Read())
        {
            if (json.TokenType == JsonToken.PropertyName)
            {
                string propertyName = json.Value.ToString();
                // ReadAsString moves to the value token and returns it as text whatever its JSON
                // type, so all type conversion is left to ChangeType.
                string value = json.ReadAsString();
                if (!string.IsNullOrEmpty(propertyName) && propertyName.Length > 0)
                {
                    if (propertyName[0] == '$' || propertyName[0] == '@' || propertyName[0] == '%')
                    {
                        // The prefix character is dropped, so "$Version" is stored under
                        // "Version". A repeated name overwrites the earlier value.
                        this.Variables[propertyName.Substring(1)] = value;
                    }
                    else
                    {
                        var prop = propLookup.GetValueOrDefault(propertyName);
                        // Names with no matching property are skipped without error.
                        if (prop != null)
                        {
                            prop.SetValue(this, ChangeType(value, prop.PropertyType));
                        }
                    }
                }
            }
        }
    }
    public static IDictionary<string, string> ParseVariablesFromRequest(AhHttpRequest request)
    {
        // A key qualifies only if one of the prefix characters sits at index 0. Each value is read
        // through the request indexer rather than from the collection the key came from.
        var variables = from k in request.QueryString.AllKeys.Concat(request.Form.AllKeys)
                        where k is not null
                        where k.IndexOfAny(['$', '@', '%']) == 0
                        select new
                        {
                            Name = k.Substring(1),
                            Value = request[k]
                        };

        // Two qualifying keys that reduce to the same name, such as "$a" in the query and "@a" in
        // the form, make ToDictionary throw.
        return variables.ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Arrays split on commas, so "a,b" becomes ["a","b"]. int falls back to 0 when AH.ParseInt
    /// yields null. bool is true only for "true" in any case, and every other value is false.
    /// DateTime? is parsed as an offset and converted to UTC, and null or empty input yields null.
    /// Any other type receives the raw string.
    /// </summary>
    private static object ChangeType(string value, Type propertyType)
    {
        if (propertyType == typeof(string[]))
            return value.Split(',');
        else if (propertyType == typeof(int))
            return AH.ParseInt(value) ?? 0;
        else if (propertyType == typeof(long))
            return long.Parse(value);
        else if (propertyType == typeof(int?))
            return AH.ParseInt(value);
        else if (propertyType == typeof(bool))
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        else if (propertyType == typeof(DateTime?))
            return !string.IsNullOrEmpty(value) ? DateTimeOffset.Parse(value).UtcDateTime : (DateTime?)null;

        return value;
    }
}

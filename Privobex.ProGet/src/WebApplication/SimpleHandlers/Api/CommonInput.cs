/*
 * Base for API inputs that fills public properties of the concrete subclass from a JSON object and
 * collects prefixed keys as variables. ParseAndAssignProperties walks the JSON tokens and, for
 * each property name, reads its value as a string. Names starting with '$', '@' or '%' go into
 * Variables with the prefix removed. Other names are matched case-insensitively to a public
 * property and converted by ChangeType. ParseVariablesFromRequest applies the same prefix rule to
 * query-string and form keys.
 */
using System.Reflection;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

internal abstract class CommonInput
{
    public CommonInput()
    {
        this.Variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    [JsonIgnore]
    public IDictionary<string, string> Variables { get; protected set; }

    public void ParseAndAssignProperties(JsonTextReader json)
    {
        // The lookup ignores case, so a JSON name "feedname" sets a property named FeedName.
        var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

        while (json.Read())
        {
            if (json.TokenType == JsonToken.PropertyName)
            {
                var name = json.Value.ToString();
                var value = json.ReadAsString();
                if ((!string.IsNullOrEmpty(name)) && (name.Length > 0))
                {
                    // Example: "$target": "x" stores Variables["target"] = "x" and never reaches a
                    // property.
                    if ((name[0] == '$') || (name[0] == '@') || (name[0] == '%'))
                    {
                        this.Variables[name[1..]] = value;
                    }
                    else if (properties.GetValueOrDefault(name) is PropertyInfo pInfo)
                    {
                        // Names with no matching public property are skipped without error.
                        pInfo.SetValue(this, ChangeType(value, pInfo.PropertyType));
                    }
                }
            }
        }
    }

    public static IDictionary<string, string> ParseVariablesFromRequest(AhHttpRequest request)
    {
        // A key present in both query and form, or two keys differing only by prefix or case such
        // as "$x" and "@X", give the same name and make ToDictionary throw.
        return request.QueryString.AllKeys.Concat(request.Form.AllKeys)
            .Where(k => k != null)
            .Where(k => k.IndexOfAny(['$', '@', '%']) == 0)
            .Select(k => new
            {
                Name = k[1..],
                Value = request[k]
            })
            .ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
    }

    private static object ChangeType(string value, Type propertyType)
    {
        // Values are split on commas without trimming, so "a, b" yields "a" and " b"; null stays
        // null.
        if (propertyType == typeof(string[]))
        {
            return value?.Split(',');
        }
        else if (propertyType == typeof(int))
        {
            // The nullable result becomes 0 when it has no value, whereas int? keeps it as null.
            return AH.ParseInt(value).GetValueOrDefault();
        }
        else if (propertyType == typeof(long))
        {
            // long.Parse throws on null or non-numeric text.
            return long.Parse(value);
        }
        else if (propertyType == typeof(int?))
        {
            return AH.ParseInt(value);
        }
        else if (propertyType == typeof(bool))
        {
            // Only "true" in any letter case gives true; null or any other text gives false.
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
        else if (propertyType == typeof(DateTime?))
        {
            // Any offset in the text is honoured and the result is converted to UTC; null or empty
            // gives null.
            return !string.IsNullOrEmpty(value) ? DateTimeOffset.Parse(value).UtcDateTime : (DateTime?)null;
        }
        else
        {
            return value;
        }
    }
}

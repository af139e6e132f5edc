/*
 * Lists and edits ProGetConfig's static settings through reflection. GetAllSettings walks the
 * public static properties of a type and its nested types recursively, skips those marked
 * Undisclosed, and wraps each in a ConfigSetting that carries a dotted scope. CreateChildControls
 * sorts these settings and passes their models to a Knockout entry point, along with Ajax URLs for
 * ChangeSetting and Restart. ChangeSetting finds a setting by its Name and writes through
 * ConfigSetting.Value, whose setter converts the incoming value to the property's type. Restart
 * clears the config cache and reloads extensions.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration;

[LicenseNotRequired]
[PageTitle("Advanced Settings")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSettings)]
[CanonicalUrl("/administration/advanced-settings")]
[AlternateUrl("/administration/all-settings", RedirectType = RedirectType.PermanentRedirect)]
internal sealed class AdvancedSettingsPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AdvancedSettingsPage>();

    protected override void CreateChildControls()
    {
        // Scope is null for properties declared directly on ProGetConfig, and the default string
        // ordering puts null first, so top-level settings come before any nested scope.
        var items = GetAllSettings(typeof(ProGetConfig))
            .OrderBy(s => s.Scope)
            .ThenBy(s => s.Property.Name)
            .Select(s => s.ToModel())
            .ToList();

        this.MainContent.Add(
            new KnockoutContainer(this)
            {
                EntryPoint = "AdvancedSettingsPage.Init",
                InputArguments = new
                {
                    AdministrationUrl = AdministrationOverviewPage.BuildUrl(),
                    RestartUrl = Ajax.GetUrl(Restart),
                    ChangeSettingUrl = Ajax.GetUrl(ChangeSetting),
                    items
                },
            }
        );
    }

    [AjaxMethod(true)]
    private static object ChangeSetting(string name, object newValue)
    {
        // The match is case-insensitive against ConfigSetting.Name, which is the scope, a dot and
        // the property name, so a top-level setting is looked up with a leading dot, as in ".Foo".
        var setting = GetAllSettings(typeof(ProGetConfig))
            .FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (setting == null)
            throw new InvalidOperationException("Setting " + name + " not found.");

        if (newValue == null)
        {
            // A null from the client is replaced by "" when the current value is a string, by 0
            // for an int property and by false for a bool property. Any other type keeps null. The
            // string check uses the current value's runtime type, while the other two use the
            // declared property type.
            newValue = setting.Value is string
                ? ""
                : setting.Type == typeof(int)
                    ? 0
                    : setting.Type == typeof(bool) ? false
                    : newValue;
        }

        // The setter runs ConvertType, so unparseable text fails here in the matching Parse call,
        // before the property is assigned.
        setting.Value = newValue;

        return true;
    }

    [AjaxMethod(true)]
    private static object Restart()
    {
        // The cache is cleared first, and extensions are reloaded afterwards.
        ProGetConfig.InvalidateCache();
        ExtensionsManager.Reload();
        return true;
    }

    /// <summary>
    /// Yields lazily, and each call reflects over the types again. Nested scopes are joined with
    /// dots: a nested type Web gets scope "Web", and a type Inner inside Web gets "Web.Inner".
    /// </summary>
    private static IEnumerable<ConfigSetting> GetAllSettings(Type rootType, string? rootScope = null)
    {
        var properties = rootType.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.SetProperty)
            .Where(p => !p.IsDefined(typeof(UndisclosedAttribute)));
        foreach (var property in properties)
        {
            yield return new(rootScope, property);
        }

        foreach (var item in rootType.GetNestedTypes())
        {
            var scope = item.Name;
            if (!string.IsNullOrEmpty(rootScope))
                scope = rootScope + "." + scope;

            foreach (var setting in GetAllSettings(item, scope))
            {
                yield return setting;
            }
        }
    }

    /// <summary>
    /// Wraps one static property. Reads and writes pass a null target because the property is
    /// static.
    /// </summary>
    private sealed class ConfigSetting(string? scope, PropertyInfo property)
    {
        /// <summary>
        /// Without a DisplayName attribute, the regex inserts a space at each
        /// lowercase-to-uppercase change, so "AdminBannerMessage" becomes "Admin Banner Message",
        /// while "URLPath" has no such change and stays as it is.
        /// </summary>
        public ConfigSettingData ToModel() => new()
        {
            ControlType = this.ControlType.ToString(),
            Description = this.Description,
            Name = this.Name,
            PropertyName = property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? Regex.Replace(property.Name, "([a-z])([A-Z])", "$1 $2"),
            Value = this.Value
        };

        public string Name => this.Scope + '.' + this.Property.Name;
        public string? Description => this.Property.GetCustomAttribute<DescriptionAttribute>()?.Description;
        public string? Scope { get; } = scope;
        public PropertyInfo Property { get; } = property;
        public Type Type => this.Property.PropertyType;
        public string TypeName => this.Type.Name;
        /// <summary>
        /// The checks run in order. A property named "password" in any casing is always Password,
        /// even if it is an array or a bool. Types outside the numeric list, such as DateTime or
        /// int?, fall through to Text.
        /// </summary>
        public GeneratedControlType ControlType
        {
            get
            {
                if (this.Property.Name.Equals("password", StringComparison.OrdinalIgnoreCase))
                    return GeneratedControlType.Password;
                else if (this.Type.IsArray)
                    return GeneratedControlType.Array;
                else if (this.Type == typeof(bool))
                    return GeneratedControlType.Checkbox;
                else if (IsNumeric(this.Type))
                    return GeneratedControlType.Number;
                else
                    return GeneratedControlType.Text;
            }
        }
        public object? Value
        {
            get => this.Property.GetValue(null);
            // The value is converted before SetValue, so the property receives its declared type
            // rather than the raw string or JSON value from the client.
            set => this.Property.SetValue(null, ConvertType(value, this.Type));
        }

        /// <summary>
        /// Converts text to the target type. An array target is built by splitting on CRLF or LF
        /// and converting each piece to the element type, so "a\r\nb" for string[] gives ["a",
        /// "b"], and empty lines stay as elements. Nullable targets keep null and otherwise convert
        /// to the underlying type. Types not listed come back as the string.
        /// </summary>
        private static object? ConvertType(object? obj, Type target)
        {
            // For a null obj the left side is null and never equals target, so null always goes on
            // to the checks below.
            if (obj?.GetType() == target)
                return obj;

            string? val = obj?.ToString();

            if (target.IsArray)
            {
                if (val == null)
                    return null;
                var items = Regex.Split(val, @"\r?\n");
                var eType = target.GetElementType();
                var converted = Array.CreateInstance(eType, items.Length);
                for (int i = 0; i < converted.Length; i++)
                {
                    converted.SetValue(ConvertType(items[i], eType), i);
                }
                return converted;
            }

            var underlyingType = Nullable.GetUnderlyingType(target);
            if (underlyingType != null)
                return obj == null ? null : ConvertType(obj, underlyingType);

            if (target == typeof(bool))
                return bool.Parse(val);
            else if (target == typeof(int))
                return int.Parse(val);
            else if (target == typeof(long))
                return long.Parse(val);
            else if (target == typeof(decimal))
                return decimal.Parse(val);
            else if (target == typeof(double))
                return double.Parse(val);
            else if (target == typeof(byte))
                return byte.Parse(val);
            else if (target == typeof(DateTime))
                return AH.ParseDate(val);

            return val;
        }

        /// <summary>
        /// Covers exactly the five numeric types that ConvertType parses.
        /// </summary>
        private static bool IsNumeric(Type type) => new[] { typeof(int), typeof(long), typeof(decimal), typeof(double), typeof(byte) }.Contains(type);
    }

    /// <summary>
    /// Serialized model sent to the Knockout page. ControlType holds the enum member's name as a
    /// string.
    /// </summary>
    [DebuggerDisplay("{Name} = {Value}")]
    public sealed class ConfigSettingData
    {
        public string? Name { get; set; }
        public string? PropertyName { get; set; }
        public string? Description { get; set; }
        public object? Value { get; set; }
        public string? ControlType { get; set; }
    }

    private enum GeneratedControlType
    {
        Text,
        Array,
        Number,
        Checkbox,
        Password
    }
}

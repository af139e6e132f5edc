// Stand-in for the maker's web framework: forms that edit the persistent properties of an
// extension (a file system, user directory, credentials, container scanner, ...).
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Editors;

/// <summary>
/// A form with one field per persistent property of the extension type that can be read and
/// written and is displayed (not [Browsable(false)], and IsPropertyDisplayed): a checkbox for a
/// bool, a text box for a string (a password box or a multi-line box as its [FieldEditMode]
/// says), a multi-line box for a string array (one item a line), a number box for an int or
/// long, and a drop-down for an enum. Other property types get no field. The label is the
/// property's [DisplayName] (else its name), the help text its [Description].
/// </summary>
public class ExtensionEditor
{
    private readonly List<Field> fields = [];

    public ISimpleControl EditorControl { get; private set; } = null!;
    protected Type ExtensionType { get; private set; } = null!;

    /// <summary>
    /// Fills the fields with the property values of <paramref name="instance"/>.
    /// </summary>
    public void BindToInstance(object instance)
    {
        foreach (var f in this.fields)
            f.Bind(f.Property.GetValue(instance));
    }
    /// <summary>
    /// Sets the properties of <paramref name="instance"/> from the fields (after a postback, the
    /// posted values). A password box left empty keeps the value it was bound to.
    /// </summary>
    public void WriteToInstance(object instance)
    {
        foreach (var f in this.fields)
            f.Property.SetValue(instance, f.Read());
    }

    protected virtual bool IsPropertyDisplayed(PropertyInfo propertyInfo) => true;

    protected static ExtensionEditor GetEditorInternal<TEditor>(Type type) where TEditor : ExtensionEditor, new()
    {
        ArgumentNullException.ThrowIfNull(type);
        var editor = new TEditor { ExtensionType = type };
        foreach (var property in Persistence.GetPersistentProperties(type, false))
        {
            if (property.CanRead && property.CanWrite && property.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false && editor.IsPropertyDisplayed(property) && CreateField(property) is { } field)
                editor.fields.Add(field);
        }

        var control = new SimplePageControl();
        if (editor.fields.Count > 0)
        {
            foreach (var f in editor.fields)
            {
                var label = f.Control is AhCheckboxInput ? null : (f.Property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? f.Property.Name) + ":";
                control.Controls.Add(new SlimFormField(label, f.Control) { HelpText = f.Property.GetCustomAttribute<DescriptionAttribute>()?.Description });
            }
        }
        else
        {
            control.Controls.Add(new SlimFormField("Options:", "There are no editable options."));
        }
        editor.EditorControl = control;
        return editor;
    }

    private static Field? CreateField(PropertyInfo property)
    {
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        var nullable = type != property.PropertyType;
        if (type == typeof(bool))
        {
            var checkbox = new AhCheckboxInput(property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? property.Name);
            return new(property, checkbox, v => checkbox.Checked = v is true, () => checkbox.Checked);
        }
        if (type == typeof(string))
        {
            switch (property.GetCustomAttribute<FieldEditModeAttribute>()?.EditMode)
            {
                case FieldEditMode.Password:
                    var password = new AhPasswordInput();
                    string? bound = null;
                    return new(property, password, v => bound = (string?)v, () => string.IsNullOrEmpty(password.PasswordValue) ? bound : password.PasswordValue);
                case FieldEditMode.Multiline:
                    var area = new AhTextArea { Rows = 5 };
                    return new(property, area, v => area.Value = (string?)v, () => EmptyToNull(area.Value));
                default:
                    var text = new AhTextInput();
                    return new(property, text, v => text.Value = (string?)v, () => EmptyToNull(text.Value));
            }
        }
        if (type == typeof(string[]))
        {
            var lines = new AhTextArea { Rows = 5 };
            return new(property, lines, v => lines.Value = v is string[] a ? string.Join(Environment.NewLine, a) : null, () => (lines.Value ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        if (type == typeof(int) || type == typeof(long))
        {
            var number = new AhTextInput { Type = ValidationType.Integer };
            return new(property, number, v => number.Value = Convert.ToString(v, CultureInfo.InvariantCulture), () => string.IsNullOrWhiteSpace(number.Value) ? (nullable ? null : Activator.CreateInstance(type)) : Convert.ChangeType(number.Value.Trim(), type, CultureInfo.InvariantCulture));
        }
        if (type.IsEnum)
        {
            var select = new Select(Enum.GetNames(type).Select(n => new Option(n)));
            if (nullable)
                select.Items.Insert(0, new Option(string.Empty));
            return new(property, select, v => select.SelectedValue = v?.ToString() ?? string.Empty, () => string.IsNullOrEmpty(select.SelectedValue) ? null : Enum.Parse(type, select.SelectedValue));
        }
        return null;
    }

    private static string? EmptyToNull(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private sealed record Field(PropertyInfo Property, Element Control, Action<object?> Bind, Func<object?> Read);
}

public class FileSystemEditor : ExtensionEditor
{
    public static ExtensionEditor GetEditor(Type type) => GetEditorInternal<FileSystemEditor>(type);
}

public class UserDirectoryEditor : ExtensionEditor
{
    public static ExtensionEditor GetEditor(Type type) => GetEditorInternal<UserDirectoryEditor>(type);
}

public class CredentialsEditor : ExtensionEditor
{
    public static ExtensionEditor GetEditor(Type type) => GetEditorInternal<CredentialsEditor>(type);
}

public class PackageContainerScannerEditor : ExtensionEditor
{
    public static ExtensionEditor GetEditor(Type type) => GetEditorInternal<PackageContainerScannerEditor>(type);
}

// Stand-in for the maker's web framework: forms that edit the persistent properties of an
// extension (a file system, user directory, credentials, container scanner, ...). Each field is one
// of the property editors (Privobex.ProGet.Web.Controls.Extensions.PropertyEditors).
using System.ComponentModel;
using System.Reflection;
using System.Security;
using Privobex.ProGet.Web.Controls.Extensions.PropertyEditors;
using Privobex.Serialization;
using Privobex.Web.Controls;

namespace Privobex.Web.Editors;

/// <summary>
/// A form with one field per persistent property of the extension type that can be read and
/// written and is displayed (not [Browsable(false)], and IsPropertyDisplayed): a checkbox for a
/// bool, a text box for a string (a password box or a multi-line box as its [FieldEditMode]
/// says), a password box for a SecureString, a multi-line box for a string array (one item a
/// line), a number box for an int, and a drop-down for an enum. Other property types get no field.
/// The label is the property's [DisplayName] (else its name), the help text its [Description].
/// </summary>
public class ExtensionEditor
{
    private readonly List<IField> fields = [];

    public ISimpleControl EditorControl { get; private set; } = null!;
    protected Type ExtensionType { get; private set; } = null!;

    /// <summary>
    /// Fills the fields with the property values of <paramref name="instance"/>.
    /// </summary>
    public void BindToInstance(object instance)
    {
        foreach (var f in this.fields)
            f.Bind(instance);
    }
    /// <summary>
    /// Sets the properties of <paramref name="instance"/> from the fields (after a postback, the
    /// posted values). A password box left empty keeps the value the instance has.
    /// </summary>
    public void WriteToInstance(object instance)
    {
        foreach (var f in this.fields)
            f.Write(instance);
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
            control.Controls.Add(editor.fields.Select(f => f.GetFormField()));
        else
            control.Controls.Add(new SlimFormField("Options:", "There are no editable options."));
        editor.EditorControl = control;
        return editor;
    }

    private static IField? CreateField(PropertyInfo property)
    {
        var type = property.PropertyType;
        if (type == typeof(bool))
            return new BoolField(property);
        if (type == typeof(string))
            return new StringField(property);
        if (type == typeof(SecureString))
            return new SecureStringField(property);
        if (type == typeof(string[]))
            return new StringArrayField(property);
        if (type == typeof(int))
            return new IntField(property);
        if (type.IsEnum)
            return new EnumField(property);
        return null;
    }

    private interface IField
    {
        void Bind(object instance);
        void Write(object instance);
        SlimFormField GetFormField();
    }
    // A property editor moves values only from within its own family, so each kind is opened here.
    private sealed class BoolField(PropertyInfo p) : BoolPropertyEditor(p), IField
    {
        public void Bind(object instance) => this.BindToControl(instance);
        public void Write(object instance) => this.WriteToInstance(instance);
    }
    private sealed class StringField(PropertyInfo p) : StringPropertyEditor(p), IField
    {
        public void Bind(object instance) => this.BindToControl(instance);
        public void Write(object instance) => this.WriteToInstance(instance);
    }
    private sealed class SecureStringField(PropertyInfo p) : SecureStringPropertyEditor(p), IField
    {
        public void Bind(object instance) => this.BindToControl(instance);
        public void Write(object instance) => this.WriteToInstance(instance);
    }
    private sealed class StringArrayField(PropertyInfo p) : StringArrayPropertyEditor(p), IField
    {
        public void Bind(object instance) => this.BindToControl(instance);
        public void Write(object instance) => this.WriteToInstance(instance);
    }
    private sealed class IntField(PropertyInfo p) : IntPropertyEditor(p), IField
    {
        public void Bind(object instance) => this.BindToControl(instance);
        public void Write(object instance) => this.WriteToInstance(instance);
    }
    private sealed class EnumField(PropertyInfo p) : EnumPropertyEditor(p), IField
    {
        public void Bind(object instance) => this.BindToControl(instance);
        public void Write(object instance) => this.WriteToInstance(instance);
    }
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

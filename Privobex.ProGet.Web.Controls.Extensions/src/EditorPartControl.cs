/*
 * Builds web form editors for extension objects by reflecting over their persistent properties. A
 * caller asks one of the typed editor classes for an editor. GetEditorInternal takes the editor
 * type from the extension's CustomEditorAttribute, or falls back to the plain ExtensionEditor, and
 * Initialize then checks the type and builds the control. Building the control creates one
 * PropertyEditor per readable, writable, browsable property and keeps them in a list.
 * BindToInstance uses that list to fill the fields from an object, and WriteToInstance uses it to
 * copy posted values back. Each typed editor only narrows the base type that Initialize accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.PackageAccessRules;
using Privobex.Extensibility.VulnerabilitySources;
using Privobex.ProGet.Web.Controls.Extensions.PropertyEditors;
using Privobex.Serialization;
using Privobex.Web.Controls;
using UntypedPropertyInfo = System.Reflection.PropertyInfo;
// The server's package stores are file systems, and its user directories derive from UserDirectory.
using PackageStore = Privobex.Extensibility.FileSystems.FileSystem;
using UserDirectoryBase = Privobex.Extensibility.UserDirectories.UserDirectory;

namespace Privobex.ProGet.Web.Controls.Extensions
{
    public abstract class CredentialsEditor : ExtensionEditor
    {
        protected CredentialsEditor() { }

        /// <summary>
        /// Initialize checks this with IsSubclassOf, which is false for the type itself, so
        /// ResourceCredentials alone is rejected and only its subclasses pass.
        /// </summary>
        internal override Type ExpectedExtensionType
        {
            get { return typeof(ResourceCredentials); }
        }

        /// <summary>
        /// Returns the base ExtensionEditor type because, without a CustomEditorAttribute on the
        /// extension, the plain fallback editor is returned rather than a CredentialsEditor.
        /// </summary>
        public static ExtensionEditor GetEditor(Type type)
        {
            return GetEditorInternal(type);
        }
    }

    public abstract class PackageAccessRuleEditor : ExtensionEditor
    {
        protected PackageAccessRuleEditor() { }

        internal sealed override Type ExpectedExtensionType
        {
            get { return typeof(PackageAccessRule); }
        }

        public static ExtensionEditor GetEditor(Type type)
        {
            return GetEditorInternal(type);
        }
    }

    public abstract class PackageStoreEditor : ExtensionEditor
    {
        protected PackageStoreEditor() { }

        public int FeedId { get; private set; }

        internal sealed override Type ExpectedExtensionType
        {
            get { return typeof(PackageStore); }
        }

        /// <summary>
        /// FeedId is assigned only after GetEditorInternal has run Initialize and built the
        /// control, so it still reads 0 inside CreateEditorControl. It is also set only when the
        /// chosen editor derives from PackageStoreEditor, so the plain fallback editor gets no feed
        /// id.
        /// </summary>
        public static ExtensionEditor GetEditor(Type type, int feedId)
        {
            var editor = GetEditorInternal(type);
            var psEditor = editor as PackageStoreEditor;
            if (psEditor != null)
            {
                psEditor.FeedId = feedId;
            }

            return editor;
        }
    }

    public abstract class UserDirectoryEditor : ExtensionEditor
    {
        protected UserDirectoryEditor() { }

        internal override Type ExpectedExtensionType
        {
            get { return typeof(UserDirectoryBase); }
        }

        public static ExtensionEditor GetEditor(Type type)
        {
            return GetEditorInternal(type);
        }
    }

    public abstract class VulnerabilitySourceEditor : ExtensionEditor
    {
        protected VulnerabilitySourceEditor() { }

        internal sealed override Type ExpectedExtensionType
        {
            get { return typeof(VulnerabilitySource); }
        }

        public static ExtensionEditor GetEditor(Type type)
        {
            return GetEditorInternal(type);
        }
    }

    /// <summary>
    /// On an extension class it names an ExtensionEditor type, which GetEditorInternal creates; on
    /// a property it names a PropertyEditor, which GetPropertyEditor creates. Because Inherited is
    /// false, a derived extension class without its own attribute gets the default editor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public sealed class CustomEditorAttribute : Attribute
    {
        public CustomEditorAttribute(Type editorType)
        {
            EditorType = editorType;
        }

        public Type EditorType { get; }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Undisclosed]
    public class ExtensionEditor
    {
        /// <summary>
        /// Initialize sets this once and throws on a second call, so the property editor list is
        /// built only once per instance.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// CreateEditorControl fills this list in persistent-property order, and BindToInstance and
        /// WriteToInstance walk the same list, so only properties that got an editor are read or
        /// written.
        /// </summary>
        private List<PropertyEditor> propertyEditors = new List<PropertyEditor>();

        internal ExtensionEditor()
        {
        }

        /// <summary>
        /// Read inside CreateEditorControl, which runs during Initialize, so setting it after
        /// GetEditor has returned does not change the control already built.
        /// </summary>
        public bool HideNoPropertiesMessage { get; set; }

        public ISimpleControl EditorControl { get; private set; }

        protected Type ExtensionType { get; private set; }

        /// <summary>
        /// Null on the base class, which makes Initialize accept any type.
        /// </summary>
        internal virtual Type ExpectedExtensionType
        {
            get { return null; }
        }

        protected virtual void Initialize(Type extensionType)
        {
            if (initialized)
                throw new InvalidOperationException("Already initialized.");

            if (extensionType == null)
                throw new ArgumentNullException("extensionType");

            if (ExpectedExtensionType != null && !extensionType.IsSubclassOf(ExpectedExtensionType))
                throw new ArgumentNullException(string.Format("{0} is not a {1}.", extensionType, ExpectedExtensionType));

            this.initialized = true;
            // ExtensionType must be assigned before CreateEditorControl runs, because that method
            // reflects over it.
            this.ExtensionType = extensionType;
            this.EditorControl = this.CreateEditorControl();
        }

        protected virtual PropertyEditor GetPropertyEditor(UntypedPropertyInfo propertyInfo)
        {
            // An explicit CustomEditorAttribute wins over the type-based choice, and the custom
            // editor is created without the PropertyInfo.
            var propertyEditorType = propertyInfo.GetCustomAttribute<CustomEditorAttribute>()?.EditorType;

            if (propertyEditorType != null)
                return (PropertyEditor)SlimActivator.CreateInstance(propertyEditorType);

            // Types are matched exactly, so a property of type long or int? falls through to null
            // and gets no field.
            if (propertyInfo.PropertyType == typeof(bool))
                return new BoolPropertyEditor(propertyInfo);
            else if (propertyInfo.PropertyType == typeof(string))
                return new StringPropertyEditor(propertyInfo);
            else if (propertyInfo.PropertyType == typeof(System.Security.SecureString))
                return new SecureStringPropertyEditor(propertyInfo);
            else if (propertyInfo.PropertyType == typeof(string[]))
                return new StringArrayPropertyEditor(propertyInfo);
            else if (propertyInfo.PropertyType == typeof(int))
                return new IntPropertyEditor(propertyInfo);
            else if (propertyInfo.PropertyType.IsEnum)
                return new EnumPropertyEditor(propertyInfo);
            else
                return null;
        }

        protected virtual ISimpleControl CreateEditorControl()
        {
            foreach (var property in Persistence.GetPersistentProperties(this.ExtensionType, false))
            {
                // Both accessors are needed because BindToControl reads the value and
                // WriteToInstance sets it.
                if (!property.CanRead || !property.CanWrite)
                    continue;

                // Properties marked [Browsable(false)] stay persistent but are left out of the
                // form.
                var browsable = property.GetCustomAttribute<BrowsableAttribute>();
                if (browsable != null && !browsable.Browsable)
                    continue;

                var editor = this.GetPropertyEditor(property);
                if (editor != null)
                    this.propertyEditors.Add(editor);
            }

            var control = new SimpleVirtualCompositeControl();

            if (this.propertyEditors.Count > 0)
            {
                control.Controls.Add(
                    this.propertyEditors.Select(e => e.GetFormField())
                );
            }
            else if (!this.HideNoPropertiesMessage)
            {
                // Shown only when no property produced an editor, for example an extension whose
                // properties are all hidden or of unsupported types.
                control.Controls.Add(new SlimFormField((LiteralHtml)"Options:", "There are no editable options."));
            }

            return control;
        }

        public virtual void BindToInstance(object instance)
        {
            foreach (var e in this.propertyEditors)
            {
                e.BindToControl(instance);
            }
        }

        public virtual void WriteToInstance(object instance)
        {
            foreach (var e in this.propertyEditors)
            {
                e.WriteToInstance(instance);
            }
        }

        /// <summary>
        /// Shared by every typed GetEditor. For example, a type carrying [CustomEditor(typeof(X))]
        /// yields a new X initialized with that type. Without the attribute the plain
        /// ExtensionEditor is used, whose ExpectedExtensionType is null, so no base-type check
        /// applies.
        /// </summary>
        internal static ExtensionEditor GetEditorInternal(Type type)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            var editorType = type.GetCustomAttribute<CustomEditorAttribute>()?.EditorType;
            var editor = editorType == null ? new ExtensionEditor() : (ExtensionEditor)Activator.CreateInstance(editorType);
            editor.Initialize(type);

            return editor;
        }
    }
}

/*
 * Maps single extension properties to form controls and moves values between an object and those
 * controls by reflection. The abstract PropertyEditor reads the property's attributes for the
 * label, help text, required flag and edit mode, and GetFormField wraps the label and control into
 * one form field. Each subclass fills its control from an instance in BindToControl and copies the
 * posted value back in WriteToInstance. The int and string array editors reuse the string text box
 * and change only parsing and layout.
 */
using Privobex.Documentation;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Privobex.ProGet.Web.Controls.Extensions.PropertyEditors
{
    public class BoolPropertyEditor : PropertyEditor
    {
        public BoolPropertyEditor(PropertyInfo property)
            : base(property, new SimpleCheckBox())
        {
            var text = this.Property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Property.Name;
            // The checkbox text drops any trailing colon, so a DisplayName of "Enabled:" shows as
            // "Enabled".
            this.EditorControl.Text = text.TrimEnd(':');
        }

        public new SimpleCheckBox EditorControl
        {
            get { return (SimpleCheckBox)base.EditorControl; }
        }

        protected internal override void BindToControl(object instance)
        {
            // Unboxes directly, so the property must hold a bool.
            this.EditorControl.Checked = (bool)this.Property.GetValue(instance, null);
        }

        protected internal override void WriteToInstance(object instance)
        {
            this.Property.SetValue(instance, this.EditorControl.Checked, null);
        }
    }

    public class StringPropertyEditor : PropertyEditor
    {
        public StringPropertyEditor(PropertyInfo property)
            : base(property, new ValidatingTextBox())
        {
            // Without a FieldEditModeAttribute, EditMode is null and the default single-line box
            // is kept.
            switch (this.EditMode)
            {
                case FieldEditMode.Multiline:
                    this.EditorControl.TextMode = TextBoxMode.MultiLine;
                    this.EditorControl.Rows = 3;
                    break;
                case FieldEditMode.Password:
                    // This default text signals that a blank box keeps the stored value, which
                    // WriteToInstance honours in password mode.
                    this.EditorControl.DefaultText = "unchanged";
                    this.EditorControl.TextMode = TextBoxMode.Password;
                    break;
            }

            this.EditorControl.Required = this.Required;

            // A non-blank PlaceholderText replaces the default text, including the "unchanged"
            // hint set for password mode.
            var placeholderText = this.Property.GetCustomAttribute<PlaceholderTextAttribute>()?.Text;
            if (!string.IsNullOrWhiteSpace(placeholderText))
                this.EditorControl.DefaultText = placeholderText;
        }

        public new ValidatingTextBox EditorControl
        {
            get { return (ValidatingTextBox)base.EditorControl; }
        }

        protected internal override void BindToControl(object instance)
        {
            // A null value becomes an empty box; IntPropertyEditor relies on this ToString call to
            // show its number.
            this.EditorControl.Text = Property.GetValue(instance, null)?.ToString() ?? string.Empty;
        }

        protected internal override void WriteToInstance(object instance)
        {
            // In password mode an empty box means keep the current value, so the property is not
            // overwritten. In the other modes, empty text is written as an empty string.
            if (this.EditorControl.TextMode != TextBoxMode.Password || !string.IsNullOrEmpty(this.EditorControl.Text))
            {
                this.Property.SetValue(instance, this.EditorControl.Text, null);
            }
        }
    }

    public class SecureStringPropertyEditor : PropertyEditor
    {
        public SecureStringPropertyEditor(PropertyInfo property)
            : base(property, new ValidatingTextBox())
        {
            this.EditorControl.TextMode = TextBoxMode.Password;
        }

        public new ValidatingTextBox EditorControl
        {
            get { return (ValidatingTextBox)base.EditorControl; }
        }

        protected internal override void BindToControl(object instance)
        {
            // The stored secret is never copied into the text box; the field only signals whether
            // one exists.
            var ss = this.Property.GetValue(instance) as System.Security.SecureString;
            // With no stored value the field follows [Required]. With one, the field stays
            // optional and shows "unchanged", so blank input keeps the secret.
            if (ss == null || ss.Length == 0)
            {
                this.EditorControl.Required = this.Required;
            }
            else
            {
                this.EditorControl.DefaultText = "unchanged";
            }
        }

        protected internal override void WriteToInstance(object instance)
        {
            // Blank text leaves the existing SecureString untouched.
            if (!string.IsNullOrEmpty(this.EditorControl.Text))
            {
                var ss = new System.Security.SecureString();
                var pw = this.EditorControl.Text;
                for (int i = 0; i < pw.Length; i++)
                {
                    char c = pw[i];
                    ss.AppendChar(c);
                }
                // The new string is sealed before it is assigned, so the extension receives it
                // read-only.
                ss.MakeReadOnly();

                this.Property.SetValue(instance, ss);
            }
        }
    }

    public class IntPropertyEditor : StringPropertyEditor
    {
        public IntPropertyEditor(PropertyInfo property)
            : base(property)
        {
            // Adds integer validation to the inherited text box; binding still goes through
            // StringPropertyEditor's ToString.
            this.EditorControl.Type = ValidationDataType.Integer;
        }

        protected internal override void WriteToInstance(object instance)
        {
            // When AH.ParseInt gives null, 0 is stored, so an empty box writes 0 instead of
            // keeping the old value.
            this.Property.SetValue(instance, AH.ParseInt(this.EditorControl.Text) ?? 0, null);
        }
    }

    public class StringArrayPropertyEditor : StringPropertyEditor
    {
        public StringArrayPropertyEditor(PropertyInfo property)
            : base(property)
        {
            this.EditorControl.TextMode = TextBoxMode.MultiLine;
            this.EditorControl.Rows = 5;
        }

        protected override string EditorLabel
        {
            // For example, a property named Hosts is labelled "Hosts: (one per line)".
            get { return base.EditorLabel + " (one per line)"; }
        }

        protected internal override void BindToControl(object instance)
        {
            // A null array shows as an empty box, and the lines are joined with the platform
            // newline.
            var lines = (string[])this.Property.GetValue(instance, null) ?? new string[] { };
            this.EditorControl.Text = string.Join(Environment.NewLine, lines);
        }

        protected internal override void WriteToInstance(object instance)
        {
            // Splits on LF or CRLF, so "a\r\nb" becomes ["a", "b"]. An empty box gives a single
            // empty string, and a trailing newline leaves an empty last entry.
            this.Property.SetValue(instance, Regex.Split(this.EditorControl.Text, @"\r?\n"), null);
        }
    }

    public class EnumPropertyEditor : PropertyEditor
    {
        /// <summary>
        /// Adds one option per enum member, since the public static fields of an enum are its
        /// members. Each option shows the member's Description text or its name, and its value is
        /// the member's integer as a string. For example, Fast = 2 with Description "Quick" becomes
        /// option "Quick" with value "2".
        /// </summary>
        public EnumPropertyEditor(PropertyInfo property)
            : base(property, new Select())
        {
            ((Select)this.EditorControl).Items.AddRange(
                this.Property.PropertyType.GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => new { Name = f.Name, TextAttribute = f.GetCustomAttribute<DescriptionAttribute>(), Value = (int)f.GetValue(null) })
                .Select(f => new { Name = f.TextAttribute != null ? f.TextAttribute.Description : f.Name, Value = f.Value })
                .Select(f => new Option(f.Name, f.Value.ToString()))
                .ToArray()
            );
        }
        
        /// <summary>
        /// Converts the enum value to its integer string so that it matches an option value built
        /// in the constructor.
        /// </summary>
        protected internal override void BindToControl(object instance)
        {
            ((Select)this.EditorControl).SelectedValue = Convert.ToInt32(this.Property.GetValue(instance, null)).ToString();
        }

        protected internal override void WriteToInstance(object instance)
        {
            var select = (Select)this.EditorControl;
            // When nothing is selected, the property is left unchanged.
            if (!string.IsNullOrEmpty(select.SelectedValue))
                this.Property.SetValue(instance, int.Parse(select.SelectedValue), null);
        }
    }

    /// <summary>
    /// Base for all field editors. ExtensionEditor creates one per property, then calls
    /// BindToControl to load a value and WriteToInstance to save it.
    /// </summary>
    public abstract class PropertyEditor
    {
        protected PropertyEditor(PropertyInfo property, ISimplePostControl editorControl)
        {
            this.Property = property;
            this.EditorControl = editorControl;
            // Null when the property has no FieldEditModeAttribute.
            this.EditMode = property.GetCustomAttribute<FieldEditModeAttribute>()?.EditMode;
        }

        protected FieldEditMode? EditMode { get; }
        protected ISimplePostControl EditorControl { get; }
        protected PropertyInfo Property { get; }
        protected virtual string EditorLabel
        {
            get
            {
                // Uses DisplayName if given, otherwise the property name, and always appends a
                // colon.
                return (this.Property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Property.Name) + ":";
            }
        }
        public virtual string EditorHelpText
        {
            get { return this.Property.GetCustomAttribute<DescriptionAttribute>()?.Description; }
        }
        public virtual bool Required
        {
            // Only the attribute's presence counts. String editors pass it to the text box, and
            // SecureString editors apply it only when no value is stored yet.
            get { return this.Property.GetCustomAttribute<RequiredAttribute>() != null; }
        }

        protected internal abstract void BindToControl(object instance);
        protected internal abstract void WriteToInstance(object instance);

        public SlimFormField GetFormField()
        {
            // The help text comes from the property's DescriptionAttribute and may be null.
            return new SlimFormField((LiteralHtml)this.EditorLabel, this.EditorControl) { HelpText = (LiteralHtml)this.EditorHelpText };
        }
    }
}

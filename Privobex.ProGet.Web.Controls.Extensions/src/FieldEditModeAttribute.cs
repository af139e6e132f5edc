/*
 * Marks a property with a FieldEditMode. PropertyEditor reads it at construction, and
 * StringPropertyEditor uses it to choose multiline or password input.
 */
using System;

namespace Privobex.ProGet.Web.Controls.Extensions
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class FieldEditModeAttribute : Attribute
    {
        public FieldEditModeAttribute(FieldEditMode fieldEditMode)
        {
            EditMode = fieldEditMode;
        }

        public FieldEditMode EditMode { get; }
    }
}

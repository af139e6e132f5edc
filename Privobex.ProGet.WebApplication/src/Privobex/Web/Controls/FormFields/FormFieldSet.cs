using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.Web.Controls.FormFields
{
    /// <summary>
    /// Represents a set of FormFields and an optional description.
    /// </summary>
    /// <remarks>
    /// The FormFieldSet will not automatically wrap its controls in an HtmlGenericControl or anything of that nature,
    /// so the child class ultimately controls the layout and implementation.
    /// </remarks>
    public abstract class FormFieldSet : CompositeControl
    {
        /// <summary>
        /// Fields added through FormFields become child controls, and subclasses enumerate them
        /// when rendering.
        /// </summary>
        protected FormFieldSet()
        {
            this.FormFields = new ControlCollectionWrapper<FormField>(this); 
        }

        /// <summary>
        /// Optional; both styled subclasses check for null before reading the heading.
        /// </summary>
        public FormFieldSetDescription Description { get; set; }
        public ControlCollectionWrapper<FormField> FormFields { get; private set; }
    }
}

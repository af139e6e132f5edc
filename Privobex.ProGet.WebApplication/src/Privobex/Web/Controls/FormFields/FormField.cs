using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex;
using Privobex.Web.Controls;

namespace Privobex.Web.Controls.FormFields
{
    /// <summary>
    /// Represents a FormField used within the Form framework.
    /// </summary>
    public abstract class FormField : Control
    {
        /// <summary>
        /// Subclasses decide how the label and child controls are rendered; LabelText may be null
        /// or empty.
        /// </summary>
        protected FormField()
        {
        }

        /// <summary>
        /// Gets or sets a value for the LabelText.
        /// </summary>
        public string LabelText { get; set; }
    }
}

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex;
using Privobex.Web.Controls;

namespace Privobex.Web.Controls.FormFields
{
    /// <summary>
    /// Represents a group of form fields which are intended to be rendered as a unit, 
    /// seperate and unrelated to any other FormFieldGroup within the same form.
    /// </summary>
    public class FormFieldGroup : Control
    {
        /// <summary>
        /// Sets added through FormFieldSets become children of this group, so base.Render emits
        /// them inside the wrapper div.
        /// </summary>
        public FormFieldGroup()
        {
            this.FormFieldSets = new ControlCollectionWrapper<FormFieldSet>(this); 
        }

        public ControlCollectionWrapper<FormFieldSet> FormFieldSets { get; private set; }

        protected override void Render(HtmlTextWriter writer)
        {
            // Every group gets the same fixed class and no id, so groups on one page are told
            // apart only by their order.
            writer.Write("<div class=\"form-field-group\">");
            base.Render(writer);
            writer.Write("</div>");
        }
    }
}

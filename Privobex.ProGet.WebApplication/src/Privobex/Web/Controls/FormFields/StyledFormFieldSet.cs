/*
 * Renders a set of form fields as a fieldset element whose legend and heading come from the
 * optional Description, followed by each FormFields entry inside a formFields div.
 */
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls.FormFields
{
    public class StyledFormFieldSet : FormFieldSet
    {
        public StyledFormFieldSet()
        {
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            string cssClass = "formFieldGroup";
            // Adds formFieldGroupLast when this set is its parent's final child; for example, the
            // third of three siblings has index 2, which equals Count - 1. This requires a
            // non-null Parent.
            if (this.Parent.Controls.IndexOf(this) == this.Parent.Controls.Count - 1) // The `IndexOf()` call here is only to make layouts easier.
                cssClass += " formFieldGroupLast";

            writer.WriteLine(
                "<fieldset id=\"{1}\" class=\"{0}\">",
                cssClass,
                this.ClientID);

            if (this.Description != null && !string.IsNullOrEmpty(this.Description.Heading))
            {
                writer.WriteLine(
                    "<legend>{0}</legend>",
                    HttpUtility.HtmlEncode(this.Description.Heading));

                // Html is written as is, while Heading is encoded. Both are written only when
                // Heading is non-empty, so a description without a heading renders nothing.
                writer.WriteLine(
                    "<div class=\"heading\">{0}</div>",
                    this.Description.Html);
            }

            writer.WriteLine("  <div class=\"formFields\">");
            foreach (var ff in this.FormFields)
            {
                ff.RenderControl(writer);
            }
            writer.WriteLine("  </div>");
            writer.WriteLine("</fieldset>");
        }
    }
}

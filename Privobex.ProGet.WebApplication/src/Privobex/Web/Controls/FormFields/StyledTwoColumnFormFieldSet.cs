/*
 * Lays out a form field set as a one-row table. The left cell shows the Description heading and
 * its Html, and the right cell renders each FormFields entry in order.
 */
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls.FormFields
{
    public class StyledTwoColumnFormFieldSet : FormFieldSet
    {
        public StyledTwoColumnFormFieldSet()
        {
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            writer.WriteLine("<table id=\"{0}\" class=\"twocol-form-field-set\" cellspacing=\"0\" cellpadding=\"0\" border=\"0\">", this.ClientID);
            writer.WriteLine("  <tr>");

            writer.WriteLine("    <td class=\"description\">");

            if (this.Description != null && !string.IsNullOrEmpty(this.Description.Heading))
            {
                writer.WriteLine(
                    "      <div class=\"heading\">{0}</div>",
                    HttpUtility.HtmlEncode(this.Description.Heading));
            }

            writer.WriteLine("      <div class=\"contents\">");
            // With no Description this writes an empty line, so the contents div is still emitted.
            // Unlike StyledFormFieldSet, Html appears here even when Heading is empty.
            writer.WriteLine(this.Description?.Html);
            writer.WriteLine("      </div>");

            writer.WriteLine("    </td>");

            writer.WriteLine("    <td class=\"form-fields\">");
            foreach (var ff in this.FormFields)
            {
                ff.RenderControl(writer);
            }
            writer.WriteLine("    </td>");

            writer.WriteLine("  </tr>");
            writer.WriteLine("</table>");
        }
    }
}

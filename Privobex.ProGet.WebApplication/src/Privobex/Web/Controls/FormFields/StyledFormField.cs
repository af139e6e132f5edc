/*
 * Renders one form field as an outer div keyed by ClientID, holding a label div and then a
 * contents div that renders each child control in order.
 */
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls.FormFields
{
    public class StyledFormField : FormField
    {
        public StyledFormField()
        {
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div id=\"" + this.ClientID + "\">");

            writer.WriteLine(
                "<div class=\"label\">");
            // With a null or empty LabelText the label div is still written but left empty; when
            // present, the text is HTML-encoded.
            if (!string.IsNullOrEmpty(this.LabelText))
            {
                writer.WriteLine(
                    "  <label>{0}</label>",
                    HttpUtility.HtmlEncode(this.LabelText));
            }
            writer.WriteLine("</div>");

            writer.WriteLine(
                "<div class=\"contents\">");
            foreach (Control control in this.Controls)
            {
                control.RenderControl(writer);
            }
            writer.WriteLine("</div>");

            writer.WriteLine("</div>");
        }
    }
}

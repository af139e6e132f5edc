/*
 * Renders a box whose markup is a 128x128 icon image, then the child controls inside a contents
 * div, then a div that clears floats.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Icons;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class GenericBoxContainer : Div, INamingContainer
    {
        public GenericBoxContainer()
        {
            this.Class = "generic-box medium";
        }

        public Icon Icon { get; set; }

        protected override void RenderChildren(HtmlTextWriter writer)
        {
            // Icon is read only at render time, so it can be set at any point before the control
            // renders.
            writer.WriteLine("<img src=\"{0}\" alt=\"\" class=\"icon\" />", IconImage.GetIconImageUrl(this.Icon, IconDimensions.d128x128));
            writer.WriteLine("<div class=\"contents\">");

            writer.Indent++;

            base.RenderChildren(writer);

            writer.Indent--;
            writer.WriteLine("</div>");
            // Without this clearing div, following content could sit beside a floated icon or
            // contents block.
            writer.WriteLine("<div style=\"clear:both;\"></div>");
        }
    }
}

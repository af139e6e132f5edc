/*
 * A link styled as a box that opens its href in a framed dialog instead of navigating, and renders
 * only an HTML-encoded title and subtitle as its content.
 */
using System.Web;
using System.Web.UI;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class ModalHyperLinkBox : OpenModalButtonLink
    {
        public string Title { get; set; }
        public string SubTitle { get; set; }

        public ModalHyperLinkBox()
        {
            this.Attributes["class"] = "hyperlink-box";
            // Returning false stops the browser from following the link.
            this.Attributes["onclick"] = "$.inedojq_frameddialog(this.href);return false;";
        }

        protected override void RenderChildren(HtmlTextWriter writer)
        {
            writer.WriteLine("<h2>{0}</h2>", HttpUtility.HtmlEncode(this.Title));
            writer.WriteLine("<div class=\"subH1\">{0}</div>", HttpUtility.HtmlEncode(this.SubTitle));
        }
    }
}

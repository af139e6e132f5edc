/*
 * Renders the literal's text HTML-encoded with line breaks turned into br tags; null text renders
 * as nothing.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    [Undisclosed]
    public class HtmlEncodedLiteral : LiteralControl
    {
        public HtmlEncodedLiteral()
        {
        }
        public HtmlEncodedLiteral(string text)
            : base(text)
        {
        }

        protected override void Render(HtmlTextWriter output)
        {
            string text = HttpUtility.HtmlEncode(this.Text ?? string.Empty) ?? string.Empty;
            // Folding CRLF to LF first makes "a\r\nb" yield exactly one "<br/>". Encoding happens
            // before this, so the inserted tags survive.
            text = text.Replace("\r\n", "\n");
            text = text.Replace("\n", "<br/>");
            output.Write(text);
        }
    }
}

/*
 * Writes a read-only text input that holds a given string and copies that string to the clipboard
 * when clicked.
 */
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class ClipboardBox : ISimpleControl
    {
        public ClipboardBox()
        {
        }
        public ClipboardBox(string text)
        {
            this.Text = text;
        }
        public string Text { get; set; }
        public string Style { get; set; }

        void ISimpleControl.WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("input");
            writer.WriteAttribute("type", "text");
            writer.WriteAttribute("readonly", "readonly");
            // A null or empty Style leaves the style attribute out entirely.
            if (!string.IsNullOrEmpty(this.Style))
            {
                writer.WriteAttribute("style", this.Style);
            }
            writer.WriteAttribute("class", "clipboard-box");
            writer.WriteAttribute("value", this.Text);
            // The click handler selects the text, sets the selection over the first 1000
            // characters, then runs the copy command.
            writer.WriteAttribute("onclick", "var t = event.target;t.select();t.setSelectionRange(0, 1000);document.execCommand('copy');");
            writer.WriteEndTag();
        }
    }
}

/*
 * Renders a read-only text input. Clicking it selects the value and copies it to the clipboard
 * through document.execCommand('copy').
 */
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls;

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
        // An unset or empty Style writes no style attribute at all.
        if( !string.IsNullOrEmpty(Style))
        writer.WriteAttribute("style", Style);
        writer.WriteAttribute("class", "clipboard-box");

        writer.WriteAttribute("value", this.Text);
        // setSelectionRange(0, 1000) narrows the selection to the first 1000 characters, so only
        // that much of a longer Text is copied.
        writer.WriteAttribute("onclick", "var t = event.target;t.select();t.setSelectionRange(0, 1000);document.execCommand('copy');");

        writer.WriteEndTag(); // input
    }
}

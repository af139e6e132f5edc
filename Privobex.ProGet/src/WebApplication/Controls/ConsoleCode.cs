/*
 * Renders a code element with the console class. It takes either a plain string or formatted text,
 * which goes in as raw HTML, rendered Markdown or plain text depending on its format. The element
 * is written with writer formatting turned off.
 */
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls;

internal sealed class ConsoleCode : Element
{
    public ConsoleCode(string text) : base("code", text)
    {
        this.Classes.Add("console");
    }
    public ConsoleCode(FormattedText formattedText) : base("code")
    {
        this.Classes.Add("console");
        if (formattedText.Format == TextFormat.Html)
        {
            // Html-format text is not encoded, so the caller's markup is emitted as is.
            this.Controls.Add(new LiteralHtml(formattedText.Text, encode: false));
        }
        else if (formattedText.Format == TextFormat.Markdown)
        {
            this.Controls.Add(new MarkdownTextElement(formattedText.Text));
        }
        else
        {
            this.Controls.Add(formattedText.Text);
        }
    }
    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        // The writer's previous setting is saved and restored afterwards, so output after this
        // element keeps the caller's formatting mode.
        var d = writer.DisableFormatting;
        writer.DisableFormatting = true; // When we react on <pre> tags (at least by copy-pasting) there is <br/>
        base.WriteHtml(writer);
        writer.DisableFormatting = d;
    }
}

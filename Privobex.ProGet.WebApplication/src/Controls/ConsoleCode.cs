/*
 * Renders a code element with the "console" class, built from plain text or from formatted text
 * whose format decides how the content is added. The writer's formatting is switched off while it
 * is written.
 */
using Privobex.Web.Controls;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class ConsoleCode : Element
    {
        public ConsoleCode(string text)
            : base("code", text)
        {
            this.Classes.Add("console");
        }
        public ConsoleCode(FormattedText formattedText)
            : base("code")
        {
            this.Classes.Add("console");

            // HTML is added as literal markup, Markdown is rendered as Markdown, and any other
            // format is added as plain text.
            switch (formattedText.Format)
            {
                case TextFormat.Html:
                    this.Controls.Add(new LiteralHtml(formattedText.Text, false));
                    break;
                case TextFormat.Markdown:
                    this.Controls.Add(new MarkdownTextElement(formattedText.Text));
                    break;
                default:
                    this.Controls.Add(formattedText.Text);
                    break;
            }
        }

        protected override void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer)
        {
            // The caller's setting is saved so it can be put back once this element has been
            // written.
            bool oldDisableFormatting = writer.DisableFormatting;
            writer.DisableFormatting = true;

            base.WriteHtml(writer);

            writer.DisableFormatting = oldDisableFormatting;
        }
    }
}

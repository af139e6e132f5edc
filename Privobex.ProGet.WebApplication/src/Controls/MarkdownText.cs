/*
 * Renders markdown in the browser. It writes an empty div carrying the control's ID and, when
 * there is markdown, an inline script that finds that div by ID and fills it with the output of
 * marked(). GetClientResources supplies the marked script that this call relies on.
 */
using System.Collections.Generic;
using System.Web;

using Privobex.ProGet.WebApplication.Resources;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class MarkdownText : ISimpleControl, IMandatoryClientIdPolicyContainer, ISimpleClientResourceConsumer
    {
        public MarkdownText(string markdown)
        {
            this.Markdown = markdown;
        }

        public string ID { get; set; }
        public bool? IsIdRequired => true;

        public string Markdown { get; }

        public IEnumerable<ClientResource> GetClientResources()
        {
            yield return ClientResources.marked.marked_js;
        }

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("div");
            writer.WriteAttribute("id", this.ID);
            writer.WriteEndTag();
            // Null, empty or whitespace-only markdown produces only the empty div, with no script.
            if (!string.IsNullOrWhiteSpace(this.Markdown))
            {
                writer.WriteStartTag("script");
                writer.WriteAttribute("type", "text/javascript");
                // Formatting is turned off while the script body is written, and the earlier
                // setting is restored at the end.
                bool df = writer.DisableFormatting;
                writer.DisableFormatting = true;
                writer.Write($"document.getElementById(\"{this.ID}\").innerHTML = marked(\"");
                // Escapes quotes, backslashes and line breaks so the markdown fits inside the
                // double-quoted literal; for example, a newline becomes \n.
                writer.Write(HttpUtility.JavaScriptStringEncode(this.Markdown));
                writer.Write("\");");
                writer.WriteEndTag();
                writer.DisableFormatting = df;
            }
        }
    }
}

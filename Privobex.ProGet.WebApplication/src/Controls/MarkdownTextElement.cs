/*
 * Shows markdown text rendered in the browser. The raw text is written HTML-encoded inside a div.
 * An inline script then replaces the div's content with the output of marked applied to its text
 * content. The marked library is declared as this element's only client resource.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Newtonsoft.Json;

#nullable enable

namespace Privobex.ProGet.WebApplication.Controls
{
    public sealed class MarkdownTextElement(string content) : SimplePageControl, IMandatoryClientIdPolicyContainer
    {
        public string ID { get; set; }

        public bool? IsIdRequired => true;
        public string MarkdownText { get; set; } = content;

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("div");
            writer.WriteAttribute("id", this.ID);
            // Encoding keeps raw markdown from being parsed as HTML, and textContent returns the
            // decoded text to marked.
            writer.WriteEncodedText(this.MarkdownText);
            writer.WriteEndTag();

            writer.WriteStartTag("script");
            writer.Write("(function(el) { el.innerHTML = marked(el.textContent); })(document.getElementById(");
            // JSON serialization produces a quoted JavaScript string literal for the ID.
            writer.Write(JsonConvert.SerializeObject(this.ID));
            writer.Write("));");
            writer.WriteEndTag();
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return Resources.ClientResources.Marked.marked_js;
        }
    }
}

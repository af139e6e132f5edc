/*
 * Renders markdown instructions inside a div with the "instruction" class. The div is followed by
 * an inline script that passes its ID to UsageInstruction.Init, which comes from the control's
 * side-by-side JavaScript.
 */
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using System.Collections.Generic;

namespace Privobex.ProGet.WebApplication.Controls
{
    public sealed class UsageInstruction : Div, IMandatoryClientIdPolicyContainer
    {
        /// <summary>
        /// An ID is required because WriteHtml embeds this.ID in the Init call.
        /// </summary>
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        public UsageInstruction(string instructionMarkDown)
        {
            this.Controls.Add(new MarkdownTextElement(instructionMarkDown));
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return this.GetSideBySideJavaScriptResource();
            foreach (var resource in base.GetClientResources())
                yield return resource;
        }
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Classes.Add("instruction");

            base.WriteHtml(writer);

            // The script is written after the div is closed, so the element it targets is already
            // in the document when the browser runs it.
            writer.WriteStartTag("script");
            writer.WriteAttribute("type", "text/javascript");
            writer.Write("UsageInstruction.Init('" + this.ID + "');");
            writer.WriteEndTag();
        }
    }

}

/*
 * Renders Markdown instruction text inside a div with the "instruction" class and follows it with
 * an inline script that calls UsageInstruction.Init with the div's ID. The explicit interface
 * member forces an ID to be issued, because the script needs one to find the element. The
 * side-by-side JavaScript resource supplies the client-side Init function.
 */
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    public sealed class UsageInstruction : Div, IMandatoryClientIdPolicyContainer
    {
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        public UsageInstruction(string instructionMarkDown)
        {
            this.Controls.Add(new MarkdownTextElement(instructionMarkDown));
        }

        protected override IEnumerable<ClientResources.ClientResource> GetClientResources()
        {
            yield return this.GetSideBySideJavaScriptResource();
        }
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The class is added at render time rather than in the constructor.
            this.Classes.Add("instruction");
            base.WriteHtml(writer);
            writer.WriteStartTag("script");
            writer.WriteAttribute("type", "text/javascript");
            // The ID is written into a quoted JavaScript string, so it identifies the element that
            // was just written by base.WriteHtml.
            writer.Write($"UsageInstruction.Init('{this.ID}');");
            writer.WriteEndTag();
        }
    }
}

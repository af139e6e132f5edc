/*
 * Renders a tooltip as a span with class "ahtooltip" that holds the encoded title and a nested
 * "tip" span holding the encoded description, styled only by its side-by-side stylesheet.
 */
using System.Collections.Generic;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls._ToPrivobexLib
{
    public sealed class AhToolTip : SimplePageControl
    {
        public AhToolTip()
        {
        }
        public AhToolTip(string title, string description)
        {
            this.Title = title;
            this.Description = description;
        }

        public string Title { get; set; }
        public string Description { get; set; }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return this.GetSideBySideStyleSheetResource();
        }
        /// <summary>
        /// The tip span is nested inside the outer span, tying it to the title in the markup. Both
        /// texts are HTML-encoded, so any markup in them is shown as text.
        /// </summary>
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("span");
            writer.WriteAttribute("class", "ahtooltip");
            writer.WriteEncodedText(this.Title);

            writer.WriteStartTag("span");
            writer.WriteAttribute("class", "tip");
            writer.WriteEncodedText(this.Description);
            writer.WriteEndTag();

            writer.WriteEndTag();
        }
    }
}

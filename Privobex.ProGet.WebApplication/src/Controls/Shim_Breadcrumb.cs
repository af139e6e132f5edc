/*
 * Renders a breadcrumb trail as an HTML list with class "breadcrumb-container". Every entry except
 * the last becomes a link, and the last becomes plain text. Entries come from constructor text/URL
 * tuples or from AddLink, kept in insertion order. Nothing renders when the list is empty or the
 * control is hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.ProGet.WebApplication.Controls
{
    public sealed class SHIM_Breadcrumb : Control
    {
        public SHIM_Breadcrumb()
        {
        }
        /// <summary>
        /// The cast makes this call the IEnumerable constructor instead of itself.
        /// </summary>
        public SHIM_Breadcrumb(params Tuple<string, string>[] textUrlPairs)
            : this((IEnumerable<Tuple<string, string>>)textUrlPairs)
        {
        }
        public SHIM_Breadcrumb(IEnumerable<Tuple<string, string>> textUrlPairs)
        {
            // A null sequence leaves the trail empty.
            if (textUrlPairs != null)
            {
                items.AddRange(textUrlPairs.Select(pair => new TextUrlPair { Text = pair.Item1, Url = pair.Item2 }));
            }
        }

        public bool HasItems
        {
            get { return items.Any(); }
        }

        private List<TextUrlPair> items = new List<TextUrlPair>();

        public void ClearLinks()
        {
            this.items.Clear();
        }
        public void AddLink(string text, string url)
        {
            this.items.Add(new TextUrlPair { Text = text, Url = url });
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // This guard matters because items.Last() throws on an empty list.
            if (!this.items.Any() || !this.Visible)
                return;

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "breadcrumb-container");
            writer.RenderBeginTag(HtmlTextWriterTag.Ul);

            // For example, three items give two links here; a single item gives none.
            foreach (var l in items.Take(items.Count - 1))
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Li);
                // The attribute must be added before RenderBeginTag so the anchor receives it.
                writer.AddAttribute(HtmlTextWriterAttribute.Href, l.Url);
                writer.RenderBeginTag(HtmlTextWriterTag.A);
                writer.WriteEncodedText(l.Text);
                writer.RenderEndTag();
                writer.RenderEndTag();
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Li);
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            // The last entry's Url is never written.
            writer.WriteEncodedText(items.Last().Text);
            writer.RenderEndTag();
            writer.RenderEndTag();

            writer.RenderEndTag();
        }

        private sealed class TextUrlPair
        {
            public string Text { get; set; }
            public string Url { get; set; }
        }
    }
}

/*
 * Renders a breadcrumb trail as a ul list in which every entry but the last becomes a link and the
 * last is plain text for the current page. Entries come from constructor tuples (Item1 is the
 * text, Item2 the URL) or from AddLink, and they render in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.ProGet.WebApplication.Controls
{
    public sealed class Breadcrumb : Control
    {
        /// <summary>
        /// Ordered entries; the last one is always rendered as the current page rather than as a
        /// link.
        /// </summary>
        private List<TextUrlPair> items = new List<TextUrlPair>();

        public Breadcrumb()
        {
        }
        public Breadcrumb(params Tuple<string, string>[] textUrlPairs)
            : this((IEnumerable<Tuple<string, string>>)textUrlPairs) { }
        public Breadcrumb(IEnumerable<Tuple<string, string>> textUrlPairs)
        {
            // A null sequence leaves the list empty, and an empty breadcrumb renders nothing.
            if (textUrlPairs != null)
            {
                this.items.AddRange(
                    from pair in textUrlPairs
                    select new TextUrlPair { Text = pair.Item1, Url = pair.Item2 }
                );
            }
        }

        public bool HasItems
        {
            get { return this.items.Any(); }
        }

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
            // Returning early on an empty list also guards the Last() call below, which would
            // throw on an empty sequence.
            if (!this.items.Any() || !this.Visible)
                return;

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "breadcrumb-container");
            writer.RenderBeginTag(HtmlTextWriterTag.Ul);

            // Takes Count - 1 entries, so three entries give two links; with a single entry the
            // loop runs zero times and only the span is written.
            foreach (var item in this.items.Take(this.items.Count - 1))
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Li);

                // Attributes must be queued before RenderBeginTag so the writer places them on the
                // a tag it opens next.
                writer.AddAttribute(HtmlTextWriterAttribute.Href, item.Url);
                writer.RenderBeginTag(HtmlTextWriterTag.A);

                writer.WriteEncodedText(item.Text);

                writer.RenderEndTag(); //A

                writer.RenderEndTag(); //Li
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Li);

            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.WriteEncodedText(this.items.Last().Text);
            writer.RenderEndTag(); //Span

            writer.RenderEndTag(); //Li
            writer.RenderEndTag(); //Ul
        }

        private sealed class TextUrlPair
        {
            public string Text { get; set; }
            public string Url { get; set; }
        }
    }
}

/*
 * Describes a link and turns it into a control: plain text when there is no href, a span with a
 * tooltip when only a title is set, a modal link, or an ordinary anchor.
 */
using System;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class Link
    {
        public string Text { get; set; }
        public string Href { get; set; }
        public bool Modal { get; set; }
        public string Title { get; set; }
        public object ToControl()
        {
            if (string.IsNullOrEmpty(this.Href))
            {
                if (string.IsNullOrEmpty(this.Title))
                {
                    // With neither an href nor a title, the text becomes a LiteralHtml, and a null
                    // Text yields empty output.
                    return new LiteralHtml(this.Text ?? string.Empty, true);
                }
                else
                {
                    return new Span(this.Text ?? string.Empty)
                    {
                        Attributes = { ["title"] = this.Title }
                    };
                }
            }
            else if (this.Modal)
            {
                // Modal is checked only when Href is set, and Title is ignored for both kinds of
                // link.
                return new ModalHyperLink(this.Href, this.Text);
            }
            else
            {
                return new A(this.Href, this.Text);
            }
        }
    }
}

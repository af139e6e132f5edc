/*
 * Builds a horizontal timeline. Timeline2 holds TimelineItem2 children, each a status icon plus a
 * title that may link or open a modal, followed by its own content. At pre-render the container
 * hides itself when it has no items; otherwise it gives each item an equal percentage width. A
 * horizontal rule is appended after the items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    [Undisclosed]
    public sealed class Timeline2 : Div
    {
        public Timeline2(params TimelineItem2[] timelineItems) : base(timelineItems) { this.Class = "timeline2"; }
        public Timeline2(IEnumerable<TimelineItem2> timelineItems) : base((object)timelineItems) { this.Class = "timeline2"; }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            this.Controls.Add(new Element("hr"));
        }

        /// <summary>
        /// Read from the child controls, so items added after construction are counted too.
        /// </summary>
        public IEnumerable<TimelineItem2> TimelineItems { get { return this.Controls.OfType<TimelineItem2>(); } }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            if (!this.TimelineItems.Any())
            {
                this.Visible = false;
                return;
            }

            // Integer division: 3 items get 33% each and 7 get 14%, so the total can fall short of
            // 100%; Style is appended to, not replaced.
            int width = 100 / this.TimelineItems.Count();
            foreach (var item in this.TimelineItems)
            {
                item.Style += string.Format("width: {0}%;", width);
            }
        }
    }

    [Undisclosed]
    public sealed class TimelineItem2 : Div
    {
        public TimelineItem2(params object[] content) : base(content) { this.Class = "timelineitem2"; this.Status = StatusType.NotApplicable; this.Enabled = true; }

        public StatusType Status { get; set; }
        public string Title { get; set; }
        public string Href { get; set; }
        public bool Enabled { get; set; }
        public bool OpenModal { get; set; }
        public int ModalWidth { get; set; }
        public int ModalHeight { get; set; }
        public bool Resizable { get; set; }
        public bool RefreshOnClose { get; set; }
        public string RedirectToOnClose { get; set; }
        public PartialRenderDirective UpdateOnClose { get; set; }

        protected override void CreateChildControls()
        {
            // The icon becomes a link only when the item is enabled and has an Href; otherwise it
            // is a plain span.
            Element imgContainer =
                (this.Enabled && this.Href != null)
                    ? (Element)new A(new StatusImg { Status = this.Status, Size = 32, Class = "timeline-img" }) { Href = this.Href }
                    : new Span(new StatusImg { Status = this.Status, Size = 32, Class = "timeline-img" });

            // AddAt 0 and then 1 put the icon and the title ahead of any content passed to the
            // constructor.
            this.Controls.AddAt(0, imgContainer);

            string onClick = null;
            // The modal onclick is built only when the item is enabled, has an Href and has
            // OpenModal set; it goes on both the icon and the title link.
            if (this.Enabled && this.OpenModal && this.Href != null)
            {
                onClick = ModalHyperLink.BuildOnClickAttribute(this.Href, this.ModalWidth, this.ModalHeight, this.Resizable, this.RefreshOnClose, this.RedirectToOnClose, this.UpdateOnClose);
            }
            if (onClick != null)
                imgContainer.Attributes["onclick"] = onClick;

            // A null Title is shown as empty text.
            Element titleArea =
                (this.Enabled && this.Href != null)
                    ? (Element)new A(this.Title ?? "") { Href = this.Href, Class = "timeline-title", Attributes = { { "onclick", onClick } } }
                    : new Span(this.Title ?? "") { Class = "timeline-title" };

            this.Controls.AddAt(1, titleArea);

            base.CreateChildControls();
        }
    }
}

/*
 * Draws a storage usage bar as one span whose CSS variables carry the raw used and maximum byte
 * counts, with a hover title and label text giving formatted sizes and the percentage. The color
 * argument adds "fixed" styling, plus "grey" for Grey; Dynamic adds neither.
 */
using System.Collections.Generic;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls._ToPrivobexLib
{
    public sealed class InlineStorageBar : SimplePageControl
    {
        private long usedBytes;
        private long maxBytes;
        private readonly Span span;
        private InlineStatusBarColor color;

        public InlineStorageBar(long usedBytes, long maxBytes, InlineStatusBarColor color = InlineStatusBarColor.Dynamic)
        {
            this.usedBytes = usedBytes;
            this.maxBytes = maxBytes;
            this.color = color;
            this.span = new Span();
        }

        /// <summary>
        /// The control accepts no child controls; everything it shows is built on the private span
        /// during WriteHtml.
        /// </summary>
        protected override SimpleControlCollection CreateControlCollection() => SimpleControlCollection.NoControls;
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return this.GetSideBySideStyleSheetResource();
            if (UserConfig.DarkMode)
                yield return this.GetSideBySideDarkModeStyleSheetResource();
            foreach (var resource in base.GetClientResources())
                yield return resource;
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The percentage uses floating-point division and the format "#0.#": 512 of 2048 bytes
            // gives 25, and 1 of 3 gives 33.3.
            string title = $"{WUtil.FormatSize(usedBytes)} / {WUtil.FormatSize(maxBytes)} ({(((double)usedBytes / maxBytes) * 100):#0.#}%)";

            this.span.Title = title;
            // The byte counts go in unformatted, so the stylesheet sees the same numbers the title
            // is computed from.
            this.span.Style = $"--value: {usedBytes}; --max: {maxBytes};";

            this.span.Classes.Add("statusbar");
            if (this.color != InlineStatusBarColor.Dynamic)
            {
                this.span.Classes.Add("fixed");
                if (this.color == InlineStatusBarColor.Grey)
                {
                    this.span.Classes.Add("grey");
                }
            }

            AhControls.Add(
                this.span.Controls,
                new Span() { Class = "statusbar-fill" },
                new Span(title) { Class = "statusbar-label" }
            );

            // A second fill and label pair is appended whose label also carries
            // "statusbar-label-over", with the same title text.
            AhControls.Add(
                this.span.Controls,
                new Span() { Class = "statusbar-fill" },
                new Span(title) { Class = "statusbar-label statusbar-label-over" }
            );

            this.span.WriteHtml(writer);
        }
    }
}

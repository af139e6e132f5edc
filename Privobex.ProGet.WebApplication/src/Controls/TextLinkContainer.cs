/*
 * Writes its child controls inline on one line separated by " | ". It skips page controls that are
 * hidden, and turns off writer formatting while doing so.
 */
using System.Linq;
using System.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal class TextLinkContainer : ActionButtonContainer
    {
        public TextLinkContainer()
        {
        }
        public TextLinkContainer(object content) : base(content)
        {
        }
        public TextLinkContainer(params object[] content) : base(content)
        {
        }

        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            bool wasDisabled = writer.DisableFormatting;

            try
            {
                // Formatting is off so that no line breaks or indentation are inserted between the
                // links. The finally block restores the previous setting even if a child throws.
                writer.DisableFormatting = true;

                // buttons always write opening a ending tags, so we need to filter out the hidden ones
                var visibleButtons = this.Controls.Where(c => !(c is SimplePageControl pageControl) || pageControl.Visible).ToList();

                if (visibleButtons.Count > 0)
                {
                    // Only the first link is written without a leading separator, so three visible
                    // children produce "A | B | C". With no visible children, nothing is written.
                    visibleButtons[0].WriteHtml(writer);
                    foreach (var button in visibleButtons.Skip(1))
                    {
                        writer.Write(" | ");
                        button.WriteHtml(writer);
                    }
                }
            }
            finally
            {
                writer.DisableFormatting = wasDisabled;
            }
        }
    }
}

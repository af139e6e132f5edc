using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls;

/// <summary>
/// Use this one instead of the no-class option so we tempoararily set the writer disable formatting and ensure
/// the pipe is there for hrefs.  This will let us get away from the old Label and LinkButton controls.
/// </summary>
/// <remarks>
/// This container writes any children in between "|" delimiters.
/// </remarks>
internal class TextLinkContainer : ActionButtonContainer
{
    public TextLinkContainer() : base()
    {
    }

    public TextLinkContainer(object content)
        : base(content)
    {
    }
    public TextLinkContainer(params object[] content)
        : base(content)
    {
    }

    protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
    {
        // The writer's earlier setting is restored in finally so rendering that follows is not
        // left unformatted, even if a child throws.
        bool innerFormat = writer.DisableFormatting;
        try
        {
            // Turning formatting off keeps the writer from inserting whitespace between links and
            // separators.
            writer.DisableFormatting = true;

            // Only SimplePageControl children can be hidden this way; other controls, such as docs
            // links, are always written.
            List<ISimpleControl> children = this.Controls.Where(c => !(c is SimplePageControl ctrl)
            || ctrl.Visible).ToList(); //HACK: Narrowing to just SimplePageControl because they are the lowest shared base class for controls that let us set .Visible.  Unfortunately, Privobex Doc Links are neither a SimplePageControl, nor an IVisibleControl.

            // No children writes nothing, and one child writes no separator; the pipe goes only
            // between neighbours, so three links come out as "a | b | c".
            if (children.Count > 0)
            {
                children[0].WriteHtml(writer);
                foreach (ISimpleControl control in children.Skip(1))
                {
                    writer.Write(" | ");
                    control.WriteHtml(writer);
                }
            }
        }
        finally
        {
            writer.DisableFormatting = innerFormat;
        }

    }
}

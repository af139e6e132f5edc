/*
 * A div whose real content is written only during a partial render. On a full page render it
 * writes LoadingContent and a script that calls AhWeb.PartialRender with its ID. InitializeAsync
 * and BeforeWriteHtmlAsync run their base work only in partial renders, matching the renders in
 * which the children are written. A positive RefreshInterval, stored as a data attribute, makes
 * the script repeat the partial render.
 */
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls;

public sealed class AjaxContentRenderer : Privobex.Web.Controls.Element
{
    public AjaxContentRenderer() : base( "div" )
    {
        // The emitted script refers to the element by ID, so every constructor forces an id.
        this.IsIdRequired = true;
    }
    public AjaxContentRenderer( object content ) : base( "div", content )
    {
        this.IsIdRequired = true;
    }
    public AjaxContentRenderer( params object[] content ) : base( "div", content )
    {
        this.IsIdRequired = true;
    }

    public ISimpleControl LoadingContent { get; set; } = new Privobex.Web.Controls.InfoBlock( "Loading..." )
    {
        BlockType = Privobex.Web.Controls.InfoBlockType.Information,
        Solid = false
    };
    public int RefreshInterval
    {
        // A missing or unparsable attribute reads as 0.
        get => AH.ParseInt( this.Attributes["data-ahrefresh-interval"] ) ?? 0;
        // Zero or a negative value removes the attribute, which disables refreshing; 5000 is
        // stored as "5000".
        set => this.Attributes["data-ahrefresh-interval"] = (value > 0) ? value.ToString() : null;
    }

    protected override Task InitializeAsync()
    {
        return this.Page.IsPartialRender()
           ? base.InitializeAsync()
           : Task.CompletedTask;
    }
    protected override Task BeforeWriteHtmlAsync()
    {
        return this.Page.IsPartialRender()
            ? base.BeforeWriteHtmlAsync()
            : Task.CompletedTask;
    }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (!this.Visible) return;

        base.WriteHtml(writer);

        // A null Page is treated like a partial render, so no script is written.
        if (this.Page?.IsPartialRender() ?? true) return;

        writer.Write("<script type=\"text/javascript\">$(function(){");
        writer.Write("AhWeb.PartialRender('" + this.ID + "');");
        if (this.RefreshInterval > 0)
        {
            writer.Write("function refresh() {");
            writer.Write("var el = document.getElementById('" + this.ID + "');");
            writer.Write("var redirect = el.getAttribute('data-ahredirect');");
            writer.Write("var interval = parseInt(el.getAttribute('data-ahrefresh-interval'));");
            writer.Write("if (redirect) window.location = redirect;");
            // The redirect and interval are read from the element on each pass, so a later render
            // can redirect the page or stop the loop. For example, 5000 re-renders about every
            // five seconds, because setTimeout counts milliseconds.
            writer.Write("else if (interval > 0) setTimeout(function(){ AhWeb.PartialRender(el); refresh(); }, interval);");
            writer.Write("} ");
            writer.Write("refresh();");
        }
        writer.Write("});</script>");
    }
    protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
    {
        if (this.Page?.IsPartialRender() ?? true)
        {
            base.WriteInnerHtml(writer);
        }
        else
        {
            // A null LoadingContent leaves the div empty until the partial render fills it.
            this.LoadingContent?.WriteHtml(writer);
        }
    }
}

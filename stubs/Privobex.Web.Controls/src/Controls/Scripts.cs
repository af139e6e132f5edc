// Stand-in for the maker's web framework: script blocks.
using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.Controls;

/// <summary>
/// A script element with the given code.
/// </summary>
public class JavascriptBlock(string script) : SimplePageControl
{
    public string Script { get; set; } = script;

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (!this.Visible)
            return;

        writer.WriteStartTag("script");
        writer.WriteAttribute("type", "text/javascript");
        writer.Write(this.Script);
        writer.WriteEndTag();
    }
}

/// <summary>
/// Calls a jQuery plugin on an element once the document is ready: $('#id').plugin();
/// </summary>
public class JQueryInvocation(SimplePageControl target, string pluginName) : SimplePageControl
{
    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        writer.Write("<script type=\"text/javascript\">$(function(){$(" + JavaScript.ToJson("#" + target.ID) + ")." + pluginName + "();});</script>");
    }
}


/// <summary>
/// A script run once the document is ready; the delegate writes its code.
/// </summary>
public class RenderJQueryDocReadyDelegator(Action<SlimHtmlTextWriter> write) : SimplePageControl
{
    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (!this.Visible)
            return;

        writer.Write("<script type=\"text/javascript\">$(function(){");
        write(writer);
        writer.Write("});</script>");
    }
}

/// <summary>
/// A script element whose code the delegate writes when the page renders.
/// </summary>
public class RenderClientScriptDelegator(Action<SlimHtmlTextWriter> write) : SimplePageControl
{
    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (!this.Visible)
            return;

        writer.Write("<script type=\"text/javascript\">");
        write(writer);
        writer.Write("</script>");
    }
}

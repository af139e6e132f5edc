/*
 * Registers the given delegate with the Ajax handler to obtain a URL. It then writes an element
 * holding LoadingContent and a jQuery script that loads that URL's response into the element,
 * optionally repeating on a timer. QueryStringArguments are encoded and appended to the URL. The
 * element id comes from the ID that the client-id policy assigns through the explicit interface
 * property.
 */
using System.Collections.Specialized;
using System.Web;
using Privobex.Web;

namespace Privobex.Web.Controls;

#pragma warning disable PRIVOBEX4020 // use Element() instead of whatever this is

public class AjaxDelegateRenderer : ISimpleControl, IMandatoryClientIdPolicyContainer
{
    /// <summary>
    /// Set once in a constructor and reused on every render.
    /// </summary>
    private string ajaxUrl;

    public AjaxDelegateRenderer( Action<AhHttpContext> processRequestDelegate )
    {
        this.ajaxUrl = Privobex.Web.Handlers.Ajax.GetUrl( processRequestDelegate );
    }
    public AjaxDelegateRenderer( Func<AhHttpContext, Task> processRequestAsyncDelegate )
    {
        this.ajaxUrl = Privobex.Web.Handlers.Ajax.GetUrl( processRequestAsyncDelegate );
    }

    public int RefreshInterval { get; set; }
    public string ElementName { get; set; } = "div";
    public virtual NameValueCollection QueryStringArguments { get; } = new();
    string IMandatoryClientIdPolicyContainer.ID { get; set; }
    bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;
    public ISimpleControl LoadingContent { get; set; } = new Privobex.Web.Controls.InfoBlock( "Loading..." )
    {
        BlockType = Privobex.Web.Controls.InfoBlockType.Information,
        Solid = false
    };
    public bool ShowLoadingContentOnRefresh { get; set; } = true;

    void ISimpleControl.WriteHtml( SlimHtmlTextWriter writer )
    {
        var argBuilder = new System.Text.StringBuilder();
        // The null-conditional check matters because a subclass may override this property.
        if (this.QueryStringArguments?.Count > 0)
        {
            char seperator = '?';
            foreach (var argKey in this.QueryStringArguments.AllKeys)
            {
                // The first pair takes '?' and later pairs take '&'. For example, a=1 and b="x y"
                // produce "?a=1&b=x+y".
                argBuilder.Append($"{seperator}{HttpUtility.UrlEncode(argKey)}={HttpUtility.UrlEncode(this.QueryStringArguments[argKey])}");
                seperator = '&';
            }
        }

        var elementId = ((IMandatoryClientIdPolicyContainer)this).ID;
        writer.Write($"<{this.ElementName} id=\"{elementId}\">");
        this.LoadingContent?.WriteHtml(writer);
        writer.Write("</" + this.ElementName + ">");
        writer.Write("<script type=\"text/javascript\">$(function(){");

        // Captures the loading markup once, before any load replaces it, so later refreshes can
        // restore it.
        writer.Write("var h = $('#{0}').html();", elementId);

        writer.Write("var fn = function(){");
        // When RefreshInterval is above 0, the load completion callback schedules fn again after
        // that many milliseconds, so each refresh starts only after the previous response. When
        // ShowLoadingContentOnRefresh is false, the old content stays visible until the new
        // content replaces it.
        writer.Write("$('#{0}')" + (this.ShowLoadingContentOnRefresh ? ".html(h)" : "" ) + ".load('{1}', [], {2});", elementId, this.ajaxUrl + argBuilder, (this.RefreshInterval > 0) ? "function(){ setTimeout(fn," + this.RefreshInterval.ToString() + ");}" : "null");
        writer.Write("}; fn();");

        writer.Write("});</script>");
    }
}

/*
 * Wraps its children in a live-help-container div, then emits a script that loads live help once
 * the page is ready.
 */
using System;
using System.Web.UI;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class LiveHelpContainer : Control
    {
        protected override void RenderChildren(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"live-help-container\">");
            base.RenderChildren(writer);
            writer.Write("</div>");

            writer.Write("<script type=\"text/javascript\">");
            writer.Write("$(function(){");
            // The tag is split into '<scri'+'pt' and '</scr'+'ipt>' so the literal never contains
            // a closing script tag, which would end the enclosing script element early.
            writer.Write("$('body').append('<scri'+'pt type=\"text/javascript\" src=\"{0}\"></scr'+'ipt>');", ProGetConfig.IntegrationUrl.TrimEnd('/') + "/live-help/" + ProGetConfig.LicenseKey);
            writer.Write("});");
            writer.Write("</script>");
        }
    }
}

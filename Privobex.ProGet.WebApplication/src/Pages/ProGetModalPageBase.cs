using System.Web.UI;

namespace Privobex.ProGet.WebApplication.Pages
{
    /// <summary>
    /// Base for pages shown inside a framed dialog; they have no navigation link and no live help.
    /// </summary>
    internal abstract class ProGetModalPageBase : ProGetPageBase
    {
        private bool renderWindowClosed = false;
        private bool triggerRefresh = true;

        protected ProGetModalPageBase()
        {
        }

        public sealed override ApplicationNavigationLinkRefs ApplicationNavigationLink
        {
            get { return ApplicationNavigationLinkRefs.None; }
        }

        protected sealed override bool RenderLiveHelp
        {
            get { return false; }
        }

        /// <summary>
        /// Closing without an argument never asks the opener to refresh.
        /// </summary>
        protected void CloseModalWindow()
        {
            this.renderWindowClosed = true;
            this.triggerRefresh = false;
        }

        protected void CloseModalWindow(bool triggerRefresh)
        {
            this.renderWindowClosed = true;
            this.triggerRefresh = triggerRefresh;
        }

        /// <summary>
        /// Once a close is requested, the normal page is replaced by a stub whose onload raises
        /// dialogclose on the parent's iframe and then removes that iframe.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            if (this.renderWindowClosed)
            {
                // ToLower turns the bool into true or false so the injected value is a valid
                // script literal.
                writer.Write(
@"<!DOCTYPE html>
<html>
    <head>
        <title>Please Close</title>
    </head>
    <body onload=""if(parent.jQuery &amp;&amp; parent.jQuery.fn.inedojq_frameddialog) parent.jQuery('iframe[name=\'' + window.name + '\']').trigger('dialogclose',{refreshOnClose:" + this.triggerRefresh.ToString().ToLower() + @"}).attr('src','about:blank').remove(); "">
        <p>This dialog may be closed.</p>
    </body>
</html>"
                );
            }
            else
            {
                base.Render(writer);
            }
        }
    }
}

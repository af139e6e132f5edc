/*
 * Shows a modal page, open only to users allowed to manage extensions, telling the administrator
 * that the ProGet docker container must be restarted by hand to finish an extension install. It
 * gives an example restart command and a close button. Building the page also sets
 * WUtil.ShowDockerRestartMessage.
 */
using System.Web.UI;
using Privobex.Diagnostics;
using Privobex.Extensions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using PF = Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions
{
    [PF.PageTitle("Restart Needed")]
    [PF.ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    [PF.CanonicalUrl("/administration/extensions/install/restart")]
    [SecuredTaskRequired(ProGetSecuredTask.ExtensionsManage)]
    internal sealed class ExtensionsInstalledPage : ProGetSimplePageBase
    {
        /// <summary>
        /// Takes no arguments, so the URL is the same on every call.
        /// </summary>
        public static string BuildUrl()
        {
          return HttpArgumentProvider.BuildUrl<ExtensionsInstalledPage>();
        }

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Info,
                    new P("Manual container restart required.")
                ),
                new P("To complete the extension installation, you must manually restart the ProGet docker container. The easiest way to do this is using the docker restart command. For example:"),
                new Pre("docker restart proget"),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );

            // This is set each time the controls are built, and nothing on this page clears it.
            WUtil.ShowDockerRestartMessage = true;

        }
    }
}

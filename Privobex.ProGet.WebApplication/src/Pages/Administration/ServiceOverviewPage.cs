/*
 * Builds a modal administration page that reports the state of the ProGet service on the machine
 * serving the request. It reads the service status once and adds three message boxes plus a close
 * button. The boxes' visibility conditions exclude one another, so exactly one shows: running, not
 * running, or an error while checking. Access requires the task that manages global configuration.
 */
using System;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration
{
    [ModalPage]
    [PageTitle("ProGet Service Overview")]
    [CanonicalUrl("/administration/service")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageGlobalConfiguration)]
    internal sealed class ServiceOverviewPage : ProGetSimplePageBase
    {
        public static string BuildUrl() => BuildUrl<ServiceOverviewPage>();

        protected override void CreateChildControls()
        {
            // A single status read feeds all three visibility tests, so they judge the same
            // snapshot.
            var serviceInfo = WUtil.Service.GetStatus();

            // Non-null error text hides the first two boxes and shows only the third. Otherwise
            // the Running status picks between the information box and the warning, which shows a
            // command of the form sc \\<machine> start <service> built from the current machine
            // and service names.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, new P("The ProGet Service (" + WUtil.Service.ServiceName + ") is currently running on this server (" + Environment.MachineName + ").")) { Visible = ((serviceInfo.Status == ExtendedServiceStatus.Running) && (serviceInfo.ErrorText == null))},
                new InfoBox(
                    InfoBoxType.Warning,
                    new P("The ProGet Service (" + WUtil.Service.ServiceName + ") is not running on this server (" + Environment.MachineName + "). Its current status is " + serviceInfo.Status.ToString() + "."),
                    new P("Please log-in to this server and start the service; you can also try running following command from your Windows-based workstation to start the service remotely."),
                    new Element("code") { Class = "console", InnerText = @"sc \\" + Environment.MachineName + " start " + WUtil.Service.ServiceName }
                ) {Visible = ((serviceInfo.Status != ExtendedServiceStatus.Running) && (serviceInfo.ErrorText == null)) },
                new InfoBox(InfoBoxType.Warning,
                    new P("An unexpected error occurred while checking the status of the ProGet Service (" + WUtil.Service.ServiceName + ") on this server (" + Environment.MachineName + ")."),
                    new Element("p") { InnerText = serviceInfo.ErrorText ?? string.Empty, Style = "margin:20px;" },
                    new P("Please log in to this server to correct this or contact Privobex support.")
                ) { Visible = serviceInfo.ErrorText != null },

                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}

/*
 * Shows a modal form for only the failover heartbeat and stale timer in ProGetConfig.Service. Both
 * boxes are filled with the current values as text. The Save postback parses them, stores the
 * results and closes the modal.
 */
using System;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ClusterManagement
{
    [PageTitle("Configure Failover")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ManageConfiguration)]
    [CanonicalUrl("/administration/cluster/configure-failover")]
    internal sealed class ConfigureFailOver : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ConfigureFailOver>();
        }

        protected override void CreateChildControls()
        {
            var txtStaleMinutes = new AhTextInput
            {
                Value = ProGetConfig.Service.FailoverStaleTimer.ToString(),
                Type = ValidationType.INT32
            };

            var txtHeartbeat = new AhTextInput
            {
                Value = ProGetConfig.Service.FailoverHeartbeat.ToString(),
                Type = ValidationType.INT32
            };

            var saveButton = new PostBackButtonLink("Save Configuration", () =>
            {
                // Whenever AH.ParseInt yields null, the ?? writes a fixed fallback instead of
                // keeping the old value: 5 for the stale timer here, and 30 for the heartbeat on
                // the next line.
                ProGetConfig.Service.FailoverStaleTimer = AH.ParseInt(txtStaleMinutes.Value) ?? 5;
                ProGetConfig.Service.FailoverHeartbeat = AH.ParseInt(txtHeartbeat.Value) ?? 30;

                CloseModalWindow(true);
            });

            // The help text is passed as two string arguments that read as one continuous passage.
            // The button container puts the close link before the save button.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Info, "When High Availability mode is enabled, if the primary service node doesn't register a heartbeat after so many minutes, another service node ",
                "will take its place. You can change the default of 30 seconds / 5 minutes if you find failovers occurring too frequently. Lower than these values is not recommended."),
                new SlimFormField("Heartbeat (seconds):", txtHeartbeat),
                new SlimFormField("Stale timer (minutes):", txtStaleMinutes),
                new ActionButtonContainer(new CloseModalButtonLink(), saveButton)
            );
        }
    }
}

/*
 * Edits only the failover heartbeat and stale timer in a modal. The inputs start with the current
 * stored numbers, defaults included, and have no placeholders. The Save postback parses each field
 * and falls back to 5 minutes and 30 seconds when parsing gives no number, then closes the modal.
 */
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ClusterManagement;

[ModalPage]
[PageTitle("Configure Failover")]
[SecuredTaskRequired(ProGetSecuredTask.ManageService)]
[CanonicalUrl("/administration/cluster/configure-failover")]
internal sealed class ConfigureFailOver : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureFailOver>();

    protected override void CreateChildControls()
    {
        // Unlike ConfigureClusterPage, a default value appears as its number rather than as an
        // empty field.
        var txtStaleMinutes = new AhTextInput
        {
            Value = ProGetConfig.Service.FailoverStaleTimer.ToString(),
            Type = ValidationType.Integer
        };
        var txtHeartbeat = new AhTextInput
        {
            Value = ProGetConfig.Service.FailoverHeartbeat.ToString(),
            Type = ValidationType.Integer
        };

        var save = new PostBackButtonLink("Save Configuration", () =>
        {
            // If ParseInt returns null, the defaults 5 and 30 are stored. So a field that cannot
            // be read resets the setting, whereas ConfigureClusterPage keeps the old value for an
            // empty field.
            ProGetConfig.Service.FailoverStaleTimer = txtStaleMinutes.Value.ParseInt() ?? 5;
            ProGetConfig.Service.FailoverHeartbeat = txtHeartbeat.Value.ParseInt() ?? 30;

            this.CloseModalWindow(true);
        });

        // The close button comes before Save in the button container.
        this.MainContent.Add(
            new InfoBox(
                    InfoBoxType.Information,
                    "When High Availability mode is enabled, if the primary service node doesn't register a heartbeat after so many minutes, another service node ",
                    "will take its place. You can change the default of 30 seconds / 5 minutes if you find failovers occurring too frequently. Lower than these values is not recommended."),
                new SlimFormField("Heartbeat (seconds):", txtHeartbeat),
                new SlimFormField("Stale timer (minutes):", txtStaleMinutes),
                new ActionButtonContainer(new CloseModalButtonLink(), save)
            );
    }
}

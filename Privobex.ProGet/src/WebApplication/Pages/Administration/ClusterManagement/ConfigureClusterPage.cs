/*
 * Edits the cluster settings in a modal: high-availability mode, automatic deletion of stale
 * server records, the heartbeat interval and the stale timer. Each input is filled from
 * ProGetConfig.Service when the page is built. The Save postback writes the values back and closes
 * the modal. Both checkbox settings depend on LicensingInformation.IsEnterpriseEdition: editions
 * without it see disabled, unbound copies of the checkboxes, and a save there writes false for
 * both flags.
 */
using Privobex.ProGet.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ClusterManagement;

[PageTitle("Configure ProGet Cluster")]
[ModalPage, SecuredTaskRequired(ProGetSecuredTask.ManageService)]
[CanonicalUrl("/administration/cluster/configure")]
internal sealed class ConfigureClusterPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureClusterPage>();

    protected override void CreateChildControls()
    {
        // A stored value equal to the default text "5" is blanked through NullIf, so the
        // placeholder shows the default instead. A stored 10 appears as "10".
        var txtStaleMinutes = new AhTextInput
        {
            Value = ProGetConfig.Service.FailoverStaleTimer.ToString().NullIf("5"),
            Placeholder = "Default (5 minutes)",
            Type = ValidationType.Integer
        };
        // Works the same way as the stale timer, but the default text is "30".
        var txtHeartbeat = new AhTextInput
        {
            Value = ProGetConfig.Service.FailoverHeartbeat.ToString().NullIf("30"),
            Placeholder = "Default (30 seconds)",
            Type = ValidationType.Integer
        };
        var chkEnableHA = new AhCheckboxInput
        {
            LabelText = "Enable High-Availability (Automatic Fail-over)",
            Checked = ProGetConfig.Service.HighAvailabilityMode
        };
        var chkAutoDeleteStale = new AhCheckboxInput
        {
            LabelText = "Automatically delete stale server records (recommended for dynamic/scaling clusters)",
            Checked = ProGetConfig.Service.AutomaticallyDeleteStaleServerRecords
        };

        // The handler reads the inputs' posted values, not the values they were built with.
        var save = new PostBackButtonLink("Save Configuration", () =>
        {
            // An empty field leaves the stored setting unchanged, so clearing a field does not
            // restore the default. Non-empty text goes through int.Parse.
            if (!string.IsNullOrEmpty(txtStaleMinutes.Value))
                ProGetConfig.Service.FailoverStaleTimer = int.Parse(txtStaleMinutes.Value);

            if (!string.IsNullOrEmpty(txtHeartbeat.Value))
                ProGetConfig.Service.FailoverHeartbeat = int.Parse(txtHeartbeat.Value);

            // The edition check is part of the value written. Without the enterprise edition, both
            // flags are saved as false even if a checkbox was checked.
            ProGetConfig.Service.HighAvailabilityMode = LicensingInformation.IsEnterpriseEdition && chkEnableHA.Checked;
            ProGetConfig.Service.AutomaticallyDeleteStaleServerRecords = LicensingInformation.IsEnterpriseEdition && chkAutoDeleteStale.Checked;

            this.CloseModalWindow(true);
        });
            

        // The first field holds the bound checkboxes and is visible only for the enterprise
        // edition. The heartbeat and stale-timer fields below are tagged with the "Advanced"
        // category.
        this.MainContent.Add(
            new SlimFormField("Configuration:",
                new Div(chkEnableHA),
                new Div(chkAutoDeleteStale))
            {
                Visible = LicensingInformation.IsEnterpriseEdition
            },
            new SlimFormField("Configuration:",
                new Div(new AhCheckboxInput("Enable High-Availability (Automatic Fail-over)") { Attributes = { { "Disabled", "Disabled" } } }),
                new Div(new AhCheckboxInput("Automatically delete stale server records (recommended for dynamic/scaling clusters)") { Attributes = { { "Disabled", "Disabled" } } }))
            {
                // Display-only checkboxes with the Disabled attribute. They are not read by the
                // save handler.
                Visible = !LicensingInformation.IsEnterpriseEdition
            },
            new Hideable(
                new Div(
                    new Div(
                        new InfoBox(
                            InfoBoxType.Information,
                            new P("When High Availability mode is enabled, if the primary service node doesn't register a heartbeat after so many minutes, another service node ",
                            "will take its place. You can change the default of 30 seconds / 5 minutes if you find failovers occurring too frequently. Lower than these values is not recommended.") ))
                    { Class = "slim-form-field", Style = "margin:0; padding:0", Attributes = { { "data-category", "Advanced" } } },
                    new SlimFormField("Heartbeat (seconds):", txtHeartbeat) { Category = "Advanced" },
                    new SlimFormField("Stale timer (minutes):", txtStaleMinutes) { Category = "Advanced" }
                )
            ),
            new ActionButtonContainer(save, new CloseModalButtonLink())
        );
    }
}

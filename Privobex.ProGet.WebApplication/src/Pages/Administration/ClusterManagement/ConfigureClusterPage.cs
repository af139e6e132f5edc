/*
 * Builds a modal form that edits the cluster's service settings in ProGetConfig.Service:
 * high-availability mode, automatic deletion of stale server records, heartbeat, stale timer and
 * messenger port. CreateChildControls fills each input from the current config. The Save postback
 * writes the values back, refreshes the messenger client when it is an
 * AggregateServiceMessengerClient, and closes the modal. The two checkboxes take effect only on
 * the Enterprise edition; other editions see disabled copies and always store false. The numeric
 * inputs sit inside a Hideable under the Advanced category.
 */
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ClusterManagement
{
    [PageTitle("Configure ProGet Cluster")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ManageConfiguration)]
    [CanonicalUrl("/administration/cluster/configure")]
    internal sealed class ConfigureClusterPage : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ConfigureClusterPage>();
        }

        protected override void CreateChildControls()
        {
            // The inputs are locals captured by the Save lambda, which reads their Value back on
            // postback.
            var txtStaleMinutes = new AhTextInput
            {
                Value = AH.NullIf(ProGetConfig.Service.FailoverStaleTimer.ToString(), "30"),
                Placeholder = "Default (30 seconds)",
                Type = ValidationType.INT32
            };

            var txtHeartbeat = new AhTextInput
            {
                Value = AH.NullIf(ProGetConfig.Service.FailoverHeartbeat.ToString(), "5"),
                Placeholder = "Default (5 minutes)",
                Type = ValidationType.INT32
            };

            var txtMessengerPort = new AhTextInput
            {
                Value = AH.NullIf(ProGetConfig.Service.MessengerPort.ToString(), "33237"),
                Placeholder = "Default (TCP port 33237)",
                Type = ValidationType.INT32
            };

            // Both checkboxes start from the current config even on non-Enterprise editions, where
            // this pair is hidden.
            var chkEnableHA = new AhCheckboxInput
            {
                LabelText = "Enable High-Availability (Automatic Fail-over)",
                Checked = ProGetConfig.Service.HighAvailabilityMode
            };


            var chkAutoDeleteStale = new AhCheckboxInput
            {
                LabelText = "Automatically delete stale server records (recommended for dynamic/scaling clusters)",
                Checked = ProGetConfig.Service.AutomaticallyDeleteStaleServerRecords,
            };

            var saveButton = new PostBackButtonLink("Save Configuration", async () =>
            {
                // Each numeric box is written only when it is non-empty, so an empty box keeps the
                // current config value. For example, clearing the port box leaves MessengerPort as
                // it was.
                if (!string.IsNullOrEmpty(txtStaleMinutes.Value))
                    ProGetConfig.Service.FailoverStaleTimer = int.Parse(txtStaleMinutes.Value);
                if (!string.IsNullOrEmpty(txtHeartbeat.Value))
                    ProGetConfig.Service.FailoverHeartbeat = int.Parse(txtHeartbeat.Value);
                if (!string.IsNullOrEmpty(txtMessengerPort.Value))
                    ProGetConfig.Service.MessengerPort = int.Parse(txtMessengerPort.Value);

                // Both flags are ANDed with the Enterprise check, so on other editions they are
                // saved as false whatever the checkbox state.
                ProGetConfig.Service.HighAvailabilityMode = Licensing.LicensingInformation.IsEnterpriseEdition && chkEnableHA.Checked;
                ProGetConfig.Service.AutomaticallyDeleteStaleServerRecords = Licensing.LicensingInformation.IsEnterpriseEdition && chkAutoDeleteStale.Checked;

                // Only an AggregateServiceMessengerClient is updated, and it is awaited before
                // CloseModalWindow runs. Any other messenger type is left as is.
                if (ProGetServiceMessenger.Messenger is AggregateServiceMessengerClient client)
                    await client.UpdateAsync();

                CloseModalWindow(true);
            });

            // The InfoBox div below takes the slim-form-field class and a data-category of
            // Advanced, so it carries the same Advanced category as the three SlimFormFields after
            // it.
            this.MainContent.Add(
                new SlimFormField(
                    "Configuration:",
                    new SimpleHtml.Div(chkEnableHA),
                    new SimpleHtml.Div(chkAutoDeleteStale)
                )
                { 
                    Visible = Licensing.LicensingInformation.IsEnterpriseEdition,
                },
                new SlimFormField(
                    "Configuration:",
                    [
                        new SimpleHtml.Div(new AhCheckboxInput("Enable High-Availability (Automatic Fail-over)") { Attributes = { { "Disabled", "Disabled" } } }),
                        new SimpleHtml.Div(new AhCheckboxInput("Automatically delete stale server records (recommended for dynamic/scaling clusters)") { Attributes = { { "Disabled", "Disabled" } } })
                    ]
                )
                {
                    // Exactly one of the two Configuration fields is visible, chosen by edition.
                    // This one holds fresh disabled checkboxes, so nothing a user does here
                    // reaches the Save handler.
                    Visible = !Licensing.LicensingInformation.IsEnterpriseEdition,
                },
                new Hideable(
                    new SimpleHtml.Div(
                        new SimpleHtml.Div(
                            new InfoBox(InfoBoxType.Info, [
                                new SimpleHtml.P(
                            "When High Availability mode is enabled, if the primary service node doesn't register a heartbeat after so many minutes, another service node ",
                            "will take its place. You can change the default of 30 seconds / 5 minutes if you find failovers occurring too frequently. Lower than these values is not recommended."
                            ),
                                new SimpleHtml.P("The messenger port is used to allow web nodes to connect to various service nodes, and should be open on all servers in the cluster.")
                            ])
                        ) { Class = "slim-form-field", Style = "margin:0; padding:0", Attributes = { { "data-category", "Advanced" } } },
                    new SlimFormField("Heartbeat (seconds):", txtHeartbeat) { Category = "Advanced" },
                    new SlimFormField("Stale timer (minutes):", txtStaleMinutes) { Category = "Advanced" },
                    new SlimFormField("Messenger port:", txtMessengerPort) { Category = "Advanced" }
                    )
                ),
                new ActionButtonContainer(saveButton, new CloseModalButtonLink())
            );
        }
    }
}

/*
 * Shows a modal form for adding a cluster node record by hand, with server name, IP address,
 * platform and node type. Its postback handler builds a ClusterNodeConfiguration mostly copied
 * from ClusterNodeConfiguration.Current and replaces some values with the typed inputs. It then
 * stores the configuration as persisted-object XML through DB.ClusterNodes_CreateOrUpdate, closes
 * the modal and refreshes the page that opened it.
 */
using System;
using Privobex.ProGet.ClusterManagement;
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ClusterManagement
{
    [PageTitle("Manually Add Node")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ManageCluster)]
    [CanonicalUrl("/administration/cluster/add-node")]
    internal sealed class AddManualNode : ProGetSimplePage
    {
        /// <summary>
        /// The page has no query-string arguments, so the URL comes only from the page type.
        /// </summary>
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<AddManualNode>();
        }

        protected override void CreateChildControls()
        {
            // Server name is required. ServerValidate rejects only a value equal to
            // Environment.MachineName, the machine running this page, and returns true otherwise.
            // The check uses case-sensitive string ==, so on a machine named WEB01 the value
            // "WEB01" fails while "web01" passes.
            var txtServerName = new AhTextInput()
            {
                Required = true,
                Placeholder = "e.g. FAKESV1",
                ServerValidate = (v) => v == Environment.MachineName ? new ValidationResults(false, "Cannot register current server name") : true
            };

            var txtIpAddress = new AhTextInput()
            {
                Placeholder = "127.0.0.1"
            };

            var txtPlatform = new AhTextInput()
            {
                Placeholder = Environment.OSVersion.ToString()
            };

            // The stored node type is the option value, the single letter "W" or "S", not its
            // display text.
            var ddlNodeType = new Select(
                new Option(value: "W", text: "Web"),
                new Option(value: "S", text: "Service")
            );

            // Both checkboxes start checked, which keeps the copied version and encrypted value
            // equal to the current server's.
            var chkValidVersion = new AhCheckboxInput("Valid version")
            {
                Checked = true,
            };
            var chkValidAes = new AhCheckboxInput("AES key consistent")
            {
                Checked = true,
            };

            // This lambda runs only on the postback of the Register Node button, after the inputs
            // have taken their posted values.
            var linkRegisterNode = new PostBackButtonLink("Register Node", () =>
            {
                var serverName = txtServerName.Value;
                var nodeType = ddlNodeType.SelectedValue;

                var configuration = new ClusterNodeConfiguration();
                configuration.ApplicationVersion = chkValidVersion.Checked ? ClusterNodeConfiguration.Current.ApplicationVersion : "1.0.0.0";
                // Extensions always come from the current server, because the form has no input
                // for them.
                configuration.InstalledExtensions = ClusterNodeConfiguration.Current.InstalledExtensions;
                configuration.IpAddresses = string.IsNullOrEmpty(txtIpAddress.Value) ? ClusterNodeConfiguration.Current.IpAddresses : new[] { txtIpAddress.Value };
                configuration.Platform = AH.CoalesceString(txtPlatform.Value, ClusterNodeConfiguration.Current.Platform);
                // When checked, the current AesEncryptedValue is copied. Otherwise the literal
                // shown is stored as it stands.
                configuration.AesEncryptedValue = chkValidAes.Checked ? ClusterNodeConfiguration.Current.AesEncryptedValue : "uninclused";

                // The configuration is saved as XML produced by
                // Persistence.SerializeToPersistedObjectXml, alongside the name and the type
                // letter.
                var serverId = DB.ClusterNodes_CreateOrUpdate(serverName, nodeType, Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(configuration));

                this.CloseModalWindow(refreshParent: true);
            });

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    "ProGet automatically registers nodes when a component (Web, Service) is started so you can see the health of your ProGet Cluster. Manually adding will show you what a cluster might look like if multiple nodes were registered."
                ),
                new SlimFormField("Server name:", txtServerName),
                new SlimFormField("IP Address:", txtIpAddress),
                new SlimFormField("Platform:", txtPlatform),
                new SlimFormField("Node type:", ddlNodeType),
                new ActionButtonContainer(
                    new CloseModalButtonLink(),
                    linkRegisterNode
                )
            );
        }
    }
}

/*
 * Shows a modal for overriding one node's messenger endpoint address, with the node chosen by the
 * ClusterNodeId query-string argument. CreateChildControls looks the node up in
 * DB.ClusterNodes_GetNodes("S") and returns a 404 if it is absent. It then pre-fills the address
 * box and validates it on the server. Save writes the trimmed value for that node, while Reconnect
 * only closes the modal.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ClusterManagement
{
    using Web = Privobex.Web;

    [ModalPage]
    [PageTitle("Configure Node Messenger Endpoint")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageConfiguration)]
    [CanonicalUrl("/administration/cluster/configure-node-messenger-endpoint")]
    internal sealed class ConfigureNodeMessengerEndpointPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int ClusterNodeId { get; set; }

        public static string BuildUrl(int clusterNodeId)
        {
            return HttpArgumentProvider.BuildUrl<ConfigureNodeMessengerEndpointPage>(Arg(nameof(ClusterNodeId), clusterNodeId));
        }


        protected override void CreateChildControls()
        {
            // FirstOrDefault returns null for an id not in that list, and the ?? throw turns that
            // into a 404.
            var record = DB.ClusterNodes_GetNodes("S").FirstOrDefault(n => n.ClusterNode_Id == this.ClusterNodeId)
                ?? throw new Web.HttpException(404, "Cluster node not found.");

            // The box starts with the node's stored address. The placeholder shows when that
            // address is empty.
            var txtEndpointAddress = new AhTextInput
            {
                Value = record.MessengerEndpointAddress_Text,
                Placeholder = "use global configuration",
                ServerValidate = val =>
                {
                    // Blank or whitespace-only input passes, since an empty address means the node
                    // uses the global configuration, as the placeholder says.
                    if (string.IsNullOrWhiteSpace(val))
                        return true;

                    if (!Regex.IsMatch(val, "^tcp://(.+):(\\d+)$"))
                        return new ValidationResults(false, "The endpoint address must be in the format of \"tcp://<HOSTNAME>:<PORT>\"");

                    return true;
                }
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new SimpleHtml.P("Changing the messenger endpoint address for a node will override any global configuration. You may need to restart the service node after changing this value for it to take effect.")
                ),
                new SlimFormField("Messenger endpoint address:", txtEndpointAddress),
                new ActionButtonContainer
                (
                    new LeftAlignedButtonContainer(
                        new PostBackButtonLink("Reconnect Service Messenger", async () =>
                        {
                            // Reconnect never saves the text box, so an edited address is
                            // discarded by this button.
                            this.CloseModalWindow(true);
                        })
                        {
                            Color = ButtonColor.Blue,
                            Solid = true,
                        }
                    ),
                    new PostBackButtonLink("Save", async () =>
                    {
                        // Trimmed input is coalesced, so whitespace-only input is stored as null
                        // (the global setting) rather than as an empty string.
                        DB.ClusterNodes_SetMessengerEndpoint(this.ClusterNodeId, AH.CoalesceString(txtEndpointAddress.Value.Trim()));
                        
                        this.CloseModalWindow(true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

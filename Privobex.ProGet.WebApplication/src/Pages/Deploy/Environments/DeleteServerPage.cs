/*
 * Renders a modal confirmation page for deleting one server, found by the ServerId query string
 * value that BuildUrl writes. The server is loaded so the warning can show its name. The delete
 * procedure runs only when the confirm button posts back, and then the modal closes.
 */
using System.Linq;
using System.Web;
using System.Web.UI;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Environments
{
    [SecuredTaskRequired(SecuredTask.Admin_ManageServers)]
    [PageTitle("Delete Server")]
    [CanonicalUrl("/delete-server")]
    [ModalPage]
    internal sealed class DeleteServerPage : ProGetPageBase
    {
        public static string BuildUrl(int serverId)
        {
            return PageBase.BuildBaseUrl<DeleteServerPage>(PageBase.Arg("ServerId", serverId));
        }

        [QueryStringArgument]
        public int ServerId { get; set; }

        protected override void CreateChildControls()
        {
            // First throws when no server matches the id, so the page fails before any button is
            // shown.
            var server = StoredProcs.Servers_GetServer(ServerId).Execute().Servers.First();

            var button = new PostBackButtonLink {InnerText = "Yes, Delete Server"};
            // The handler uses ServerId, not the loaded row, and closes the modal only after the
            // delete returns without throwing.
            button.Click += (s, e) =>
            {
                StoredProcs.Servers_DeleteServer(ServerId).Execute();
                CloseModalWindow();
            };

            // Server_Name is HTML-encoded since it goes into InnerHtml alongside literal markup.
            this.MainContent.Add
            (
                new InfoBox
                (
                    InfoBox.InfoBoxTypes.Warning,
                    new P
                    {
                        InnerHtml = string.Format("Are you sure you want to delete the server <b>{0}</b>? <br /><br /> This cannot be undone.", HttpUtility.HtmlEncode(server.Server_Name))
                    }
                ),
                new ActionButtonContainer(button, new CloseModalButtonLink())
            );
        }
    }
}

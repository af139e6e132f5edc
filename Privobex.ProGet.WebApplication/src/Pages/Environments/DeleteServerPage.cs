/*
 * Asks for confirmation before deleting the server given by the ServerId query argument. The
 * server record is read only to show its name. The delete stored procedure runs only from the
 * confirm button's postback, after which the modal closes.
 */
using System.Linq;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Environments
{
    [PageTitle("Delete Server")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageServers)]
    [CanonicalUrl("/delete-server")]
    [ModalPage]
    internal sealed class DeleteServerPage : ProGetPageBase
    {
        public override ResourceVersion TargetClientResourceVersion => PrivobexLibCR.Versions.jq171;

        public static string BuildUrl(int serverId)
        {
            // The ServerId key must match the property below, which is filled from the query
            // string.
            return PageBase.BuildBaseUrl<DeleteServerPage>(new System.Collections.Generic.KeyValuePair<string, object>("ServerId", serverId));
        }

        [Privobex.Web.HttpArgs.QueryStringArgumentAttribute]
        public int ServerId { get; set; }

        protected override void CreateChildControls()
        {
            var server = Privobex.ProGet.Data.StoredProcs.Servers_GetServer(this.ServerId).Execute();
            // First throws if no server has this id, so no prompt is shown.
            var data = server.Servers.First();

            var delete = new PostBackButtonLink { InnerText = "Yes, Delete Server" };
            delete.Click += (s, e) =>
            {
                Privobex.ProGet.Data.StoredProcs.Servers_DeleteServer(this.ServerId).Execute();
                this.CloseModalWindow();
            };

            MainContent.Add(
                new InfoBox(
                    InfoBox.InfoBoxTypes.Warning,
                    new P { InnerHtml = string.Format("Are you sure you want to delete the server <b>{0}</b>? <br /><br /> This cannot be undone.", System.Web.HttpUtility.HtmlEncode(data.Server_Name)) }
                ),
                new ActionButtonContainer(delete, new CloseModalButtonLink())
            );
        }
    }
}

/*
 * Shows a modal that confirms and then deletes a NuGet connector identified only by ConnectorId
 * from the query string. The connector row is loaded lazily and supplies both the URL shown in the
 * prompt and the feed id used for feed-scoped authorization. The delete itself needs only the
 * connector id.
 */
using System;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Connectors
{
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    [PageTitle("Delete Connector")]
    [CanonicalUrl("/administration/feeds/connectors/delete-nuget-connector")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    internal sealed class DeleteNuGetConnectorPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// Lazy defers the single-connector query until first read, after ConnectorId is bound, and
        /// then caches it for the authorization check and the prompt.
        /// </summary>
        private Lazy<NuGetConnectors> connector;

        public DeleteNuGetConnectorPage()
        {
            this.connector = new Lazy<NuGetConnectors>(
                () => StoredProcs.NuGetConnectors_GetConnector(this.ConnectorId).Execute()
            );
        }

        [QueryStringArgument]
        public int ConnectorId { get; set; }

        /// <summary>
        /// The feed id is not in the query string, so reading it here triggers the connector query;
        /// the feed scope is only as known as that row.
        /// </summary>
        int? IScopedByFeed.FeedId => this.connector.Value.Feed_Id;

        public static string BuildUrl(int connectorId) => BuildBaseUrl<DeleteNuGetConnectorPage>(Arg("ConnectorId", connectorId));

        protected override void CreateChildControls()
        {
            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Delete Connector"
            };
            btnDelete.Click += (s, e) =>
            {
                // Deletes by connector id alone; the feed id is not needed for the delete.
                StoredProcs.NuGetConnectors_DeleteConnector(this.ConnectorId).Execute();
                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                new P("Are you sure you want to delete the connector to " + this.connector.Value.Connector_Url + "?"),
                new ActionButtonContainer(btnDelete, new CloseModalButtonLink())
            );
        }
    }
}

/*
 * Shows a modal that confirms and then deletes one npm connector of a feed, identified by FeedId
 * and ConnectorId in the query string. The feed's extended connector list is loaded lazily, and
 * the matching row provides both the URL shown in the prompt and the keys passed to the delete
 * call. Because of that, the connector has to be found in the feed before anything can be deleted.
 */
using System;
using System.Linq;
using System.Web.UI;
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
    [CanonicalUrl("/administration/feeds/connectors/delete-npm-connector")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    internal sealed class DeleteNpmConnectorPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// The lazy value is cached, so the prompt and the click handler share one lookup within a
        /// request.
        /// </summary>
        private Lazy<NpmFeedConnectors_Extended> connector;

        public DeleteNpmConnectorPage()
        {
            this.connector = new Lazy<NpmFeedConnectors_Extended>(
                () =>
                {
                    var feed = StoredProcs.Feeds_GetNpmFeed(this.FeedId, null).Execute();
                    // Matches on NpmConnector_Id; First() throws if the id does not belong to this
                    // feed's connectors.
                    return feed.NpmFeedConnectors_Extended.First(c => c.NpmConnector_Id == this.ConnectorId);
                }
            );
        }

        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public int ConnectorId { get; set; }

        /// <summary>
        /// Reports the query string FeedId to the feed-scoped authorization check.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, int connectorId) => BuildBaseUrl<DeleteNpmConnectorPage>(Arg("FeedId", feedId), Arg("ConnectorId", connectorId));

        protected override void CreateChildControls()
        {
            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Delete Connector"
            };
            btnDelete.Click += (s, e) =>
            {
                // Unlike the other delete pages, this passes the loaded row's Feed_Id and
                // Registry_Url instead of the query string ids, so the row is resolved before
                // deleting.
                StoredProcs.NpmConnectors_DeleteConnector(this.connector.Value.Feed_Id, this.connector.Value.Registry_Url).Execute();
                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                new P("Are you sure you want to delete the connector to " + this.connector.Value.Registry_Url + "?"),
                new ActionButtonContainer(btnDelete, new CloseModalButtonLink())
            );
        }
    }
}

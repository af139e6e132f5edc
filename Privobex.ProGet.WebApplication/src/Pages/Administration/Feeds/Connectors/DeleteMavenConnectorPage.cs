/*
 * Shows a modal that confirms and then deletes one Maven connector, identified by FeedId and
 * ConnectorId from the query string. The feed's extended connector list is loaded lazily only to
 * show the repository URL in the prompt. Clicking Delete passes the same two ids to the delete
 * procedure and closes the modal.
 */
using System;
using System.Linq;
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
    [CanonicalUrl("/administration/feeds/connectors/delete-maven-connector")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    internal sealed class DeleteMavenConnectorPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// The lazy value is built in the constructor, but it runs only when first read, which
        /// happens after FeedId and ConnectorId are bound.
        /// </summary>
        private Lazy<MavenFeedConnectors_Extended> connector;

        public DeleteMavenConnectorPage()
        {
            this.connector = new Lazy<MavenFeedConnectors_Extended>(
                () =>
                {
                    var feed = StoredProcs.Feeds_GetMavenFeed(this.FeedId, null).Execute();
                    // Matches on MavenConnector_Id within the given feed; First() throws when that
                    // id is not one of this feed's connectors.
                    return feed.MavenFeedConnectors_Extended.First(c => c.MavenConnector_Id == this.ConnectorId);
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

        public static string BuildUrl(int feedId, int connectorId) => BuildBaseUrl<DeleteMavenConnectorPage>(Arg("FeedId", feedId), Arg("ConnectorId", connectorId));

        protected override void CreateChildControls()
        {
            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Delete Connector"
            };
            btnDelete.Click += (s, e) =>
            {
                // Deletes using the query string ids directly, without loading the connector row
                // first.
                StoredProcs.MavenConnectors_DeleteConnector(this.FeedId, this.ConnectorId).Execute();
                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                new P("Are you sure you want to delete the connector to " + this.connector.Value.Repository_Url + "?"),
                new ActionButtonContainer(btnDelete, new CloseModalButtonLink())
            );
        }
    }
}

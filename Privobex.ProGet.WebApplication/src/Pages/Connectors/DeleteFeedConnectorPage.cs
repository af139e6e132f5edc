/*
 * Shows a modal confirmation for removing one connector from one feed, with both IDs read from the
 * query string. Both records are loaded before rendering so the prompt can show their names, and
 * an unknown ID throws instead of rendering. The button calls the feed-connector delete with the
 * two IDs and closes the modal.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [PageTitle("Delete Feed Connector")]
    [CanonicalUrl("/connectors/delete-feed-connector")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedConnectors)]
    [ModalPage(MinimumWidth = 620, MinimumHeight = 250)]
    internal sealed class DeleteFeedConnectorPage : ProGetSimplePage, IScopedByFeed
    {
        public static string BuildUrl(int feedId, int connectorId) => HttpArgumentProvider.BuildUrl<DeleteFeedConnectorPage>(
            Arg("FeedId", feedId),
            Arg("ConnectorId", connectorId)
        );

        [QueryStringArgument]
        public int FeedId { get; set; }

        [QueryStringArgument]
        public int ConnectorId { get; set; }

        /// <summary>
        /// The interface expects a nullable ID; here it is always set from the query string.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        protected override void CreateChildControls()
        {
            // Looking up both records first means an invalid ID fails with an exception before any
            // prompt is shown.
            var feed = DB.Feeds_GetFeed(this.FeedId)
                ?? throw new InvalidOperationException("Invalid feed ID " + this.FeedId);

            var connector = DB.Connectors_GetConnector(this.ConnectorId)
                ?? throw new InvalidOperationException("Invalid connector ID " + this.ConnectorId);

            var btnDelete = new PostBackButtonLink("Delete Connector", () =>
            {
                // This call uses the query string IDs, not the records loaded above.
                DB.Feeds_DeleteFeedConnector(this.FeedId, this.ConnectorId);

                CloseModalWindow(true);
            });

            AhControls.Add(base.MainContent,
                new P($"Are you sure you want to delete the {connector.Connector_Name} connector for the {feed.Feed_Name} feed?"),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Shows a modal that confirms and then deletes one Bower connector of a feed, identified by FeedId
 * and SequenceNumber from the query string. The connector row is loaded lazily only to display its
 * registry URL. The delete call uses the query string values directly.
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
    [CanonicalUrl("/administration/feeds/connectors/delete-bower-connector")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    internal sealed class DeleteBowerConnectorPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// Lazy defers the query until Value is read during control creation, after the query
        /// string properties have been filled in; it also caches the row, so the lookup runs once
        /// per request.
        /// </summary>
        private Lazy<BowerConnectors> connector;

        public DeleteBowerConnectorPage()
        {
            // Fetches every connector of the feed and picks the one whose Sequence_Number matches;
            // First() throws if none does.
            this.connector = new Lazy<BowerConnectors>(
                () => StoredProcs.BowerConnectors_GetConnectors(this.FeedId).Execute().First(c => c.Sequence_Number == this.SequenceNumber)
            );
        }

        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public int SequenceNumber { get; set; }

        /// <summary>
        /// Exposes the query string FeedId to the feed-scoped security check.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, int sequenceNumber) => BuildBaseUrl<DeleteBowerConnectorPage>(Arg("FeedId", feedId), Arg("SequenceNumber", sequenceNumber));

        protected override void CreateChildControls()
        {
            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Delete Connector"
            };
            btnDelete.Click += (s, e) =>
            {
                // Deletes by feed and sequence number without reading the lazy row, so the click
                // itself does not run the lookup query.
                StoredProcs.BowerConnectors_DeleteConnector(this.FeedId, this.SequenceNumber).Execute();
                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                new P("Are you sure you want to delete the connector to " + this.connector.Value.Registry_Url + "?"),
                new ActionButtonContainer(btnDelete, new CloseModalButtonLink())
            );
        }
    }
}

/*
 * Lets a user attach an existing connector to a feed, with a fallback to creating a new one. The
 * page loads the feed and its current connectors, then builds the list of same-type connectors not
 * yet attached. It renders a drop-down whose Save handler writes the link. Which connectors are
 * offered depends on whether the user holds the permission with no feed scope or only on
 * particular feeds. If nothing qualifies, the request is redirected to the connector editor for
 * this feed type and feed.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [PageTitle("Select Connector")]
    [CanonicalUrl("/connectors/add-feed-connector")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
    [ModalPage(MinimumWidth = 675, MinimumHeight = 450)]
    internal sealed class AddFeedConnectorPage : ProGetSimplePage, IScopedByFeed
    {
        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddFeedConnectorPage>(Arg(nameof(FeedId), feedId));

        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// Explicit interface implementation that exposes the query-string feed id as the page's
        /// feed scope.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        protected override void CreateChildControls()
        {
            var feed = DB.Feeds_GetFeed(this.FeedId);
            // A feed id that matches no feed closes the modal and refreshes the parent instead of
            // showing an error.
            if (feed == null)
            {
                this.CloseModalWindow(updateParent: true);
                return;
            }

            var feedConnectors = DB.Feeds_GetFeedConnectors(this.FeedId);

            const ProGetSecuredTask requiredPermission = ProGetSecuredTask.ManageFeed;
            const ProGetSecuredTask optionalPermission = ProGetSecuredTask.ManageFeed;

            List<Privobex.ProGet.Data.Tables.Connectors> connectors;
            // Passing null checks the permission with no specific feed; a user who has it may pick
            // any connector of the feed's type that is not already attached.
            if (WebUserContext.IsAuthorizedForTask(requiredPermission, null))
            {
                connectors = DB.Connectors_GetConnectors()
                    .Where(c => c.FeedType_Name == feed.FeedType_Name)
                    .Where(c => !feedConnectors.Any(fc => fc.Connector_Id == c.Connector_Id))
                    .ToList();
            }
            else
            {
                // Otherwise a connector is offered only if it is attached to some other feed of
                // the same type that the user may manage. This query is not materialized, so its
                // filters, including the permission checks, run again for each connector tested
                // below.
                var otherFeedConnectors = DB.Feeds_GetFeedConnectors(null).Where(ofc => ofc.FeedType_Name == feed.FeedType_Name && !feedConnectors.Any(fc => ofc.Connector_Id == fc.Connector_Id))
                    .Where(ofc => WebUserContext.IsAuthorizedForTask(optionalPermission, ofc.Feed_Id));
                connectors = DB.Connectors_GetConnectors().Where(c => c.FeedType_Name == feed.FeedType_Name && otherFeedConnectors.Any(fc => fc.Connector_Id == c.Connector_Id))
                    .ToList();
            }

            if (!connectors.Any())
            {
                // With no connector to choose, the user goes straight to creating one; the return
                // stops building controls for the redirected response.
                this.Context.Response.Redirect(EditConnectorPage.BuildUrl(feed.FeedType_Name, this.FeedId));
                return;
            }

            var ddlConnectors = new SelectList(connectors.Select(c => new SelectListItem(c.Connector_Name, c.Connector_Id.ToString())));

            var btnSave = new PostBackButtonLink { InnerText = "Save" };
            btnSave.Click = () =>
            {
                // The drop-down values are connector ids as text; an unparseable value skips the
                // insert but still closes the modal.
                var connectorId = AH.ParseInt(ddlConnectors.SelectedValue);
                if (connectorId != null)
                    DB.Feeds_AddFeedConnector(this.FeedId, connectorId.Value);

                this.CloseModalWindow(true);
            };

            AhControls.Add(
                this.MainContent,
                new InfoBox(
                    InfoBoxType.Information,
                    "There is already a connector configured for " + feed.FeedType_Name + "-type Feeds. Connectors may be shared across feeds, so you can select that below. ",
                    "Or you can ",
                    new A(EditConnectorPage.BuildUrl(feed.FeedType_Name, this.FeedId), " create a new connector"),
                    " instead."
                ),
                new SlimFormField("Feed name:", feed.Feed_Name),
                new SlimFormField("Connector:", ddlConnectors),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

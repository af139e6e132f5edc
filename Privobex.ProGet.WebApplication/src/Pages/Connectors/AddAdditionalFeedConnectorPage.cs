/*
 * Lets a user link an existing connector to one more feed from a modal. CreateChildControls
 * narrows the feeds to those that share the connector's feed type, are not yet linked to it and
 * that the user may manage. It then shows either a warning or a drop-down whose Save handler
 * writes the link and closes the modal. The connector, its linked feeds and its id are inherited
 * from the base page class.
 */
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [PageTitle("Select Feed")]
    [CanonicalUrl("/connectors/add-additional-feed-connector")]
    [ModalPage]
    internal sealed class AddAdditionalFeedConnectorPage : ManageConnectorPageBase
    {
        public static string BuildUrl(int connectorId) => HttpArgumentProvider.BuildUrl<AddAdditionalFeedConnectorPage>(Arg(nameof(ConnectorId), connectorId));

        protected override void CreateChildControls()
        {
            // A feed is kept only when all three filters pass, so a feed of another type, or one
            // already in ConnectorFeeds, never shows even if the user manages it.
            var feeds = DB.Feeds_GetFeeds(YNIndicator.No)
                .Where(f => f.FeedType_Name == this.Connector.FeedType_Name)
                .Where(f => !this.ConnectorFeeds.Any(fc => fc.Feed_Id == f.Feed_Id))
                .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeed, f.Feed_Id))
                .ToList();

            if (!feeds.Any())
            {
                this.MainContent.Add(InfoBox.Warning("There are no additional feeds that you can add this connector to."));
                return;
            }

            var ddlFeeds = new SelectList(feeds.Select(f => new SelectListItem(f.Feed_Name, f.Feed_Id.ToString())));

            var btnSave = new PostBackButtonLink { InnerText = "Save" };
            btnSave.Click = () =>
            {
                // The list values are feed ids rendered as text; if the value does not parse,
                // nothing is added but the modal still closes and refreshes its parent.
                var feedId = AH.ParseInt(ddlFeeds.SelectedValue);
                if (feedId != null)
                    DB.Feeds_AddFeedConnector(feedId.Value, this.ConnectorId);

                this.CloseModalWindow(true);
            };

            AhControls.Add(
                this.MainContent,
                new SlimFormField("Connector name:", this.Connector.Connector_Name),
                new SlimFormField("Feed:", ddlFeeds),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

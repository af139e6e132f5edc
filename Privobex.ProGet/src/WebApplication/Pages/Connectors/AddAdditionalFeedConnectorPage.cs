/*
 * Lets a user attach an existing connector to one more feed. It lists the feeds of the connector's
 * feed type that aren't yet linked to it and on which the user may manage connectors. On Save it
 * links the chosen feed to the connector and closes the modal.
 */
using System.Linq;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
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

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

[PageTitle("Select Feed")]
[CanonicalUrl("/connectors/add-additional-feed-connector")]
[ModalPage]
internal sealed partial class AddAdditionalFeedConnectorPage : ManageConnectorPageBase
{
    public static string BuildUrl(int connectorId)
    {
        return HttpArgumentProvider.BuildUrl<AddAdditionalFeedConnectorPage>(Arg("ConnectorId", connectorId));
    }

    protected override void CreateChildControls()
    {
        // Three filters apply: the feed has the connector's feed type, ConnectorFeeds has no link
        // to it, and the ManageConnectors right is checked per feed, so a user with rights on only
        // some feeds sees only those.
        var otherFeeds = DB.Feeds_GetFeeds(false)
            .Where(f => f.FeedType_Name == this.Connector.FeedType_Name)
            .Where(f => !this.ConnectorFeeds.Any(fc => fc.Feed_Id == f.Feed_Id))
            .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, f.Feed_Id))
            .ToList();

        // With no candidate feed, only a warning is shown and no form or Save button is built.
        if (!otherFeeds.Any())
        {
            this.MainContent.Add(InfoBox.Warning("There are no additional feeds that you can add this connector to."));
            return;
        }

        var ddlFeeds = new SelectList(
            otherFeeds.Select(f => new SelectListItem(f.Feed_Name, f.Feed_Id.ToString()))
        );

        var saveButton = new PostBackButtonLink
        {
            InnerText = "Save",
            Click = () =>
            {
                // If the selected value doesn't parse, ParseInt yields null and nothing is linked,
                // but the modal still closes.
                var feedId = AH.ParseInt(ddlFeeds.SelectedValue);
                if (feedId != null)
                    DB.Feeds_AddFeedConnector(feedId.Value, this.ConnectorId);
                this.CloseModalWindow(true);
            }
        };
        this.MainContent.Add(
            new SlimFormField("Connector name:", this.Connector.Connector_Name),
            new SlimFormField("Feed:", ddlFeeds),
            new ActionButtonContainer(
                saveButton,
                new CloseModalButtonLink()
            )
        );
    }
}

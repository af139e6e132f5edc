/*
 * Lets a user link an existing connector to a feed, choosing among connectors of the feed's type
 * that aren't already on it. Which connectors are offered depends on whether the user may manage
 * connectors in general or only on particular feeds. If none qualify, the user is sent straight to
 * the page for creating a new connector. Otherwise Save links the chosen one to the feed and
 * closes the modal.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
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

[PageTitle("Select Connector")]
[CanonicalUrl("/connectors/add-feed-connector")]
[SecuredTaskRequired(ProGetSecuredTask.ManageConnectors)]
[ModalPage(MinimumWidth = 675, MinimumHeight = 450)]
internal sealed partial class AddFeedConnectorPage : ProGetSimplePage, IScopedByFeed
{
    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<AddFeedConnectorPage>(Arg("FeedId", feedId));
    }

    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Exposes the query-string feed ID through IScopedByFeed as a nullable value.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    protected override void CreateChildControls()
    {
        var feed = DB.Feeds_GetFeed(this.FeedId);
        // An unknown feed ID closes the modal instead of rendering a form.
        if (feed == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        var feedConnectors = DB.Feeds_GetFeedConnectors(this.FeedId);

        List<Privobex.ProGet.Data.Tables.Connectors> availableConnectors;
        // Called without a feed ID, the check asks about rights not tied to one feed. Such a user
        // is offered every connector of the feed's type that isn't already linked to it.
        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors))
        {
            availableConnectors = DB.Connectors_GetConnectors()
                .Where(c => c.FeedType_Name == feed.FeedType_Name)
                .Where(c => !feedConnectors.Any(fc => fc.Connector_Id == c.Connector_Id))
                .ToList();
        }
        else
        {
            // Otherwise a connector qualifies only if it's already linked to some other feed of
            // the same type on which the user may manage connectors. This query isn't
            // materialised, so it runs again for each connector tested below.
            var otherFeedConnectors = DB.Feeds_GetFeedConnectors()
                .Where(ofc => ofc.FeedType_Name == feed.FeedType_Name)
                .Where(ofc => !feedConnectors.Any(fc => ofc.Connector_Id == fc.Connector_Id))
                .Where(ofc => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, ofc.Feed_Id));

            availableConnectors = DB.Connectors_GetConnectors()
                .Where(c => c.FeedType_Name == feed.FeedType_Name)
                .Where(c => otherFeedConnectors.Any(fc => fc.Connector_Id == c.Connector_Id))
                .ToList();
        }
                
        // Redirecting to the editor with this feed ID lets the user create a connector instead of
        // facing an empty list.
        if (!availableConnectors.Any())
        {
            this.Context.Response.Redirect(EditConnectorPage.BuildUrl(feed.FeedType_Name, this.FeedId));
            return;
        }

        var ddlConnectors = new SelectList(
            availableConnectors.Select(c => new SelectListItem(c.Connector_Name, c.Connector_Id.ToString()))
        );

        var saveButton = new PostBackButtonLink
        {
            InnerText = "Save",
            Click = () =>
            {
                var connectorId = AH.ParseInt(ddlConnectors.SelectedValue);
                if (connectorId != null)
                    DB.Feeds_AddFeedConnector(this.FeedId, connectorId.Value);
                this.CloseModalWindow(true);
            }
        };

        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Info,
                "There is already a connector configured for " + feed.FeedType_Name + "-type Feeds. Connectors may be shared across feeds, so you can select that below. ",
                "Or you can ",
                new A(EditConnectorPage.BuildUrl(feed.FeedType_Name, this.FeedId), " create a new connector"),
                " instead."
            ),
            new SlimFormField("Feed name:", feed.Feed_Name),
            new SlimFormField("Connector:", ddlConnectors),
            new ActionButtonContainer(
                saveButton,
                new CloseModalButtonLink()
            )
        );
    }
}

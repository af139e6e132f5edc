/*
 * Shows a modal, restricted to the ManageFeeds task, that confirms removing one connector from one
 * feed. Both IDs come from query-string properties. The feed ID is also exposed through
 * IScopedByFeed. Confirming calls the feed-level delete with both IDs and closes the modal with a
 * true result.
 */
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

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

[PageTitle("Delete Feed Connector")]
[CanonicalUrl("/connectors/delete-feed-connector")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[ModalPage(MinimumWidth = 620, MinimumHeight = 250)]
internal sealed class DeleteFeedConnectorPage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// The argument names match the QueryStringArgument property names, so the values bind back to
    /// FeedId and ConnectorId.
    /// </summary>
    public static string BuildUrl(int feedId, int connectorId) => HttpArgumentProvider.BuildUrl<DeleteFeedConnectorPage>(Arg(nameof(FeedId), feedId), Arg(nameof(ConnectorId), connectorId));

    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public int ConnectorId { get; set; }

    /// <summary>
    /// The nullable interface value is always set here, because FeedId is a plain int.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    protected override void CreateChildControls()
    {
        // An unknown feed or connector ID throws before anything renders. The two records are
        // needed only for their names in the prompt.
        var feed = DB.Feeds_GetFeed(this.FeedId) ?? throw new InvalidOperationException("Invalid feed ID " + this.FeedId);
        var connector = DB.Connectors_GetConnector(this.ConnectorId) ?? throw new InvalidOperationException("Invalid connector ID " + this.ConnectorId);

        var btnDelete = new PostBackButtonLink(
            "Delete Connector",
            () =>
            {
                // Unlike DeleteConnectorPage, this passes both IDs to Feeds_DeleteFeedConnector
                // rather than deleting the connector itself.
                DB.Feeds_DeleteFeedConnector(this.FeedId, this.ConnectorId);
                this.CloseModalWindow(true);
            }
        );
     
        AhControls.Add(
            this.MainContent,
            new P($"Are you sure you want to delete the {connector.Connector_Name} connector for the {feed.Feed_Name} feed?"),
            new ActionButtonContainer(
                btnDelete,
                new CloseModalButtonLink()
            )
        );
    }
}

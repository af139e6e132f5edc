/*
 * Shows a modal confirmation for deleting a connector, with the connector and its feeds supplied
 * by the base page. The message counts and names the feeds that use it. The button deletes the
 * connector inside a database context with a raised timeout, then closes the modal. For npm
 * connectors an extra warning appears, and a client script hides the button once clicked.
 */
using System.Linq;
using Privobex.ProGet.Data;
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
    [PageTitle("Delete Connector")]
    [CanonicalUrl("/connectors/delete")]
    [ModalPage]
    internal sealed class DeleteConnectorPage : ManageConnectorPageBase
    {
        public static string BuildUrl(int connectorId) => HttpArgumentProvider.BuildUrl<DeleteConnectorPage>(Arg("ConnectorId", connectorId));

        protected override void CreateChildControls()
        {
            // For example, one feed named A gives "1 feed (A)"; three give "3 feeds (A, B, C)".
            var message = this.ConnectorFeeds.Count > 0
                ? $"This connector is used by {this.ConnectorFeeds.Count} feed{(this.ConnectorFeeds.Count == 1 ? string.Empty : "s")} ({string.Join(", ", this.ConnectorFeeds.Select(f => f.Feed_Name))}), and deleting it will remove the connector on those feeds."
                : "There are no feeds that are using this connector.";

            var btnDelete = new PostBackButtonLink("Delete Connector", () =>
            {
                using (var trans = new DB.Context())
                {
                    // This raised timeout covers a long delete, which the npm warning below says
                    // can take several minutes.
                    trans.Timeout = 1200;
                    trans.Connectors_DeleteConnector(this.ConnectorId);
                }
                CloseModalWindow(true);
            })
            {
                // An ID is required because the script at the end selects the button by its ID.
                IsIdRequired = true
            };

            AhControls.Add(base.MainContent,
                new InfoBox(
                    this.ConnectorFeeds.Count > 0 ? InfoBoxType.Warning : InfoBoxType.Error,
                    new P($"Are you sure you want to delete the {this.Connector.Connector_Name} connector? {message}")
                ),
                new InfoBox(InfoBoxType.Warning, new P("If there is a large number of indexed connector packages, this can take several minutes to complete."))
                {
                    Visible = this.Connector.FeedType_Name == "npm"
                },
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                ),
                new RenderJQueryDocReadyDelegator(w => w.Write($"$('#{btnDelete.ID}').click(function(){{$(this).hide();}});"))
            );
        }
    }
}

/*
 * Shows a modal that confirms deleting a connector, using ConnectorId, Connector and
 * ConnectorFeeds from the base page. A warning lists any feeds that use the connector. The delete
 * button runs the database delete with a longer timeout and then closes the modal with a true
 * result. A script hides the button once it is clicked.
 */
using Privobex.ProGet.Data;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

[PageTitle("Delete Connector")]
[CanonicalUrl("/connectors/delete")]
[ModalPage]
internal sealed class DeleteConnectorPage : ManageConnectorPageBase
{
    public static string BuildUrl(int connectorId) => HttpArgumentProvider.BuildUrl<DeleteConnectorPage>(Arg(nameof(ConnectorId), connectorId));

    protected override void CreateChildControls()
    {
        // For two feeds named A and B, this reads "used by 2 feeds (A, B)". For one feed, the
        // plural "s" is dropped.
        var warning = ConnectorFeeds.Count > 0
            ? $"This connector is used by {ConnectorFeeds.Count} feed{(ConnectorFeeds.Count == 1 ? string.Empty : "s")} ({string.Join(", ", ConnectorFeeds.Select(f => f.Feed_Name))}), and deleting it will remove the connector on those feeds."
            : "There are no feeds that are using this connector.";

        var btnDelete = new PostBackButtonLink(
            "Delete Connector",
            () =>
            {
                using (var db = new DB.Context())
                {
                    db.Timeout = 20 * 60; // this can take several minutes
                    db.Connectors_DeleteConnector(this.ConnectorId);
                }
                // This runs only after the database context is disposed, so the modal closes once
                // the delete call has returned.
                this.CloseModalWindow(true);
            }
        )
        {
            // A rendered ID is needed because the doc-ready script selects the button by
            // btnDelete.ID to hide it on click. This keeps it from being pressed again during a
            // long delete.
            IsIdRequired = true,
        };

        // The first box is a warning only when feeds use the connector. The extra timing warning
        // shows only for the npm feed type.
        AhControls.Add(
            this.MainContent,
            new InfoBox(
                ConnectorFeeds.Count > 0 ? InfoBoxType.Warning : InfoBoxType.Information,
                new P($"Are you sure you want to delete the {this.Connector!.Connector_Name} connector? {warning}")
            ),
            new InfoBox(
                InfoBoxType.Warning,
                new P("If there is a large number of indexed connector packages, this can take several minutes to complete.")
            ) { Visible = this.Connector.FeedType_Name == "npm" },
            new ActionButtonContainer(
                btnDelete,
                new CloseModalButtonLink()
            ),
            new RenderJQueryDocReadyDelegator(
                w => w.Write("$('#" + btnDelete.ID + "').click(function(){$(this).hide();});")
            )
        );
    }
}

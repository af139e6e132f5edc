/*
 * Lets a user pick how strictly a connector's filter rules are applied: block downloads, hide and
 * block, or completely obscure. The select list is filled from ConnectorFilterMode names and
 * preselected from the connector's stored XML config. A gray button opens the bulk filter editor
 * for the same connector. On Save the connector is read again inside a transaction, and only its
 * filter mode changes before the config is written back.
 */
using Privobex.ExecutionEngine;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

[ModalPage]
[PageTitle("Configure Connector Filtering")]
[CanonicalUrl("/connectors/configure-filtering")]
internal sealed class ConfigureConnectorFilteringPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int ConnectorId { get; set; }

    public static string BuildUrl(int connectorId) => HttpArgumentProvider.BuildUrl<ConfigureConnectorFilteringPage>(Arg("ConnectorId", connectorId));

    protected override void CreateChildControls()
    {
        var connector = DB.Connectors_GetConnector(this.ConnectorId);
        if (connector == null)
        {
            // This check runs before any control is built, so an unknown ConnectorId gives a 404
            // instead of a null reference further down.
            throw new HttpException(404, "Connector not found.");
        }

        var config = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);

        var ddlFilterMode = new SelectList([
            new SelectListItem("Block downloads only (recommended)", ConnectorFilterMode.Block.ToString()),
            new SelectListItem("Hide from most lists and block downloads", ConnectorFilterMode.Hide.ToString()),
            new SelectListItem("Completely block and prevent viewing (not recommended)", ConnectorFilterMode.Obscure.ToString()),
        ])
        {
            // Item values are enum names, which is what Enum.Parse on Save expects back.
            SelectedValue = config.FilterMode.ToString()
        };

        this.MainContent.Add(
            new SlimFormField("Filtering level:", ddlFilterMode),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(BulkEditConnectorFilterRulesPage.BuildUrl(this.ConnectorId), "Bulk Edit Filters") { Color = ButtonColor.Gray }),
                new PostBackButtonLink("Save", () =>
                {
                    // Reading and writing inside one transaction works from the connector's
                    // current stored config. Changes saved elsewhere since this page rendered,
                    // such as filter rules, are kept, and only FilterMode is overwritten.
                    using var db = new DB.Context();
                    db.BeginTransaction();
                    var connector = db.Connectors_GetConnector(this.ConnectorId);
                    var config = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);
                    config.FilterMode = (ConnectorFilterMode)Enum.Parse(typeof(ConnectorFilterMode), ddlFilterMode.SelectedValue);
                    db.Connectors_CreateOrUpdateConnector(connector.FeedType_Name, connector.Connector_Name, connector.Connector_Url, config.ToXml(), this.ConnectorId);
                    db.CommitTransaction();
                    this.CloseModalWindow(refreshParent: true, forceNextLocation: null);
                }),
                new CloseModalButtonLink()
            )
        );
    }
    void IPrivilegesValidator.ValidatePrivileges()
    {
        var feeds = DB.Connectors_GetFeeds(ConnectorId);
        // The user needs ManageConnectors on at least one feed that uses this connector. With no
        // linked feeds, Any returns false and access is denied.
        if (!feeds.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, f.Feed_Id)))
        {
            throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageConnectors, WebUserContext.UserInfo.Name);
        }
    }
}

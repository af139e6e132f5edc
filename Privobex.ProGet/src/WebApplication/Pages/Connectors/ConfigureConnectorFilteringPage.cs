/*
 * A modal page that changes how strictly a connector's package filter is applied. It loads the
 * connector by the query-string id and shows its current filter mode in a drop-down. On Save it
 * reads the connector again inside a database transaction, replaces only the filter mode in its
 * XML configuration, and writes the connector back with its feed type, name and URL unchanged.
 * Access is checked separately in ValidatePrivileges: the user needs ManageConnectors on at least
 * one feed that uses the connector.
 */
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using System.Linq;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Data;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [PageTitle("Configure Connector Filtering")]
    [ModalPage]
    [CanonicalUrl("/connectors/configure-filtering")]
    internal sealed class ConfigureConnectorFilteringPage : ProGetSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int ConnectorId { get; set; }

        public static string BuildUrl(int connectorId) => HttpArgumentProvider.BuildUrl<ConfigureConnectorFilteringPage>(Arg(nameof(ConnectorId), connectorId));

        protected override void CreateChildControls()
        {
            // A missing connector ends the request with a 404 before any control is built.
            var connector = DB.Connectors_GetConnector(this.ConnectorId)
                ?? throw new HttpException(404, "Connector not found.");

            var config = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);
            // Item values are the exact ConnectorFilterMode member names, and the current
            // selection comes from FilterMode.ToString(), so both sides stay in step with
            // Enum.Parse on Save.
            var ddlFilterMode = new SelectList()
            {
                SelectedValue = config.FilterMode.ToString(),
                Items =
                {
                    new SelectListItem("Block downloads only (recommended)", nameof(ConnectorFilterMode.PreventDownloadsOnly)),
                    new SelectListItem("Hide from most lists and block downloads", nameof(ConnectorFilterMode.ExcludedFromLists)),
                    new SelectListItem("Completely block and prevent viewing (not recommended)", nameof(ConnectorFilterMode.FullyExcluded))
                }
            };

            this.MainContent.Add(new SlimFormField("Filtering level:", ddlFilterMode));

            this.MainContent.Add(new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(BulkEditConnectorFilterRulesPage.BuildUrl(this.ConnectorId), "Bulk Edit Filters")
                    {
                        Color = ButtonColor.Gray
                    }
                ),
                new PostBackButtonLink("Save", () =>
                {
                    using var context = new DB.Context();
                    context.BeginTransaction();
                    // The connector is loaded again inside the transaction rather than reusing the
                    // one read for display, so the XML that is rewritten is the stored
                    // configuration at save time and only FilterMode changes.
                    var connector = context.Connectors_GetConnector(this.ConnectorId);
                    var config = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);
                    config.FilterMode = Enum.Parse<ConnectorFilterMode>(ddlFilterMode.SelectedValue!);
                    context.Connectors_CreateOrUpdateConnector(
                        connector.FeedType_Name,
                        connector.Connector_Name,
                        connector.Connector_Url,
                        config.ToXml(),
                        this.ConnectorId);
                    context.CommitTransaction();

                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            ));
        }
        void IPrivilegesValidator.ValidatePrivileges()
        {
            var feedsUses = DB.Connectors_GetFeeds(this.ConnectorId);
            // There is no system-wide check here, so a connector used by no feeds makes Any return
            // false and access is denied to every user.
            if (!feedsUses.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, f.Feed_Id)))
                throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageConnectors, WebUserContext.UserInfo.Name);
        }
    }
}

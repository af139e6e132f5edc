/*
 * Serves as the base for pages that act on the single connector named by the ConnectorId query
 * argument. InitializeAsync loads the connector, returning 404 when it is missing, then loads its
 * linked feeds into protected properties. It denies access unless the user holds ManageConnectors
 * globally or on one of those feeds. ValidatePrivileges is empty, so this check lives in
 * InitializeAsync instead. Connector and ConnectorFeeds stay unset until it has run.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    internal abstract class ManageConnectorPageBase : ProGetSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int ConnectorId { get; set; }

        protected Privobex.ProGet.Data.Tables.Connectors Connector { get; private set; } = null!;
        protected IList<FeedConnectors_Extended> ConnectorFeeds { get; private set; } = null!;

        protected override Task InitializeAsync()
        {
            this.Connector = DB.Connectors_GetConnector(this.ConnectorId) ?? throw new HttpException(404, "Connector not found.");

            this.ConnectorFeeds = DB.Connectors_GetFeeds(this.Connector.Connector_Id);

            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors))
            {
                // A connector with no linked feeds fails this check for any user without the
                // global task, because Any over an empty list is false.
                if (!this.ConnectorFeeds.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, f.Feed_Id)))
                    throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageConnectors, WebUserContext.UserInfo.Name);
            }

            return base.InitializeAsync();
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}

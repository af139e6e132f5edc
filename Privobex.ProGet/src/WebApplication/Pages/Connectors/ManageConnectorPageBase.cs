/*
 * Serves as the shared base for pages that work on a single connector chosen by the ConnectorId
 * query argument. Before the derived page builds any content, it loads the connector and the feeds
 * it is attached to. It then enforces the manage permission, either globally or on at least one of
 * those feeds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

internal abstract class ManageConnectorPageBase : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int ConnectorId { get; set; }
    /// <summary>
    /// Assigned in InitializeAsync; derived pages must not read this or ConnectorFeeds before that
    /// runs.
    /// </summary>
    protected Data.Tables.Connectors Connector { get; private set; } = null!;
    protected IList<FeedConnectors_Extended> ConnectorFeeds { get; private set; } = null!;

    protected override Task InitializeAsync()
    {
        // A missing connector ends the request with 404 before any permission check runs.
        this.Connector = DB.Connectors_GetConnector(this.ConnectorId) ?? throw new HttpException(404, "Connector not found.");
        this.ConnectorFeeds = DB.Connectors_GetFeeds(this.Connector.Connector_Id);

        if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Connectors_Manage))
        {
            // Per-feed rights on any single attached feed are enough to manage the whole
            // connector.
            bool appliedToAuthorizedFeed = this.ConnectorFeeds.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Connectors_Manage, f.Feed_Id));
            if (!appliedToAuthorizedFeed)
                throw new SecuredTaskDeniedException(ProGetSecuredTask.Connectors_Manage, ((IUserDirectoryPrincipal)WebUserContext.UserInfo).Name);
        }

        return base.InitializeAsync();
    }

    /// <summary>
    /// Left empty because the real check needs the loaded connector and runs in InitializeAsync.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}

/*
 * Lists the cached metadata responses stored for one connector, sorted by request count and then
 * by last use. Each row's delete button calls the static Ajax method DeleteCachedResponse. That
 * method gets only a response id and does not pass through the base page's initialization, so it
 * repeats the manage-permission check itself. It finds the owning connector by scanning every
 * connector's cached responses. A second, Debian-specific table and its heading are shown only
 * when the connector's feed type is Debian.
 */
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using static Privobex.PrivobexLib;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

[CanonicalUrl("/connectors/metadata-cache")]
internal sealed class MetadataCacheOverviewPage : ManageConnectorPageBase
{
    public static string BuildUrl(int connectorId) => HttpArgumentProvider.BuildUrl<MetadataCacheOverviewPage>(Arg("ConnectorId", connectorId));
    protected override void CreateChildControls()
    {
        var connector = DB.Connectors_GetConnector(this.ConnectorId) ?? throw new HttpException(404, "Invalid connector ID.");
        var responses = DB.Connectors_GetCachedResponses(this.ConnectorId);

        this.Title = connector.Connector_Name + " Metadata Cache";

        var tblResponses = new StyledTable(
            new StyledTableHeaderRow(
                "URL",
                "Size",
                "Updated",
                "Requested",
                "Usage",
                new StyledTableHeaderCell()
            )
        )
        {
            // The fixed ID gives the table a stable identity as the UpdateOnClose target of the
            // delete buttons.
            ID = "tblResponses"
        };

        var tblDebianResponses = new StyledTable(
            new StyledTableHeaderRow(
                "Relative Path",
                "Hash",
                "Size",
                "Updated",
                new StyledTableHeaderCell()
            )
        )
        {
            ID = "tblDebianResponses",
            Visible = connector.FeedType_Name == "Debian"
        };

        // Most-requested responses come first, and ties are broken by the most recent use. For
        // example, two responses with 5 requests each are ordered by LastUsed_Date, newest first.
        foreach (var r in responses.OrderByDescending(r => r.Request_Count).ThenByDescending(r => r.LastUsed_Date))
        {
            // The request URL is stored as bytes and is decoded as UTF-8 for display.
            string url = PrivobexLib.UTF8Encoding.GetString(r.Request_Url);

            tblResponses.Rows.Add(
                new StyledTableRow(
                    new Div(url) { Style = "width: 500px;word-break: break-all;font-size: 11px;" },
                    WUtil.FormatSize(r.Content_Length),
                    WUtil.FormatUtcDateTime(r.Populated_Date, DateTimeFormat.Relative),
                    WUtil.FormatUtcDateTime(r.LastUsed_Date, DateTimeFormat.Relative),
                    WUtil.FormatCount(r.Request_Count),
                    new ActionButtonContainer(
                        new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteCachedResponse, r.ConnectorResponse_Id))
                        {
                            UpdateOnClose = tblResponses
                        }
                    )
                )
            );
        }

        // The placeholder spans all six header columns.
        if (responses.Count == 0)
            tblResponses.Rows.Add(new StyledTableRow(new StyledTableCell("There are no cached queries for this connector.") { ColumnSpan = 6 }));

        this.MainContent.AddRange(
            new Banner(
                new BannerSection(
                    new Breadcrumb
                    {
                        { "Feeds", Feeds.ListFeedsPage.BuildUrl() },
                        { "Connectors", ListConnectorsPage.BuildUrl() },
                        { connector.Connector_Name, ViewConnectorPage.BuildUrl(connector.Connector_Id) }
                    },
                    new H1(this.Title)
                )
            ),
            new ContentContainer(
                tblResponses,
                new H2("Debian") { Visible = tblDebianResponses.Visible },
                tblDebianResponses
            )
        );
    }

    /// <summary>
    /// Marked for manual task validation, so the authorization below is the only check this call
    /// performs.
    /// </summary>
    [AjaxMethod]
    [ForceManualTaskValidation]
    private static void DeleteCachedResponse(int id)
    {
        if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Connectors_Manage))
        {
            int? connectorId = GetResponseConnectorId(id);
            // If no connector owns the response id, connectorId is null and the call is denied for
            // users without global rights.
            bool appliedToAuthorizedFeed = connectorId.HasValue
                && DB.Connectors_GetFeeds(connectorId.Value).Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Connectors_Manage, f.Feed_Id));
            if (!appliedToAuthorizedFeed)
                throw new SecuredTaskDeniedException(ProGetSecuredTask.Connectors_Manage, ((IUserDirectoryPrincipal)WebUserContext.UserInfo).Name);
        }

        DB.Connectors_DeleteCachedResponse(id);
    }

    /// <summary>
    /// Walks all connectors and loads each one's cached responses until one contains the id. It
    /// returns null when none does.
    /// </summary>
    private static int? GetResponseConnectorId(int responseId)
    {
        foreach (var c in DB.Connectors_GetConnectors(null))
        {
            if (DB.Connectors_GetCachedResponses(c.Connector_Id).Any(r => r.ConnectorResponse_Id == responseId))
                return c.Connector_Id;
        }

        return null;
    }
}

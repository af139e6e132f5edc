/*
 * Renders the connector list, optionally narrowed to one feed by the FeedId query argument. The
 * list is a table with one row per connector, showing its filters, its metadata cache settings and
 * its recent log messages, plus edit and delete controls that appear only with Connectors_Manage
 * rights. Log messages from the last two days are fetched in one query and grouped by connector id
 * before the rows are built. The feed selector is created once and placed both in the head-content
 * filter and in the banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

[PageTitle("Connectors")]
[CanonicalUrl("/connectors")]
internal sealed class ListConnectorsPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Optional; when null, every connector is listed.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Status { get; set; }

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListConnectorsPage>();

    /// <summary>
    /// Users without global Connectors_Manage rights fall back to the per-feed privilege check
    /// instead of being rejected here.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Connectors_Manage))
            WebUserContext.ValidatePrivilegesForAtLeastOneFeed();
    }
    protected override void CreateChildControls()
    {
        // Computed once and reused for the edit link, the delete buttons and the Create Connector
        // button.
        bool canManage = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Connectors_Manage);
        const int MAX_MSG_PER_CONNECTOR = 30;
        // Grouping into a lookup lets each row fetch its messages by connector id; a connector
        // with no messages gets an empty sequence rather than a missing key. A null Connector_Id
        // is grouped under 0.
        var recentMessages = DB.Context.Default.LogMessages_GetConnectorMessages(MAX_MSG_PER_CONNECTOR, DateTime.UtcNow.Subtract(TimeSpan.FromDays(2)))
            .ToLookup(c => c.Connector_Id.GetValueOrDefault());

        var tblConnectors = new StyledTable(
            new StyledTableHeaderRow(
                "Name",
                "Filter",
                "Metadata Cache",
                "Recent Errors",
                ""
            )
        );

        foreach (var c in DB.Connectors_GetConnectors(this.FeedId))
        {
            // Converts the data row into the connector object that the filter and cache
            // descriptions read.
            var connector = ProGet.Feeds.Connector.GetConnector(c);

            tblConnectors.Rows.Add(
                new StyledTableRow(
                    new EditConnectorLink(c, canManage),
                    GetFilterDescription(connector),
                    GetMetadataCacheDescription(connector),
                    GetRecentErrorsDescription(recentMessages[connector.ConnectorId]),
                    new ActionButtonContainer(
                        new SmallDeleteButton(DeleteConnectorPage.BuildUrl(c.Connector_Id))
                        {
                            UpdateOnClose = tblConnectors,
                            Visible = canManage
                        }
                    )
                )
            );
        }

        // A count of 1 means only the header row exists, so no connector matched.
        if (tblConnectors.Rows.Count == 1)
            tblConnectors.Rows.Add(new StyledTableRow(new StyledTableCell("There are no connectors that match the specified criteria.") { ColumnSpan = 5 }));

        // The empty-valued "any" option clears the feed filter. Feeds are ordered by feed type
        // name, and each option's value is the feed id.
        var filterList = new Select(
            new Option("any", string.Empty),
            from f in FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.Feeds_View, false).OrderBy(f => f.FeedType_Name)
            select new Option(f.Feed_Name, f.Feed_Id.ToString())
        );

        // The "FeedId" key matches the FeedId query-string property, so the chosen feed reappears
        // as that argument.
        this.HeadContent.Add(
            new SimpleFilter(tblConnectors)
            {
                { "FeedId", filterList }
            }
        );

        if (ProGetConfig.Licensing.EdgeNode)
            NotificationBar.ClearLicenseViolationNotification(this.Context);

        this.MainContent.AddRange(
            new Banner(
                new BannerSection(new H1("Connectors")),
                new BannerSection("Feed:", filterList)
            ),
            new ContentContainer(
                new TabsAndButtonContainer(
                    new HollowTabs(
                        new Tab("Feeds", Feeds.ListFeedsPage.BuildUrl(), false),
                        new Tab("Connectors", BuildUrl(), true),
                        new Tab("Replication", Replication.ReplicationOverviewPage.BuildUrl(), false) { Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Replication_View) }
                    ),
                    new MultiButtonLink(
                        new A(SelectNewConnectorTypePage.BuildUrl(), "Create Connector").ToModalLink(tblConnectors)
                    )
                    {
                        Visible = canManage
                    }
                ),
                new InfoBox(
                    InfoBoxType.Warning,
                    new H2("Only Connectors to ProGet Instances are Supported on an Edge Node"),
                    new P("Adding connectors to non-ProGet sources will result in licensing errors and may prevent replication attempts to this server.")
                )
                {
                    Visible = ProGetConfig.Licensing.EdgeNode
                },
                tblConnectors
            )
        );
    }

    /// <summary>
    /// Returns either an italic placeholder or an HTML fragment listing at most three filters. Deny
    /// filters come after allow filters and are prefixed with "!". For example, 2 allow and 3 deny
    /// filters give 5 entries: the first three are shown, and remaining = 5 - 3 = 2 yields "(+ 2
    /// more...)".
    /// </summary>
    private static object GetFilterDescription(ProGet.Feeds.Connector connector)
    {
        if (!connector.HasFilters)
            return new I("allow all packages");

        var filters = connector.AllowFilters.Concat(connector.DenyFilters.Select(f => "!" + f)).ToList();
        int remaining = filters.Count - 3;

        // Each name is encoded before joining, because the fragment is emitted with encode: false
        // and only the <br /> separators may stay as markup.
        var codedPackageNames = filters.Take(3).Select(WebUtility.HtmlEncode);
        string html = string.Join("<br />", codedPackageNames);
        if (remaining > 0)
            html += $"<br />(+ {remaining} more...)";

        return new LiteralHtml(html, encode: false);
    }

    /// <summary>
    /// When caching is on, the result reads, for example, "500 requests for" followed by the
    /// formatted cache period.
    /// </summary>
    private static object GetMetadataCacheDescription(ProGet.Feeds.Connector connector)
    {
        if (connector.MetadataCacheEnabled)
            return $"{connector.MaxMetadataCacheEntries} requests for {WUtil.FormatTimeSpan(connector.MetadataCachePeriod)}";

        return new I("disabled");
    }
    /// <summary>
    /// The sequence is materialized once so that it can be counted and its first element read. The
    /// first message supplies both the connector id for the diagnostic link and the time shown as
    /// "last". With exactly one message, the suffix is empty, giving "1 message".
    /// </summary>
    private static InfoBlock GetRecentErrorsDescription(IEnumerable<Data.Tables.LogMessages> logMessages)
    {
        var messages = logMessages.ToList();
        if (messages.Count == 0)
        {
            return new InfoBlock(InfoBlockType.Success, "none") { Solid = false };
        }
        else
        {
            var recentMessage = messages.First();
            string s = messages.Count > 1 ? "s" : string.Empty;
            return new InfoBlock(InfoBlockType.Warning, new A(Administration.ErrorLogs.DiagnosticCenterPage.BuildUrl(null, recentMessage.Connector_Id), $"{messages.Count} message{s} (last {recentMessage.Logged_Date.ToLocalTime().ToShortTimeString()})")) { Solid = false };
        }
    }

    /// <summary>
    /// Shows the feed type icon beside the connector name. The name links to the connector's view
    /// page only for users who can manage it; otherwise it is plain text.
    /// </summary>
    internal sealed class EditConnectorLink : SimplePageControl
    {
        public EditConnectorLink(Data.Tables.Connectors c, bool canManage)
        {
            this.Controls.Add(new FeedIcon(c.FeedType_Name));
            if (canManage)
                this.Controls.Add(new A(ViewConnectorPage.BuildUrl(c.Connector_Id), c.Connector_Name));
            else
                this.Controls.Add(new Span(c.Connector_Name));
        }
    }
}

/*
 * Renders the connector list: one table row per connector returned for the optional FeedId query
 * argument, showing its name link, filter summary, metadata cache settings and log messages from
 * the last two days. A delete button appears only for users with the global ManageConnectors task.
 * A feed dropdown inside a SimpleFilter re-filters the table by FeedId. The banner, tabs, create
 * button and an edge-node warning are built around the table. Users without the global task can
 * still open the page if they have privileges on at least one feed.
 */
using System.Data;
using Privobex.ProGet.Controls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Replication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using A = Privobex.Web.Controls.SimpleHtml.A;
using I = Privobex.Web.Controls.SimpleHtml.I;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [CanonicalUrl("/connectors")]
    [PageTitle("Connectors")]
    internal sealed class ListConnectorsPage : ProGetSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? Status { get; set; }
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListConnectorsPage>();


        /// <summary>
        /// Users lacking the global ManageConnectors task are not rejected here but fall back to
        /// the at-least-one-feed check; for them, management controls are hidden through
        /// isAuthorized.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors))
                WebUserContext.ValidatePrivilegesForAtLeastOneFeed();
        }

        protected override void CreateChildControls()
        {
            var isAuthorized = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors);

            // Passes 30 and a cutoff two days before now in UTC, then groups the messages by
            // connector id; a null Connector_Id groups under 0. Indexing a lookup with an absent
            // key yields an empty sequence, so connectors without messages need no special case.
            var messages = DB.Context.Default.LogMessages_GetConnectorMessages(30, DateTime.UtcNow.Subtract(TimeSpan.FromDays(2)))
                .ToLookup(c => c.Connector_Id.GetValueOrDefault());

            var table = new StyledTable(
                new StyledTableHeaderRow("Name", "Filter", "Metadata Cache", "Recent Errors", "")
            );

            // FeedId is null when the query string omits it and is passed to the query unchanged.
            foreach (var c in DB.Connectors_GetConnectors(this.FeedId))
            {
                var connector = Connector.GetConnector(c);

                // The delete button's UpdateOnClose refreshes this table after its dialog closes.
                table.Rows.Add(
                    new StyledTableRow(
                        new EditConnectorLink(c, isAuthorized),
                        GetFilterDescription(connector),
                        GetMetadataCacheDescription(connector),
                        GetRecentErrorsDescription(messages[connector.ConnectorId]),
                        new ActionButtonContainer(
                            new SmallDeleteButton(DeleteConnectorPage.BuildUrl(c.Connector_Id)) { UpdateOnClose = table, Visible = isAuthorized }
                        )
                    )
                );
            }

            // The header row is counted in Rows, so a count of 1 means no connector rows were
            // added; ColumnSpan 5 matches the five header cells.
            if (table.Rows.Count == 1)
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no connectors that match the specified criteria.") { ColumnSpan = 5 }));

            // The first option, "any", has an empty value. The remaining options are the feeds the
            // user may download from, ordered by feed type name rather than feed name.
            var filter = new Privobex.Web.Controls.SimpleHtml.Select(
                new Option("any", string.Empty),
                from f in FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.DownloadPackage).OrderBy(f => f.FeedType_Name)
                select new Option(f.Feed_Name, f.Feed_Id.ToString())
            );

            // The same filter instance also appears in the banner below, and SimpleFilter binds it
            // to the FeedId argument of the table.
            HeadContent.Add(
                new SimpleFilter(table) { { "FeedId", filter } }
            );

            if (ProGetConfig.Licensing.EdgeNode )
            {
                NotificationBar.ClearLicenseViolationNotification(this.Context);
            }

            // The Replication tab requires ManageReplication. Create Connector opens the type
            // chooser in a modal that refreshes the table, and the edge-node warning reuses the
            // licensing flag checked above.
            AhControls.Add(
                this.MainContent,
                new Banner(
                    new BannerSection(new H1("Connectors")),
                    new BannerSection("Feed:", filter)
                ),
                new ContentContainer(
                    new TabsAndButtonContainer(
                        new HollowTabs(
                            new Tab("Feeds", ListFeedsPage.BuildUrl()),
                            new Tab("Connectors", BuildUrl(), selected: true),
                            new Tab("Replication", ReplicationOverviewPage.BuildUrl()) { Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageReplication) }
                        ),
                        new MultiButtonLink(
                            AhControls.ToModalLink(new A(SelectNewConnectorTypePage.BuildUrl(), "Create Connector"), table)
                        ) { Visible = isAuthorized }
                    ),
                    new InfoBox(
                        InfoBoxType.Warning,
                        new H2("Only Connectors to ProGet Instances are Supported on an Edge Node"),
                        new P("Adding connectors to non-ProGet sources will result in licensing errors and may prevent replication attempts to this server.")
                    )
                    {
                        Visible = ProGetConfig.Licensing.EdgeNode
                    },
                    table
                )
            );
        }

        /// <summary>
        /// Allow filters come first, then deny filters prefixed with "!". Only the first
        /// MAX_FILTERS are shown, HTML-encoded and joined with line breaks. For example, 2 allow
        /// and 3 deny filters make 5: both allows and the first deny are shown, followed by "(+ 2
        /// more...)".
        /// </summary>
        private static object GetFilterDescription(Connector connector)
        {
            if (!connector.HasFilters)
            {
                return new I("allow all packages");
            }

            var filters = connector.AllowFilters.Concat(connector.DenyFilters.Select(f => $"!{f}")).ToList();
            var more = filters.Count - MAX_FILTERS;

            // Encoding each filter before it goes into LiteralHtml makes characters such as < in a
            // filter show as text instead of markup.
            var i = filters.Take(MAX_FILTERS).Select(System.Net.WebUtility.HtmlEncode);
            var html = string.Join("<br />", i);
            if (more > 0)
                html += $"<br />(+ {more} more...)";

            return new LiteralHtml(html);
        }
        /// <summary>
        /// Produces text such as "N requests for &lt;period&gt;", where the period is formatted by
        /// WUtil.FormatTimeSpan.
        /// </summary>
        private static object GetMetadataCacheDescription(Connector connector)
        {
            if (!connector.MetadataCacheEnabled)
                return new I("disabled");
            return $"{connector.MaxMetadataCacheEntries} requests for {WUtil.FormatTimeSpan(connector.MetadataCachePeriod)}";
        }
        /// <summary>
        /// The first message's date is shown as the latest, so this relies on the order in which
        /// the messages arrive. For example, three messages give "3 messages (last &lt;time&gt;)",
        /// and one message drops the "s". The time is converted to the server's local time.
        /// </summary>
        private static InfoBlock GetRecentErrorsDescription(IEnumerable<LogMessages_Extended> logMessages)
        {
            var items = logMessages.ToList();
            if (items.Count == 0)
                return new InfoBlock(InfoBlockType.Success, "none") { Solid = false };

            var first = items[0];

            var s = items.Count > 1 ? "s" : string.Empty;
            return new InfoBlock(
                InfoBlockType.Error,
                new A(DiagnosticCenterPage.BuildUrl(connectorId: first.Connector_Id), $"{items.Count} message{s} (last {first.Logged_Date.ToLocalTime().ToShortTimeString()})")
            )
            {
                Solid = false
            };
        }

        private const int MAX_FILTERS = 3;

        /// <summary>
        /// Shows the feed type icon, then the connector name as a link to its view page when
        /// canManage is true, or as plain text otherwise.
        /// </summary>
        internal sealed class EditConnectorLink : SimplePageControl
        {
            public EditConnectorLink(Privobex.ProGet.Data.Tables.Connectors c, bool canManage)
            {
                this.Controls.Add(new FeedIcon(c.FeedType_Name));

                if (canManage)
                    this.Controls.Add(new A(ViewConnectorPage.BuildUrl(c.Connector_Id), c.Connector_Name));
                else
                    this.Controls.Add(new Span(c.Connector_Name));
            }
        }
    }
}

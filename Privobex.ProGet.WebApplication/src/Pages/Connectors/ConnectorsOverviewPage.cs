/*
 * Lists connectors in a table with status, package count, filter summary and a delete button,
 * optionally narrowed to one feed through the FeedId query value. Users with the
 * connector-management task can edit, delete and create connectors; anyone else must hold rights
 * on at least one feed to open the page. CreateChildControls reads the connectors and the viewable
 * feeds from one database context and builds the table and a feed drop-down. That drop-down drives
 * a filter bound to the table. PartialRender writes just the table through the same BuildTable, so
 * a refreshed table matches the first render.
 */
using System;
using System.Linq;
using System.Net;
using System.Web.UI;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Assets;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [PageTitle("Connectors")]
    [CanonicalUrl("/connectors")]
    internal sealed partial class ConnectorsOverviewPage : ProGetSimplePageBase, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConnectorsOverviewPage>();

        public void ValidatePrivileges()
        {
            // Users with ManageConnectors pass outright; anyone else falls back to the check that
            // they hold rights on at least one feed.
            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors))
                WebUserContext.ValidatePrivilegesForAtLeastOneFeed();
        }

        /// <summary>
        /// Rows are sorted by display name. Edit links take canManage, and delete buttons are
        /// hidden without it and name this table as their UpdateOnClose target.
        /// </summary>
        private StyledTable BuildTable(System.Collections.Generic.IEnumerable<Privobex.ProGet.Data.Tables.Connectors> connectors, bool canManage)
        {
            var table = new StyledTable() { ID = "tblConnectors" };
            table.Rows.Add(new StyledTableHeaderRow("Name", "Status", "Package Count", "Filter", new StyledTableHeaderCell()));
            foreach (var c in connectors.OrderBy(c => c.GetDisplayName()))
            {
                table.Rows.Add(new StyledTableRow(
                    new StyledTableCell(new EditConnectorLink(c, canManage, table)),
                    GetConnectorStatus(c),
                    c.Package_Count == null ? (object)new I("unknown") : WUtil.FormatCount(c.Package_Count.Value),
                    GetFilterDescription(c),
                    new ActionButtonContainer(new SmallDeleteButton(DeleteConnectorPage.BuildUrl(c.Connector_Id)) { UpdateOnClose = table, Visible = canManage })
                ));
            }

            // A table holding only its header row means no connector matched, so one placeholder
            // row spanning all five columns is added.
            if (table.Rows.Count == 1)
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no connectors that match the specified criteria.") { ColumnSpan = 5 }));

            return table;
        }
        protected override void PartialRender(SlimHtmlTextWriter writer, string data)
        {
            // Manage rights are checked again on every partial render instead of being carried
            // over from the first page load.
            BuildTable(DB.Connectors_GetConnectors(this.FeedId), WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors)).WriteHtml(writer);
        }
        protected override void CreateChildControls()
        {
            bool canManage = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors);
            StyledTable connectorTable;
            System.Collections.Generic.IEnumerable<Privobex.ProGet.Data.Tables.Feeds> allFeeds;
            Select feedSelect;

            using (var context = new DB.Context())
            {
                connectorTable = this.BuildTable(context.Connectors_GetConnectors(this.FeedId), canManage);
                // Feeds are kept only if the user may view them, and ToList runs that check while
                // the context is still open.
                allFeeds = context.Feeds_GetFeeds(YNIndicator.No).Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewFeed, f.Feed_Id)).ToList();
            }

            // The "any" option carries an empty value, standing for no feed filter. The feed
            // options are ordered by feed type name, not by feed name.
            feedSelect = new Select(
                new Option("any", string.Empty),
                from f in allFeeds.OrderBy(f => f.FeedType_Name)
                select new Option(f.Feed_Name, f.Feed_Id.ToString())
            );

            // The filter ties the FeedId query argument to the drop-down, so the selected feed
            // narrows the connector table.
            this.HeadContent.Add(
                new SimpleFilter(connectorTable)
                {
                    { nameof(FeedId), feedSelect },
                }
            );

            this.MainContent.Add(
                new Banner(
                    new BannerSection(new H1("Connectors")),
                    new BannerSection("Feed:", feedSelect)
                ),
                new ContentContainer(
                    new HollowTabs(
                        new Tab("Feeds", FeedsOverviewPage.BuildUrl(), false),
                        new Tab("Connectors", BuildUrl(), true)
                    ),
                    connectorTable,
                    new ActionButtonContainer(new OpenModalButtonLink(CreateOrEditConnectorPage.BuildUrl(), "Create Connector") { UpdateOnClose = connectorTable })
                    { Visible = canManage }
                )
            );
        }

        /// <summary>
        /// Null or "*" means no filter. Otherwise the CSV is split with empty entries dropped, the
        /// first three are HTML-encoded and joined with line breaks, and the rest are counted:
        /// "a,b,,c,d,e" gives five parts, shows a, b and c, and adds "(+ 2 more...)". The encoding
        /// matters because the result is emitted as raw HTML.
        /// </summary>
        private object GetFilterDescription(Privobex.ProGet.Data.Tables.Connectors c)
        {
            if (c.Filter_Csv == null || c.Filter_Csv == "*")
                return new I("allow all packages");

            var parts = c.Filter_Csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            int extra = parts.Length - 3;
            var summaryParts = from p in parts.Take(3) select WebUtility.HtmlEncode(p);
            string descr = string.Join("<br />", summaryParts);
            if (extra > 0)
                descr += string.Format("<br />(+ {0} more...)", extra);

            return new LiteralHtml(descr);
        }

        private static SimpleVirtualCompositeControl GetConnectorStatus(Privobex.ProGet.Data.Tables.Connectors c)
        {
            var cc = new SimpleVirtualCompositeControl();

            InfoBlock ib;
            // Healthy and Error show how long ago the last test ran; any other status code shows
            // Unknown with no time.
            if (c.Status_Code == ConnectorStatusCodes.Healthy)
            {
                ib = InfoBlock.Success("Healthy (as of " + WUtil.FormatUtcDateTime(c.LastTest_Date, DateTimeFormat.Relative) + ")");
            }
            else if (c.Status_Code == ConnectorStatusCodes.Error)
            {
                ib = InfoBlock.Error("Error (as of " + WUtil.FormatUtcDateTime(c.LastTest_Date, DateTimeFormat.Relative) + ")");
            }
            else
            {
                ib = InfoBlock.Unknown("Unknown");
            }

            ib.Solid = false;
            cc.Controls.Add(ib);

            // When metadata caching is on, a small link to the connector's cache page follows the
            // status and states the cached request count and minutes.
            if (c.MetadataCache_Enabled_Indicator)
            {
                cc.Controls.AddLiteral("<br />", false);
                cc.Controls.Add(new A(MetadataCacheOverviewPage.BuildUrl(c.Connector_Id), $"cache up to {c.MetadataCache_Count} requests for {c.MetadataCache_Minutes} minutes") { Style = "font-size: 10px;" });
            }

            return cc;
        }
    }
}

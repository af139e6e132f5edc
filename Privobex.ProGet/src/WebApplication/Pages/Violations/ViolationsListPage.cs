/*
 * Lists licensing violations on an administration page, filtered by the optional FeedId and Count
 * query arguments. CreateChildControlsAsync builds a feed dropdown and a count dropdown, awaits
 * the table, and links the dropdowns to the table through a SimpleFilter keyed by the argument
 * names. It then lays out the banner, the breadcrumb and the licensing tabs. BuildTableAsync
 * fetches up to Count violations, sorts them newest first and fills four columns.
 * GetDescriptionCell picks what the Description column shows for each row.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Pages.Administration.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Violations
{
    [CanonicalUrl("/administration/licensing/violations"), PageTitle("Licensing Violations")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageViolations)]
    internal sealed class ViolationsListPage : ProGetSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int Count { get; set; } = 25;
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }

        public static string BuildUrl(int? count = null, int? feedId = null)
        {
            return HttpArgumentProvider.BuildUrl<ViolationsListPage>(Arg("Count", count), Arg("FeedId", feedId));
        }

        protected override async Task CreateChildControlsAsync()
        {
            // The "any feed" option has an empty value, meaning no feed filter. The other options
            // are sorted by feed name and carry the feed id as text.
            var ctlFeed = new Select(
                new Option("any feed", string.Empty),
                from f in await DB.Feeds_GetFeedsAsync(false)
                orderby f.Feed_Name
                select new Option(f.Feed_Name, f.Feed_Id.ToString())
            );

            // The "25" option also uses an empty value, so choosing it leaves Count unset and the
            // property default of 25 applies. The remaining choices are 100, 250, 500 and 1000.
            var ctlCount = new Select(
                new Option("25", string.Empty),
                from i in new int[] { 100, 250, 500, 1000 }
                select new Option(i.ToString())
            );

            var ctlTable = await BuildTableAsync();

            // The keys "FeedId" and "Count" match the query argument property names, so each
            // dropdown maps to its argument.
            this.HeadContent.Add(
                new SimpleFilter(ctlTable)
                {
                    { "FeedId", ctlFeed },
                    { "Count", ctlCount }
                }
            );

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb
                        {
                            { "Administration", AdministrationOverviewPage.BuildUrl() }
                        },
                        new H1(this.Title)
                    ),
                    new BannerSection("Feed:", ctlFeed),
                    new BannerSection("Count:", ctlCount)
                ),
                new ContentContainer(
                    new HollowTabs(
                        new Tab("Licensing & Activation", LicensingOverviewPage.BuildUrl()),
                        new Tab("Violations", ViolationsListPage.BuildUrl(), true),
                        new Tab("API Rate Limits", RateLimitsPage.BuildUrl())
                    ),
                    new Div(ctlTable) { Class = "border-box" }
                )
            );
        }

        private async Task<Element> BuildTableAsync()
        {
            // Count is passed to the database call as the row limit, together with the optional
            // FeedId.
            var violations = await DB.ProGetLicensingViolations_GetViolationsAsync(this.FeedId, Count);

            // Rows are ordered by LastModified_Date descending here, whatever order the query
            // returns. They are materialized so their count can be checked below.
            var rows = (
                from v in violations
                orderby v.LastModified_Date descending
                select new StyledTableRow(
                    v.Feed_Name,
                    GetDescriptionCell(v),
                    WUtil.FormatUtcDateTime(v.LastModified_Date, DateTimeFormat.Short),
                    WUtil.FormatCount(v.Violation_Count)
                )
            ).ToList();

            var ctlTable = new StyledTable(
                new StyledTableHeaderRow("Feed", "Description", "Last Occurrence", "Count"),
                rows
            );

            // With no rows, a single cell spanning all four header columns shows the empty
            // message.
            if (rows.Count == 0)
                ctlTable.Rows.Add(new StyledTableRow(new StyledTableCell("No violations found.") { ColumnSpan = 4 }));

            return ctlTable;
        }

        internal static object GetDescriptionCell(ProGetLicensingViolations_Extended v)
        {
            // A non-empty ConnectedTo_Url gives "To:" and the URL. A null or empty URL falls
            // through to "From:", the IP, a line break and then the user agent.
            if (!string.IsNullOrEmpty(v.ConnectedTo_Url))
            {
                return new StyledTableCell(
                    new B("To:"),
                    " ",
                    v.ConnectedTo_Url
                );
            }
            else
            {
                return new StyledTableCell(
                    new B("From:"),
                    " ",
                    v.ConnectedFrom_IP,
                    new LiteralHtml("<br/>", false),
                    v.ConnectedFrom_UserAgent
                );
            }
        }
    }
}

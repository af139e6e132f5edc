/*
 * Renders an administration page that lists recorded licensing violations, optionally for a single
 * feed. CreateChildControlsAsync builds the feed and count dropdowns and loads the table through
 * the local BuildTableAsync. It then links the dropdowns to the table with a SimpleFilter keyed by
 * the FeedId and Count argument names. The result sits under a banner with a breadcrumb and a tab
 * strip shared with the other licensing pages. BuildTableAsync sorts rows newest first and shows a
 * single placeholder row when nothing is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Pages.Administration.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Violations;

/// <summary>
/// Displays recent licensing violations.
/// </summary>
[PageTitle("Licensing Violations")]
[CanonicalUrl("/administration/licensing/violations")]
[SecuredTaskRequired(ProGetSecuredTask.ManageAdministrators)]
internal sealed class ViolationsListPage : ProGetSimplePage
{
    /// <summary>
    /// Defaults to 25 when the query string omits it.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Count { get; set; } = 25;

    /// <summary>
    /// Null means no feed was chosen, which the dropdown labels "any feed".
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? FeedId { get; set; }

    /// <summary>
    /// The new modifier hides an inherited BuildUrl. Both arguments are optional, and the
    /// Violations tab calls it with none.
    /// </summary>
    public static new string BuildUrl(int? count = null, int? feedId = null) => HttpArgumentProvider.BuildUrl<ViolationsListPage>(
        Arg(nameof(Count), count),
        Arg(nameof(FeedId), feedId)
    );

    protected override async Task CreateChildControlsAsync()
    {
        // Carries an empty value, unlike the feed options, whose value is the feed id as text.
        var allFeedsOption = new Option("any feed", string.Empty);
        var feeds = (await DB.Feeds_GetFeedsAsync(showDeleted: false)).OrderBy(f => f.Feed_Name);
        var ctlFeed = new Select(allFeedsOption, feeds.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString())));
        // The "25" entry has an empty value, matching Count's default of 25. The other entries are
        // built from the number alone.
        var ctlCount = new Select(
            new Option("25", ""),
            new[] { 100, 250, 500, 1000 }.Select(i => new Option(i.ToString()))
        );

        // Built before the filter because SimpleFilter takes the table element it drives.
        var tableElement = await this.BuildTableAsync();

        // A set ConnectedTo_Url marks the row as an outgoing connection and shows its target.
        // Otherwise the cell shows the source IP and user agent, separated by a line break.
        static object CreateConnectionCell(ProGetLicensingViolations_Extended v)
        {
            if (!string.IsNullOrEmpty(v.ConnectedTo_Url))
            {
                return new StyledTableCell(new B("To:"), " ", v.ConnectedTo_Url);
            }
            else
            {
                return new StyledTableCell(new B("From:"), " ", v.ConnectedFrom_IP, new LiteralHtml("<br/>"), v.ConnectedFrom_UserAgent);
            }
        }

        // The keys use nameof so they match the query-string argument names exactly.
        this.HeadContent.Add(new SimpleFilter(tableElement) { { nameof(FeedId), ctlFeed }, { nameof(Count), ctlCount } });

        AhControls.Add(
            this.MainContent,
            new Banner(
                new BannerSection(new Breadcrumb
                {
                    { "Administration", Administration.AdministrationOverviewPage.BuildUrl() }
                }, new H1(this.Title)),
                new BannerSection("Feed:", ctlFeed),
                new BannerSection("Count:", ctlCount)
            ),
            new ContentContainer(
                new HollowTabs(
                    new Tab("Licensing & Activation", LicensingOverviewPage.BuildUrl()),
                    new Tab("Violations", BuildUrl(), true),
                    new Tab("API Rate Limits", RateLimitsPage.BuildUrl())
                ),
                tableElement
            )
        );

        async Task<Element> BuildTableAsync()
        {
            // The possibly null FeedId and the Count limit go to the query as given. Ordering is
            // applied here, not by the query.
            IList<ProGetLicensingViolations_Extended> violations = await DB.ProGetLicensingViolations_GetViolationsAsync(this.FeedId, Count);
            var rows = violations
                .OrderByDescending(v => v.LastModified_Date)
                .Select(
                    v => new StyledTableRow(
                        v.Feed_Name,
                        CreateConnectionCell(v),
                        WUtil.FormatUtcDateTime(v.LastModified_Date, DateTimeFormat.Short),
                        WUtil.FormatCount(v.Violation_Count)
                    )
                )
                .ToList();
            var table = new StyledTable(
                new StyledTableHeaderRow("Feed", "Description", "Last Occurrence", "Count"),
                rows
            );

            // The placeholder spans all four header columns so the empty table keeps its layout.
            if (rows.Count == 0)
            {
                table.Rows.Add(new StyledTableRow(new StyledTableCell("No violations found.") { ColumnSpan = 4 }));
            }

            return table;
        }
    }
}

/*
 * Builds the SCA overview page from four report blocks: vulnerability severities, recent builds,
 * license usage and package compliance. Each block's content comes from an internal static async
 * builder that queries the database and returns a Div, usually a pie chart with a summary
 * sentence, and uses no page state. ReportBlock wraps each result with a heading and a footer
 * link, and secures the link only when a task is supplied. Anonymous visitors are sent to log in
 * when the home page is hidden from them.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Sca
{
    [PageTitle("Reporting & Software Composition Analysis (SCA) Overview")]
    [CanonicalUrl("/sca")]
    internal sealed class ScaOverviewPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ScaOverviewPage>();
        }

        /// <summary>
        /// The four builders are awaited one after another, in the order their blocks appear; only
        /// the Recent Builds link is gated by a secured task.
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            this.MainContent.Add(
                new ProGetBanner("SCA Overview")
                {
                    {"Reporting & Software Composition Analysis (SCA)", BuildUrl() },
                },
                new ContentContainer(
                    new ScaTabs<ScaOverviewPage>(null, true),
                    new Div(
                        new ReportBlock(
                            "Associated Vulnerabilities",
                            VulnerabilitiesOverviewPage.BuildUrl(),
                            "View All Vulnerabilities »",
                            await GetVulnerabilitiesStatisticsControlAsync()
                        ),
                        new ReportBlock(
                            "Recent Builds",
                            ListProjectsPage.BuildUrl(),
                            "View All Projects & Builds »",
                            await GetRecentBuildsControlAsync(),
                            ProGetSecuredTask.ProjectArtifacts_View
                        ),
                        new ReportBlock(
                            "Licenses In Use",
                            LicensesOverviewPage.BuildUrl(),
                            "View All Licenses »",
                            await GetLicensesControlAsync()
                        ),
                        new ReportBlock(
                            "Noncompliant Packages",
                            ComplianceReportPage.BuildUrl(null),
                            "View Compliance Report »",
                            await GetComplianceControlAsync()
                        )
                    )
                    { Class = "report-wrapper" }
                )
            );
        }

        /// <summary>
        /// Signed-in users pass through with no check here; an anonymous request is redirected only
        /// while the hide setting is on.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            // Only validate the setting for "guests"
            if (ProGetConfig.Web.HideHomePageFromAnonymousUser && WebUserContext.IsAnonymous)
                this.Context.Response.Redirect(LogInPage.BuildUrl(true));
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/sca/scaoverviewpage.cs.css"));            
            // The dark-mode sheet is added alongside the base stylesheet, never in its place.
            if (IsDarkModeEnabled)
            {
                this.IncludeClientResource(new StylesheetResource("/pages/sca/scaoverviewpage.cs.darkmode.css"));                
            }
        }

        internal static async Task<Div> GetVulnerabilitiesStatisticsControlAsync()
        {
            var feedsWithVulnerabilities = FeedCache.GetFeeds(false)
                .Where(f => f.FeedConfiguration_Xml != null && Persistence.DeserializeFromPersistedObjectXml<FeedConfig>(f.FeedConfiguration_Xml, true).VulnerabilitiesEnabled)
                .ToList();
            var severityCounts = await DB.PgvdVulnerabilities_GetStatisticsSeveritiesAsync();

            var chartItems = severityCounts
                .Select(s =>
                {
                    // Each known severity text gets its own color; any other text falls back to
                    // grey.
                    var color = s.ScoreSeverity_Text switch
                    {
                        "Critical" => Color.LightRed,
                        "High" => Color.LightOrange,
                        "Medium" => Color.LightBlue,
                        _ => Color.LightGrey
                    };
                    // A null count becomes a zero-sized slice, and the total in the sentence below
                    // skips nulls when summing, so the chart and the text agree.
                    return new PieChartItem(s.ScoreSeverity_Text, s.ScoreSeverity_Count ?? 0, legendColor: color.ToString());
                })
                .ToList();

            // The chart is hidden when no severity rows come back, but the sentence still renders,
            // with a total of 0.
            return new Div(
                new PieChart(chartItems) { Visible = chartItems.Count > 0 },
                new P($"ProGet has currently identified {severityCounts.Sum(s => s.ScoreSeverity_Count)} vulnerabilities that may affect your local and cached packages.")
            );
        }

        internal static async Task<Div> GetLicensesControlAsync()
        {
            LicenseMan.InvalidateCache();
            var licensesUsage = await DB.Licenses_GetLicensesUsageAsync();
            // The total covers every license, while the chart shows only the ten most used; with
            // 12 licenses, the two smallest are left out of the chart but still counted in the
            // sentence.
            var totalCount = licensesUsage.Sum(lu => lu.UsedByPackage_Count);
            return new Div(
                new PieChart(
                    licensesUsage
                        .OrderByDescending(u => u.UsedByPackage_Count)
                        .Take(10)
                        .Select(u => new PieChartItem(u.External_Id, u.UsedByPackage_Count ?? 0))
                        .ToList()
                )
                { Visible = totalCount > 0 },
                new P($"ProGet has currently identified {totalCount} licenses used by your local and cached packages.")
            );
        }

        internal static async Task<Div> GetRecentBuildsControlAsync()
        {
            // The count argument limits the query to five builds.
            var build = await DB.Projects_GetBuildsAsync(null, false, null, null, count: 5);

            // The placeholder spans three columns to match the three cells of each build row, and
            // shows only when no builds come back.
            var rows = new List<AhTableRow>
            {
                new AhTableRow(new AhTableCell("There are no recent builds to display.") { ColumnSpan = 3 }) { Visible = build.Count <= 0 }
            };
            rows.AddRange(
                build.Select(
                    b =>
                        new AhTableRow(
                            new A(ProjectOverviewPage.BuildUrl(b.Project_Id), b.Project_Name),
                            new A(BuildOverviewPage.BuildUrl(b.ProjectBuild_Id), "Build " + b.Build_Number),
                            GetBuildAnalysisBlock(b)
                        )
                )
            );
            var buildsTable = new AhTable(rows.ToArray());
            return new Div(buildsTable);
        }

        /// <summary>
        /// Turns a build's last analysis into a status block whose label comes from the result code
        /// and whose type comes from the code plus the issue counts.
        /// </summary>
        internal static InfoBlock GetBuildAnalysisBlock(ProjectBuilds_Extended build)
        {
            // Never-analyzed builds show a warning and skip the result-code lookup.
            if (!build.LastAnalyzed_Date.HasValue)
            {
                return new InfoBlock(InfoBlockType.Warning, "Not yet analyzed")
                {
                    Solid = false
                };
            };
            try
            {
                var name = PackageAnalysisResults.GetName(build.LastAnalyzed_Result_Code);
                var infobox = InfoBlockType.Error;
                // For code N, the issue counts refine the label. IssueCount 3 with 0 unresolved
                // gives "(Resolved)" as Success. With 2 unresolved, it gives "(Unresolved)" as
                // Error. With no issues, the plain name stays an Error.
                if (build.LastAnalyzed_Result_Code == "N")
                {
                    if (build.IssueCount > 0 && build.Unresolved_Issue_Count > 0)
                    {
                        name = name + " (Unresolved)";
                    }
                    else if (build.IssueCount > 0)
                    {
                        name = name + " (Resolved)";
                        infobox = InfoBlockType.Success;
                    }
                }
                return new InfoBlock(
                    name
                )
                {
                    BlockType = build.LastAnalyzed_Result_Code switch
                    {
                        "N" => infobox,
                        "W" => InfoBlockType.Warning,
                        "E" => InfoBlockType.Error,
                        "I" => InfoBlockType.Error,
                        _ => InfoBlockType.Information
                    },
                    Solid = false
                };
            }
            catch
            {
                // Any exception while building the block, such as one from the name lookup, falls
                // back to the label for code E, shown as an error.
                return new InfoBlock(PackageAnalysisResults.GetName("E"))
                {
                    BlockType = InfoBlockType.Error,
                    Solid = false
                };
            }
        }

        internal static async Task<Div> GetComplianceControlAsync()
        {
            // Feed ids are joined into a comma-separated string for the query. It excludes global
            // feeds and feeds whose configuration is missing or not marked for use with projects.
            var feedIds = string.Join(",", FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.Feeds_DownloadPackageFiles, false)
                .Where(f => f.FeedType != FeedType.Global && (f.FeedConfiguration?.UseWithProjects ?? false))
                .Select(f => f.Feed_Id));
            var stats = await DB.FeedPackageVersions_GetAnalysisStatisticsAsync(feedIds);
            // Rows that share a result code merge into one slice: its size is their summed count,
            // with null as 0, and its color comes from GetBackgroundColors. With no rows, the
            // chart hides and the not-analyzed notice shows.
            var div = new Div(
                new PieChart(stats.GroupBy(s => s.Result_Code).Select(s => new PieChartItem(PackageAnalysisResults.GetName(s.Key), s.Sum(p => p.PackageVersion_Count) ?? 0, legendColor: GetBackgroundColors(s.Key))).ToList()) { Visible = stats.Count > 0 },
                new InfoBox(InfoBoxType.Information, "Packages have not yet been analyzed.") { Visible = stats.Count <= 0 }
            );

            // badPackages sums the counts of the rows with code N, and badFeeds counts those rows
            // themselves.
            var badPackages = stats.Where(s => s.Result_Code == "N").Sum(s => s.PackageVersion_Count);
            var badFeeds = stats.Where(s => s.Result_Code == "N").Count();
            if (badPackages > 0)
            {
                // A sum of exactly 1000 is worded as "over 1000", and a single row is worded as "1
                // feed"; reaching here implies at least one N row.
                div.Controls.Add(new P("ProGet has identified ", new B($"{(badPackages == 1000 ? "over 1000" : badPackages)} noncompliant packages"), " across " + (badFeeds <= 1 ? "1 feed" : $"{badFeeds} feeds") + " that have been downloaded in the last 60 days."));
            }
            else
            {
                // Also reached when N rows exist but their counts sum to zero or are all null.
                div.Controls.Add(new P("ProGet has not identified any noncompliant packages downloaded in the last 60 days."));
            }

            return div;
        }

        internal static string GetBackgroundColors(string result) 
        { 
            // C maps to green and W to orange; every other code, including N and null, maps to
            // red.
            return result switch
            {
                "C" => "#28a745",
                "W" => "#ee9d66",
                _ => "#cb2431"
            };
        }

        /// <summary>
        /// Lays out one report tile as a heading, a content area, and a link block whose link is
        /// secured only when a task is given.
        /// </summary>
        private sealed class ReportBlock : Div
        {
            public ReportBlock() { }

            public ReportBlock(object heading, string href, string linkText, object content, ProGetSecuredTask? linkSecuredTask = null)
                :this()
            {
                this.Controls.Add(
                    new H2(heading),
                    new Div(content) { Class = "report-block-content" },
                    new Div(
                        linkSecuredTask == null ? new A(href, linkText) : new A(href, linkText).ToSecuredLink(linkSecuredTask.Value)
                    )
                    { Class = "link-block" }
                );
            }

            protected override void WriteHtml(SlimHtmlTextWriter writer)
            {                
                // The class is added at render time, so each block carries report-block whichever
                // constructor built it.
                this.Classes.Add("report-block");
                base.WriteHtml(writer);
            }
        }
    }
}

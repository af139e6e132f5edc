/*
 * Builds the SCA overview page, which shows four report blocks: vulnerabilities by category,
 * recent builds, licenses in use and noncompliant packages. CreateChildControlsAsync calls a
 * static summary method for each block, one after another. Each method reads from DB and returns a
 * Div, and ReportBlock wraps that Div with a heading and a link. The link can be restricted to a
 * secured task. ValidatePrivileges sends anonymous users to the login page when configuration
 * hides the home page from them, and AddSideBySideResources adds the page stylesheets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Sca;

[PageTitle("Reporting & Software Composition Analysis (SCA) Overview")]
[CanonicalUrl("/sca")]
internal sealed class ScaOverviewPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<ScaOverviewPage>();
    }

    protected override async Task CreateChildControlsAsync()
    {
        // The vulnerability summary is synchronous, so only the other three summaries are awaited,
        // in order, before the controls are built. Only the Recent Builds link is tied to a
        // secured task.
        MainContent.Add(
            new ProGetBanner(bannerTitle: "SCA Overview")
                {
                    { "Reporting & Software Composition Analysis (SCA)", BuildUrl() }
                },

            new ContentContainer(
                new ScaTabs<ScaOverviewPage>(null, true),

                new Div
                {
                    Class = "report-wrapper",
                    Controls =
                    {
                        new ReportBlock(
                            "Vulnerabilities",
                            ListVulnerabilitiesPage.BuildUrl(),
                            "View All Vulnerabilities »",
                            GetVulnerabilitiesSummaryAsync(),
                            null
                            ),
                        new ReportBlock(
                            "Recent Builds",
                            ListProjectsPage.BuildUrl(),
                            "View All Projects & Builds »",
                            await GetRecentBuildsSummaryAsync(),
                            ProGetSecuredTask.Project_ViewBuilds
                            ),
                        new ReportBlock(
                            "Licenses In Use",
                            LicensesOverviewPage.BuildUrl(),
                            "View All Licenses »",
                            await GetComponentsByLicenseAsync(),
                            null
                            ),
                        new ReportBlock(
                            "Noncompliant Packages",
                            ComplianceReportPage.BuildUrl(),
                            "View Compliance Report »",
                            await GetComplianceStatsAsync(),
                            null
                            )
                    }
                }
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // The null-conditional operator means no redirect is attempted when there is no current
        // HTTP context.
        if (ProGetConfig.Web.HideHomePageFromAnonymousUser && WebUserContext.IsAnonymous)
            AhHttpContext.Current?.Response.Redirect(LogInPage.BuildUrl(true));
    }

    protected override void AddSideBySideResources()
    {
        // The base stylesheet is always included, and the dark-mode stylesheet is added alongside
        // it rather than in its place.
        base.IncludeClientResource(new StylesheetResource("/pages/sca/scaoverviewpage.cs.css"));
        if (IsDarkModeEnabled)
            base.IncludeClientResource(new StylesheetResource("/pages/sca/scaoverviewpage.cs.darkmode.css"));
    }


    /// <summary>
    /// A heading, a content Div and a link Div, added in that order. The link is secured only when
    /// a task is given.
    /// </summary>
    private sealed class ReportBlock : Div
    {
        public ReportBlock() {}

        public ReportBlock(object heading, string href, string linkText, object content, ProGetSecuredTask? linkSecuredTask = null) : this()
        {
            this.Controls.Add(
                new H2(heading),
                new Div(content) { Class = "report-block-content" },
                new Div(
                    linkSecuredTask.HasValue
                    ? new A(href, linkText).ToSecuredLink(linkSecuredTask.Value)
                    : new A(href, linkText)
                ) { Class = "link-block" }    
            );
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The class is added at write time, so blocks made by either constructor render with
            // "report-block".
            Classes.Add("report-block");
            base.WriteHtml(writer);
        }
    }

    internal static Div GetVulnerabilitiesSummaryAsync()
    {
        var vulnerabilities = DB.PgvdVulnerabilities_GetAllVulnerabilities();

        // One counter per category. Category N is stored at index N - 1, so category 3 increments
        // catCounts[2].
        var catCounts = new int[5];
        foreach (var v in vulnerabilities)
        {
            // Vulnerabilities with no category are skipped and appear in no slice or total.
            if (v.GlobalPvrs_Category != null)
            {
                catCounts[(int)v.GlobalPvrs_Category - 1]++;
            }
        }

        // Always five items, Category 1 to 5, even when a count is zero, and each is coloured by
        // PvrsScoreDisplay.
        List<PieChartItem> data = Enumerable.Range(1, 5).Select(i => new PieChartItem(
            $"Category {i}",
            catCounts[i - 1],
            PvrsScoreDisplay.GetCategoryColor(i)
        )).ToList();

        // When the licensing check reports a free or invalid edition, the computed counts are
        // discarded and this fixed list is used instead.
        if (LicensingInformation.IsFreeEditionOrInvalid)
        {
            data = new List<PieChartItem>
            {
                new PieChartItem("Category 1", 348, PvrsScoreDisplay.GetCategoryColor(1)),
                new PieChartItem("Category 2", 364, PvrsScoreDisplay.GetCategoryColor(2)),
                new PieChartItem("Category 3", 99, PvrsScoreDisplay.GetCategoryColor(3)),
                new PieChartItem("Category 4", 23, PvrsScoreDisplay.GetCategoryColor(4)),
                new PieChartItem("Category 5", 1, PvrsScoreDisplay.GetCategoryColor(5))
            };
        }

        // The total is taken from whichever list is displayed, so the paragraph matches the chart.
        // A zero total hides the chart but still shows the sentence.
        var totalCount = data.Sum(s => s.Value);

        return new Div(
            new PieChart(data)
            {
                Visible = totalCount > 0
            },
            new P($"ProGet has currently identified {totalCount} vulnerabilities in your packages, builds, and container images.")
        );
    }

    internal static async Task<Div> GetComponentsByLicenseAsync()
    {
        // The LicenseMan cache is invalidated before license usage is read.
        LicenseMan.InvalidateCache();

        var licensesUsage = await DB.Licenses_GetLicensesUsageAsync();

        // Summing nullable counts skips null entries.
        var total = licensesUsage.Sum(lu => lu.UsedByPackage_Count);

        // The chart shows at most the ten licenses with the highest package counts, and a null
        // count becomes 0. The sentence sums every license, so with twelve licenses the chart has
        // ten slices while the text counts all twelve.
        return new Div(
            new PieChart(
                licensesUsage
                .OrderByDescending(u => u.UsedByPackage_Count)
                .Take(10)
                .Select(u => new PieChartItem(u.External_Id, u.UsedByPackage_Count ?? 0))
                .ToList()
            )
            { Visible = (total is not null and > 0) },
            new P($"ProGet has currently identified {licensesUsage.Sum(s => s.UsedByPackage_Count)} licenses used by your local and cached packages.")
        );
    }

    internal static async Task<Div> GetRecentBuildsSummaryAsync()
    {
        // Requests a single page of at most five builds, with filtering to the last build turned
        // off.
        var builds = await DB.Projects_GetBuildsAsync(shouldFilterByLastBuild: YNIndicator.No, pageSize: 5);
        // The placeholder row spans the three data columns and is always in the list, but it is
        // visible only when no builds came back.
        List<AhTableRow> rows = [
            new AhTableRow(new AhTableCell("There are no recent builds to display.") { ColumnSpan = 3})
            {
                Visible = builds.Count <= 0
            }
        ];
        rows.AddRange(builds.Select(b => new AhTableRow(
            new A(ProjectOverviewPage.BuildUrl(b.Project_Id), b.Project_Name), // project name
            new A(BuildOverviewPage.BuildUrl(b.ProjectBuild_Id), "Build " + b.Build_Number), // build number
            GetBuildAnalysisResultInfoBlock(b)
        )));

        return new Div(new AhTable(rows.ToArray()));
    }

    /// <summary>
    /// Turns a build's analysis state into a status block. A build never analyzed gets a warning,
    /// and otherwise the result code picks the text and type.
    /// </summary>
    internal static InfoBlock GetBuildAnalysisResultInfoBlock(ProjectBuilds_Extended build)
    {
        if (build.LastAnalyzed_Date is null)
        {
            return new InfoBlock(InfoBlockType.Warning, "Not yet analyzed")
            {
                Solid = false
            };
        }

        try
        {
            var analysisResult = PackageAnalysisResults.GetName(build.LastAnalyzed_Result_Code);
            var noncomplianceBlockType = InfoBlockType.Error;

            // For result "N", 3 issues with 2 unresolved gives "(Unresolved)" and stays Error. 3
            // issues with 0 unresolved gives "(Resolved)" and becomes Success. 0 issues adds no
            // suffix and stays Error.
            if (build.LastAnalyzed_Result_Code == "N")
            {
                if (build.IssueCount > 0 && build.Unresolved_Issue_Count > 0)
                    analysisResult += " (Unresolved)";
                else if (build.IssueCount > 0)
                {
                    analysisResult += " (Resolved)";
                    noncomplianceBlockType = InfoBlockType.Success;
                }
            }

            // Only "N" uses the computed type. "W" gives Warning, "E" and "I" give Error, and any
            // other code gives Information.
            return new InfoBlock(analysisResult)
            {
                BlockType = build.LastAnalyzed_Result_Code switch
                {
                    "N" => noncomplianceBlockType,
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
            // Any exception while naming or mapping the result shows the name for code "E" as an
            // error.
            return new InfoBlock(PackageAnalysisResults.GetName("E"))
            {
                BlockType = InfoBlockType.Error,
                Solid = false
            };
        }
    }

    internal static async Task<Div> GetComplianceStatsAsync()
    {

        // Comma-joined IDs of the feeds the user may view, excluding Docker feeds and feeds whose
        // configuration is null or lacks the ProjectsAndBuilds feature.
        var feedIds = string.Join(",", FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.Feeds_ViewFeed).Where(f => f.FeedType != FeedType.Docker && (f.FeedConfiguration?.FeedFeatures.HasFlag(FeedFeatures.ProjectsAndBuilds) ?? false)).Select(f => f.Feed_Id));
        var stats = await DB.FeedPackageVersions_GetAnalysisStatisticsAsync(feedIds);
        
        // Rows are grouped by result code and their package counts summed, with a null sum
        // becoming 0. Each slice is named through PackageAnalysisResults and coloured by
        // MapResultCodeToColor.
        Div dataContainer = new Div(
            new PieChart
            (
                stats.GroupBy(s => s.Result_Code).Select(s => new PieChartItem(PackageAnalysisResults.GetName(s.Key), s.Sum(p => p.PackageVersion_Count) ?? 0, MapResultCodeToColor(s.Key))).ToList())
            {
                // The chart and the "not yet analyzed" box are mutually exclusive, because both
                // depend on whether any statistics rows came back.
                Visible = stats.Count > 0
            },
            new InfoBox(InfoBoxType.Information, "Packages have not yet been analyzed.")
            {
                Visible = stats.Count <= 0
            }
        );

        int? count = stats.Where(s => s.Result_Code == "N").Sum(s => s.PackageVersion_Count);
        // Each "N" row is counted as one feed for the sentence below.
        int feedCount = stats.Where(s => s.Result_Code == "N").Count();
        // A null count makes this comparison false, so it falls to the "not identified" message.
        if (count > 0)
        {
            dataContainer.Controls.Add(
                new P(
                    "ProGet has identified ",
                    new B($"{(count == 1000 ? "over 1000" : (object?)count)} noncompliant packages"),
                    " across " + (feedCount > 1 ?  feedCount + " feeds" : "1 feed")  + " that have been downloaded in the last 60 days."
                )
            );
        }
        else
        {
            dataContainer.Controls.Add(new P("ProGet has not identified any noncompliant packages downloaded in the last 60 days."));
        }

        return dataContainer;
    }

    internal static string MapResultCodeToColor(string result)
    {
        // "C" and "W" each get their own colour, and every other code, including "N" and "E",
        // shares the last one.
        return result switch
            {
                "C" => "#28a745",
                "W" => "#ee9d66",
                _ => "#cb2431"
            };
    }
}

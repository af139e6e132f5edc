/*
 * Builds a report of package versions with a warn or noncompliant analysis result, filtered by
 * three optional query-string values: feed, result code and row count. Feeds the user may read are
 * narrowed to non-Docker feeds with the projects-and-builds feature, and their ids are joined into
 * a comma-separated list. That list drives two database calls: one returns the package rows for
 * the table, the other returns per-result statistics for the summary box. The same dropdown
 * controls feed the banner and a SimpleFilter, which ties them back to the query-string names.
 * Access needs privileges for at least one feed.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Sca;

[CanonicalUrl("/sca/compliance-report")]
[PageTitle("Noncompliant Packages")]
internal sealed class ComplianceReportPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// When null, every eligible feed is queried; otherwise only this feed, and only if it is among
    /// the eligible feeds.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? FeedId { get; set; }

    /// <summary>
    /// Null or empty selects every result code other than "C"; any other value selects rows whose
    /// code equals it exactly, such as "N" or "W".
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? ComplianceResult { get; set; }

    /// <summary>
    /// Row limit for the package query, defaulting to 100 when absent.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? Count { get; set; }

    /// <summary>
    /// Only the result filter goes into the URL, so feed and count take their defaults on the
    /// target page.
    /// </summary>
    public static string BuildUrl(string? complianceResult = null)
    {
        return HttpArgumentProvider.BuildUrl<ComplianceReportPage>(
            Arg("ComplianceResult", complianceResult)
        );
    }

    protected override void CreateChildControls()
    {
        var authorizedFeeds = FeedCache.GetAuthorizedFeeds(
            ProGetSecuredTask.Read,
            includePool: false
        );
        // Docker feeds and feeds without configuration are left out, so neither the dropdown nor
        // the id list can reach them.
        var feedsForProject = authorizedFeeds
            .Where(f =>
                f.FeedType is not ProGet.Feeds.FeedType.Docker
                && f.FeedConfiguration?.FeedFeatures.HasFlag(
                    ProGet.Feeds.FeedFeatures.ProjectsAndBuilds
                ) == true
            )
            .ToList();
        string? feedIdsCommaSeparated = null;
        // With eligible feeds 3, 5 and 8 and no FeedId, the list is "3,5,8"; with FeedId 5 it is
        // "5"; with FeedId 7 it is an empty string.
        if (FeedId == null)
        {
            feedIdsCommaSeparated = string.Join(",", feedsForProject.Select(f => f.Feed_Id));
        }
        else
        {
            feedIdsCommaSeparated = string.Join(
                ",",
                feedsForProject.Where(f => f.Feed_Id == FeedId).Select(f => f.Feed_Id)
            );
        }

        // Each option's value is its text, so a chosen size arrives back as the Count argument.
        var pageSizeSelect = new Select(new Option("100"), new Option("500"), new Option("1000"));

        // The empty-valued first option stands for "any result except C", matching the null
        // ComplianceResult case below.
        var ddlNotCompliant = new Select(
            new Option("Not compliant", ""),
            new Option(PackageAnalysisResults.GetName("N"), "N"),
            new Option(PackageAnalysisResults.GetName("W"), "W")
        )
        {
            SelectedValue = ComplianceResult
        };

        var ddlFeedId = new Select(
            new Option("All", ""),
            feedsForProject.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString()))
        )
        {
            SelectedValue = FeedId?.ToString()
        };

        // When this licensing flag is true, the analysis column shows a "Hidden" block instead of
        // the result and detail.
        var analysesInDb = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;

        // An empty ComplianceResult is passed as null, so the query sees no result filter.
        var noncompliantPackages = DB.FeedPackageVersions_GetPackagesWithAnalysis(
            feedIdsCommaSeparated,
            string.IsNullOrEmpty(ComplianceResult) ? null : ComplianceResult,
            90,
            Count ?? 100
        );

        var analysisStats = DB.FeedPackageVersions_GetAnalysisStatistics(feedIdsCommaSeparated);

        // Uses the same rule as the package query: blank selection sums every non-"C" row,
        // otherwise only rows with the chosen code. For example, rows N=4, W=2 and C=9 give 6 with
        // a blank selection.
        var notCompliantCount = analysisStats
            .Where(s =>
                string.IsNullOrEmpty(ddlNotCompliant.SelectedValue)
                    ? s.Result_Code != "C"
                    : s.Result_Code == ddlNotCompliant.SelectedValue
            )
            .Sum(s => s.PackageVersion_Count);

        // Counts matching statistic rows, not package versions. A count of 0 or 1 prints "1 feed",
        // and 3 prints "3 feeds".
        var feedWithNonCompliantPackagesCount = analysisStats.Count(s =>
            string.IsNullOrEmpty(ddlNotCompliant.SelectedValue)
                ? s.Result_Code != "C"
                : s.Result_Code == ddlNotCompliant.SelectedValue
        );

        var resultName = string.IsNullOrEmpty(ddlNotCompliant.SelectedValue)
            ? "Warn or Noncompliant"
            : PackageAnalysisResults.GetName(ddlNotCompliant.SelectedValue);

        CuteInfoBox resultsInfoBox;
        // Exactly 1000 is worded as "over 1000"; any other positive total is printed as is.
        if (notCompliantCount > 0)
        {
            resultsInfoBox = new CuteInfoBox(
                "Some Recently Used Packages are Not Compliant",
                new SimplePageControl(
                    new SimpleHtml.B(
                        $"ProGet has identified {(notCompliantCount is 1000 ? "over 1000" : (object?)notCompliantCount)} packages that are {resultName}"
                    ),
                    $" across {(feedWithNonCompliantPackagesCount > 1 ? $"{feedWithNonCompliantPackagesCount} feeds" : "1 feed")} that have been downloaded in the last 60 days."
                ),
                "no-good.svg"
            );

            // When Count is absent, the lifted comparison with null is false, so no "Showing" note
            // is added.
            if (notCompliantCount > Count)
                resultsInfoBox.Controls.Add(new SimpleHtml.P($"Showing the most recent {Count} packages."));

            resultsInfoBox.BoxType = InfoBoxType.Warning;
        }
        else
        {
            resultsInfoBox = new CuteInfoBox(
                "Recently Used Packages are Compliant",
                new SimplePageControl(
                    $"ProGet has not identified any {resultName} packages",
                    $" across {(feedWithNonCompliantPackagesCount > 1 ? $"{feedWithNonCompliantPackagesCount} feeds" : "1 feed")} that have been downloaded in the last 60 days."
                ),
                "welcome.svg"
            );
        }

        var table = new AhTable(
            new AhTableHeaderRow("Feed", "Package", "Last Download", "Analysis")
        );

        foreach (var version in noncompliantPackages)
        {
            var nameCell = new AhTableCell(new PackageLink(version));
            // The flags are nullable, so a null value adds no icon; only an explicit false or true
            // does.
            if (version.Listed_Indicator == false)
                nameCell.Controls.Add(
                    " ",
                    new SimpleHtml.Img("/Resources/Images/Icons/package-unlisted.png", "Unlisted")
                    {
                        Style = "height: 12px; margin-left: 2px;",
                        Title = "Unlisted"
                    }
                );

            if (version.Deprecated_Indicator == true)
                nameCell.Controls.Add(
                    " ",
                    new SimpleHtml.Img("/Resources/Images/Icons/package-deprecated.png", "Deprecated")
                    {
                        Style = "height: 12px; margin-left: 2px;",
                        Title = "Deprecated"
                    }
                );

            // Typed as object because the row takes either a full cell or a bare InfoBlock. A "W"
            // result gets warning styling, and every other code gets error styling.
            object analysisContent =
                analysesInDb == false
                    ? new AhTableCell(
                        new SimpleHtml.Div(
                            new InfoBlock(PackageAnalysisResults.GetName(version.Result_Code))
                            {
                                BlockType =
                                    version.Result_Code == "W"
                                        ? InfoBlockType.Warning
                                        : InfoBlockType.Error,
                                Solid = false
                            }
                        ),
                        new SimpleHtml.Div(version.Detail_Text) { Class = "small" }
                    )
                    : new InfoBlock(InfoBlockType.Warning, "Hidden")
                    {
                        Solid = false,
                        Title = "Not available in ProGet Free"
                    };

            // Shows the last download as a relative time above the total download count.
            var lastDownloadCell = new AhTableCell(
                new SimpleHtml.Div(
                    WUtil.FormatUtcDateTime(version.LastDownloaded_Date, DateTimeFormat.Relative)
                ),

                new SimpleHtml.Div($"Total downloads: {version.Download_Count}") { Class = "small" }
            );

            table.AddRow(
                new AhTableRow(
                    new FeedLink(version.Feed_Id),
                    nameCell,
                    lastDownloadCell,
                    analysisContent
                )
            );
        }

        // Binds each dropdown to its query-string name so a changed selection reloads the page
        // with new arguments.
        var queryString = new SimpleFilter(table, resultsInfoBox);
        queryString.Add("ComplianceResult", ddlNotCompliant);
        queryString.Add("FeedId", ddlFeedId);
        queryString.Add("Count", pageSizeSelect);

        HeadContent.Add(queryString);

        var banner = new ProGetBanner(
            Title,
            new BannerSection("Analysis:", ddlNotCompliant),
            new BannerSection("Feed:", ddlFeedId),
            new BannerSection("Count:", pageSizeSelect)
        );
        // Adds a banner entry linking to the SCA overview page.
        banner.Add("Reporting & SCA", ScaOverviewPage.BuildUrl());

        MainContent.Add(
            banner,
            new ContentContainer(resultsInfoBox, table)
        );
    }

    /// <summary>
    /// Passes when the user holds privileges on at least one feed, independent of which feed is
    /// filtered.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() => WebUserContext.ValidatePrivilegesForAtLeastOneFeed();

    protected override void AddSideBySideResources()
    {
        // Adds the page's own stylesheet alongside it.
        IncludeClientResource(new StylesheetResource("/pages/sca/compliancereportpage.cs.css"));
    }
}

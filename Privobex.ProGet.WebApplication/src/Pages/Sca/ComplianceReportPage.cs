/*
 * Builds a report of recently downloaded package versions whose analysis is not compliant. The
 * report can be filtered by feed, analysis result and row count, all read from the query string.
 * CreateChildControls limits the candidate feeds to those the user may view and that are used with
 * projects, then turns the chosen feed, or all of them, into one comma-separated id list. That
 * list is passed to two database calls: package rows fill the table, and per-result statistics
 * drive the summary box. The same three dropdowns are registered with a SimpleFilter in the head
 * content and placed in the banner.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Sca
{
    [CanonicalUrl("/sca/compliance-report")]
    [PageTitle("Noncompliant Packages")]
    internal sealed class ComplianceReportPage : ProGetSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? ComplianceResult { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? Count { get; set; }

        /// <summary>
        /// Only ComplianceResult is set, so the page opens with every eligible feed and the default
        /// of 100 rows.
        /// </summary>
        public static string BuildUrl(string? complianceResult = null)
        {
            return HttpArgumentProvider.BuildUrl<ComplianceReportPage>(Arg(nameof(ComplianceResult), complianceResult));
        }

        protected override void CreateChildControls()
        {
            // Keeps feeds viewable under FeedPackage_View, drops Conan feeds, and treats a null
            // FeedConfiguration as not used with projects.
            var allFeeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.FeedPackage_View)
                .Where(f => f.FeedType!= FeedType.Conan && (f.FeedConfiguration?.UseWithProjects ?? false))
                .ToList();

            string? feedIdsString = null;
            // With no FeedId, every eligible feed id is joined: feeds 3, 7 and 12 give "3,7,12",
            // and an empty feed list gives an empty string.
            if (!this.FeedId.HasValue)
            {
                feedIdsString = string.Join(",", allFeeds.Select(f => f.Feed_Id));
            }
            else
            {
                // A FeedId outside the filtered list is rejected here, which also covers feeds the
                // user cannot view and feeds not used with projects.
                if (!allFeeds.Any(f => f.Feed_Id == this.FeedId.Value))
                    throw new HttpArgumentException(nameof(FeedId), "Feed not found");

                feedIdsString = this.FeedId?.ToString();
            }

            // These options carry only display text, which SimpleFilter binds to the Count
            // argument.
            var ddlCount = new Select(new Option("100"), new Option("500"), new Option("1000"));
            // The empty value stands for "Warn or Noncompliant". SelectedValue is seeded from the
            // query so the count filters below use the same result as the package query.
            var ddlNotCompliant = new Select(
                new Option("Not compliant", ""),
                new Option(PackageAnalysisResults.GetName(PackageAnalysisResults.Noncompliant), PackageAnalysisResults.Noncompliant),
                new Option(PackageAnalysisResults.GetName(PackageAnalysisResults.Warning), PackageAnalysisResults.Warning)
            )
            {
                SelectedValue = this.ComplianceResult
            };
            var ddlFeed = new Select(new Option("All", ""), allFeeds.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString())))
            {
                SelectedValue = this.FeedId?.ToString()
            };


            var isFreeEdition = Licensing.LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;
            // A missing Count falls back to 100 rows.
            var packages = DB.FeedPackageVersions_GetPackagesWithAnalysis(
                feedIdsString,
                AH.NullIf(this.ComplianceResult, string.Empty),
                90,
                this.Count ?? 100
            );
            var stats = DB.FeedPackageVersions_GetAnalysisStatistics(feedIdsString);
            // Sums PackageVersion_Count over the matching statistic rows. With an empty selection
            // every non-Compliant row matches; otherwise only the selected code matches. For
            // example, Warning 40, Noncompliant 15 and Compliant 200 give 55.
            var usageCount = stats
                .Where(s => {
                    if (string.IsNullOrEmpty(ddlNotCompliant.SelectedValue))
                        return s.Result_Code != PackageAnalysisResults.Compliant;
                    else
                        return s.Result_Code == ddlNotCompliant.SelectedValue;
                })
                .Sum(s => s.PackageVersion_Count);
            // Counts the matching statistic rows rather than summing them, so the example above
            // gives 2.
            var feedCount = stats
                .Where(s => {
                    if (string.IsNullOrEmpty(ddlNotCompliant.SelectedValue))
                        return s.Result_Code != PackageAnalysisResults.Compliant;
                    else
                        return s.Result_Code == ddlNotCompliant.SelectedValue;
                })
                .Count();

            // Gives the result name used in both infobox texts.
            var analysisText = string.IsNullOrEmpty(ddlNotCompliant.SelectedValue) ? "Warn or Noncompliant" : PackageAnalysisResults.GetName(ddlNotCompliant.SelectedValue);

            CuteInfoBox infoBox;
            if (usageCount > 0)
            {
                // A usageCount of exactly 1000 is shown as "over 1000". A feedCount of 0 or 1
                // prints "1 feed".
                infoBox = new CuteInfoBox("Some Recently Used Packages are Not Compliant", new SimplePageControl(
                    "ProGet has identified ",
                    new B($"{(usageCount == 1000 ? "over 1000" : (object?)usageCount)} packages that are {analysisText}"),
                    " across ",
                    feedCount > 1 ? $"{feedCount} feeds" : "1 feed",
                    " that have been downloaded in the last 60 days."
                ), "no-good.svg");
                // Count is null when absent from the query, and comparing an int with a null int?
                // is false, so this note appears only when Count was given and exceeded.
                if (usageCount > this.Count)
                    infoBox.Controls.Add(new P($"Showing the most recent {this.Count} packages."));

                infoBox.BoxType = InfoBoxType.Warning;
            }
            else
            {
                infoBox = new CuteInfoBox(
                    "Recently Used Packages are Compliant", new SimplePageControl(
                    $"ProGet has not identified any {analysisText} packages",
                    " across ",
                    feedCount > 1 ? $"{feedCount} feeds" : "1 feed",
                    " that have been downloaded in the last 60 days."
                ),
                "welcome.svg"
                );
            }

            var table = new AhTable(
                new AhTableHeaderRow("Feed", "Package", "Last Download", "Analysis")
            );

            foreach (var package in packages)
            {
                var pkgLinkCell = new AhTableCell(new PackageLink(package));
                if (package.Listed_Indicator == Privobex.Data.YNIndicator.No)
                    pkgLinkCell.Controls.Add(" ", new Img("/Resources/Images/Icons/package-unlisted.png", "Unlisted") { Style = "height: 12px; margin-left: 2px;", Title = "Unlisted" });

                if (package.Deprecated_Indicator == Privobex.Data.YNIndicator.Yes)
                    pkgLinkCell.Controls.Add(" ", new Img("/Resources/Images/Icons/package-deprecated.png", "Deprecated") { Style = "height: 12px; margin-left: 2px;", Title = "Deprecated" });

                // On a free, edge-node or invalid license, the result name and detail are replaced
                // by a "Hidden" block. Otherwise Warning gets warning styling and every other code
                // gets error styling.
                var analysisCell = new AhTableCell(
                    !isFreeEdition ? new Element[] {
                        new Div(new InfoBlock(PackageAnalysisResults.GetName(package.Result_Code))
                        {
                            BlockType = package.Result_Code == PackageAnalysisResults.Warning ? InfoBlockType.Warning : InfoBlockType.Error,
                            Solid = false
                        }),
                        new Div(package.Detail_Text) { Class ="small"}
                    } : new Element[] { new InfoBlock(InfoBlockType.Warning, "Hidden") { Solid = false, Title = "Not available in ProGet Free"} });

                var downloadCell = new AhTableCell(
                    new Div(WUtil.FormatUtcDateTime(package.LastDownloaded_Date, DateTimeFormat.Relative)),
                    new Div($"Total downloads: {package.Download_Count}") { Class = "small" }
                );

                table.AddRow(new AhTableRow(
                    new FeedLink(package.Feed_Id),
                    pkgLinkCell,
                    downloadCell,
                    analysisCell
                ));
            }

            // Binds each dropdown to the query argument of the same name, so changing a selection
            // reloads the page with new arguments.
            var simpleFilter = new SimpleFilter(
                table,
                infoBox
            )
            {
                { nameof(this.ComplianceResult), ddlNotCompliant },
                { nameof(FeedId), ddlFeed },
                { nameof(this.Count), ddlCount },
            };

            this.HeadContent.Add(simpleFilter);

#pragma warning disable CS0618 // Type or member is obsolete
            // The banner reuses the same dropdown instances already registered with the filter.
            AhControls.Add(
                this.MainContent,
                     new Privobex.ProGet.Web.WebApplication.Controls.Layout.ProGetBanner(
                        this.Title,
                        new BannerSection("Analysis:", ddlNotCompliant),
                        new BannerSection("Feed:", ddlFeed),
                        new BannerSection("Count:", ddlCount)
                    )
                    {
                        { "Reporting & SCA", ScaOverviewPage.BuildUrl()},
                    },
                    new ContentContainer(
                        infoBox,
                        table
                    )
            );
#pragma warning restore CS0618 // Type or member is obsolete
        }

        /// <summary>
        /// Page access only needs rights on at least one feed. Per-feed visibility comes from the
        /// GetAuthorizedFeeds filter above.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() => WebUserContext.ValidatePrivilegesForAtLeastOneFeed();

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/sca/compliancereportpage.cs.css"));
        }
    }
}

/*
 * Builds the overview page for one project build from the inherited BuildInfo: it renders info
 * notices, a details table, license and vulnerability pie charts, and a newest-first comment list.
 * Each section reads the same BuildInfo, so the page throws before any rendering if that data is
 * absent. When licensing reports Free Edition, edge node or invalid, both charts switch to fixed
 * sample data and a notice says so. Comment edit and delete controls target the comments div as
 * their modal or refresh target, and a static Ajax method carries out the delete. Links that
 * change data are wrapped with the ManageProjects_BuildReport task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[PageTitle("View Build")]
[CanonicalUrl("/projects2/builds/build")]
[SecuredTaskRequired(ProGetSecuredTask.ViewProjects_BuildReport)]
internal class BuildOverviewPage : BuildPageBase
{
    /// <summary>
    /// Puts the id into the URL as the BuildId argument, the same name the null check in
    /// CreateChildControlsInternal reports.
    /// </summary>
    public static string BuildUrl(int projectBuildId) => HttpArgumentProvider.BuildUrl<BuildOverviewPage>(Arg("BuildId", projectBuildId));

    /// <summary>
    /// Delegates to the inherited generic helper, passing an existing build page instead of a raw
    /// id.
    /// </summary>
    public static string BuildUrl(BuildPageBase input) => BuildUrl<BuildOverviewPage>(input);

    protected override void CreateChildControlsInternal(ContentContainer content)
    {
        // Every section below dereferences BuildInfo, so a missing value stops the request here
        // with an argument error naming BuildId.
        if (this.BuildInfo == null)
            throw new HttpArgumentException(nameof(this.BuildId), "BuildId is required.");

        var build = this.BuildInfo.ProjectBuilds_Extended;
        var details = this.BuildInfo;

        this.Title = build.Project_Name + " " + build.Build_Number;

        // Created before its children because each comment's edit and delete controls name it as
        // their modal and refresh target. The "No comments" div later uses the opposite count
        // test, so exactly one of the two shows.
        var ctlComments = new Div
        {
            Class = "comments",
            Visible = details.ProjectBuildComments.Count > 0
        };
        // Sorts newest first, and identifies each comment by the pair ProjectBuild_Id and
        // Comment_Sequence for both editing and deleting.
        ctlComments.Controls.Add(
            from c in details.ProjectBuildComments.OrderByDescending(c => c.CommentedOn_Date)
            select new Div(
                new Div(
                    new Span("Added " + WUtil.FormatUtcDateTime(c.CommentedOn_Date, DateTimeFormat.Full) + " by " + c.CommentedBy_User_Name) { Class = "added-text" },
                    new Div(c.Comment_Text) { Class = "comment-text" }
                ) { Class = "comment-content" },
                new Div(
                    new SmallEditButtonLink()
                    {
                        Href = CreateOrEditCommentPage.BuildUrl(c.ProjectBuild_Id, c.Comment_Sequence)
                    }
                    .ToModalLink(ctlComments)
                    .ToSecuredLink(ProGetSecuredTask.ManageProjects_BuildReport),
                    new SmallDeleteActionButton(
                        ActionHandlerDirective.CreateAsync<int, int>(DeleteCommentAsync, c.ProjectBuild_Id, c.Comment_Sequence),
                        "Are you sure you want to delete this comment? This cannot be undone."
                    )
                    {
                        UpdateOnClose = ctlComments
                    }.ToSecuredLink(ProGetSecuredTask.ManageProjects_BuildReport)
                )
                { Class = "comment-buttons" }
            )
            { Class = "comment" }
        );

        // Controls render in the order added: sample-data notice, not-analyzed notice, then two
        // two-column rows. In the details table, status code "A" shows as Active and any other
        // code as Inactive.
        content.Controls.Add(
            new InfoBox(InfoBoxType.Information, new H2("Showing Sample Data"), new P("ProGet Free Edition does not support vulnerability or licensing scanning, so the charts and issues shown below are simulated based on sample data."))
            {
                Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
            },
            new InfoBox(
                InfoBoxType.Information,
                [
                    new P("This build has not yet been analyzed."),
                    new P("ProGet will routinely analyze your active builds for new vulnerabilities or unwanted licenses in the packages it uses. ", "You can also run an on-demand analysis by clicking the \"[analyze]\" button in the Build Details section. ", "See our ", PrivobexDocsLink.ScaReleaseAnalysisAndIssues("SCA Release Analysis & Issues"), " documentation for more information.")
                ]
            )
            {
                // Uses the same missing LastAnalyzed_Date test that makes
                // RenderLastScanInformation show "Not analyzed".
                Visible = !build.LastAnalyzed_Date.HasValue
            },
            new TwoColumnContainer(
                new TitledContainer(
                    "Build Details",
                    new AhTable(
                        new AhTableRow("Created", new AhTableCell(WUtil.FormatUtcDateTime(build.Created_Date, DateTimeFormat.Full), " ", new A(build.Configuration.Url ?? "#", "[view]") { Target = "_blank", Visible = !string.IsNullOrEmpty(build.Configuration.Url) })),
                        new AhTableRow("Status", build.BuildStatus_Code == "A" ? "Active" : "Inactive"),
                        new AhTableRow("Release", build.Release_Number ?? "-"),
                        new AhTableRow("Build Stage", new AhTableCell(build.ProjectBuildStage_Name, " ", new A(PromoteBuildPage.BuildUrl(build.ProjectBuild_Id), "[promote]").ToModalLink(content).ToSecuredLink(ProGetSecuredTask.ManageProjects_BuildReport))),
                        new AhTableRow("Last Analysis", this.RenderLastScanInformation(content)),
                        new AhTableRow("Total Packages", new A(ListBuildPackagesPage.BuildUrl(this), build.PackageCount.ToString()))
                    )
                ),
                this.RenderLicenseInformation()
            ),
            new TwoColumnContainer(
                new TitledContainer(
                    new TitledContainerHeading(
                        "Comments",
                        new A(CreateOrEditCommentPage.BuildUrl(build.ProjectBuild_Id, null), "add")
                            .ToModalLink(ctlComments)
                            .ToSecuredLink(ProGetSecuredTask.ManageProjects_BuildReport)
                    ),
                    new Div("No comments have been added.") { Visible = details.ProjectBuildComments.Count <= 0 },
                    ctlComments
                ),
                this.RenderVulnerabilityInformation()
            )
        );
    }

    /// <summary>
    /// Export SBOM is offered to every viewer, while Edit Build is wrapped with the manage task.
    /// </summary>
    protected override IEnumerable<A> GetMultiButtonLinks()
    {
        yield return new A(ExportSbomPage.BuildUrl(this.BuildId), "Export SBOM").ToModalLink();
        yield return new A(CreateOrEditBuildPage.BuildUrl(this.BuildId), "Edit Build").ToModalLink().ToSecuredLink(ProGetSecuredTask.ManageProjects_BuildReport);
    }

    /// <summary>
    /// Reached through the delete button's action directive and carries the same manage task that
    /// wraps that button.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ManageProjects_BuildReport)]
    private static Task DeleteCommentAsync(int buildId, int seq)
    {
        // Removes the single comment keyed by build id and sequence, and returns the database task
        // for the caller to await.
        return DB.Projects_DeleteBuildCommentAsync(buildId, seq);
    }

    protected override void AddSideBySideResources()
    {
        // Adds the page-specific stylesheet.
        this.IncludeClientResource(new StylesheetResource("/pages/projects/builds/buildoverviewpage.cs.css"));
    }

    private TitledContainer RenderVulnerabilityInformation()
    {
        var build = this.BuildInfo.ProjectBuilds_Extended;
        List<PieChartItem> vulnData;
        // Real data is queried only for editions that support scanning; otherwise fixed sample
        // slices are used.
        if (!LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            // Groups the build's vulnerabilities by the PVRS category computed against the
            // project's risk profile, giving one slice per category present. For example, two
            // category-3 issues and one category-1 issue yield slices "Category 3" with 2 and
            // "Category 1" with 1.
            vulnData = [
                ..from vuln in VulnerabilityMan.EnumerateVulnerabilitiesForBuild(this.BuildId)
                group vuln by vuln.GetPvrsCategory(PolicyMan.GetRiskProfile(null, build.Project_Id)).Category into severityGroup
                let category = severityGroup.Key
                select new PieChartItem($"Category {severityGroup.Key}", severityGroup.Count(), PvrsScoreDisplay.GetCategoryColor(category))
            ];
        }
        else
        {
            // Fixed sample slices of 3, 4, 4 and 6 for categories 4 down to 1, matching the
            // sample-data notice.
            vulnData = [
                new PieChartItem("Category 4", 3, PvrsScoreDisplay.GetCategoryColor(4)),
                new PieChartItem("Category 3", 4, PvrsScoreDisplay.GetCategoryColor(3)),
                new PieChartItem("Category 2", 4, PvrsScoreDisplay.GetCategoryColor(2)),
                new PieChartItem("Category 1", 6, PvrsScoreDisplay.GetCategoryColor(1))
            ];
        }

        // An empty list hides the chart and shows the no-vulnerabilities message instead.
        return new TitledContainer(
            "Vulnerabilities in Build",
            new PieChart(vulnData) { Visible = vulnData.Count > 0 },
            new P(new I("This build has no known vulnerabilities.")) { Visible = vulnData.Count <= 0 }
        );
    }

    private TitledContainer RenderLicenseInformation()
    {
        var details = this.BuildInfo;

        List<PieChartItem> licenseData;
        if (!LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            // A left outer join pairs each build package with each of its license rows, so a
            // package with two licenses counts twice. A package with no rows gets one placeholder
            // titled "Unknown".
            var licenses = details.ProjectBuildPackages_Extended.GroupJoin(
                    details.PackageLicenses_Extended,
                    package => package.PackageVersion_Id,
                    license => license.PackageVersion_Id,
                    (package, pl) => new { package, pl }).SelectMany(
                        a => a.pl.DefaultIfEmpty(new PackageLicenses_Extended() { Title_Text = "Unknown", External_Id = null, Package_Name = null, Package_Version = null, PackageType_Name = null }),
                        (a, license) => new { license.Title_Text, a.package.PackageVersion_Id });

            // Null titles also map to "Unknown", so they merge with the placeholders. For example,
            // A(MIT), B(MIT, Apache-2.0) and C(no rows) give MIT 2, Apache-2.0 1 and Unknown 1.
            licenseData = [
                ..from p in licenses
                group p by p.Title_Text ?? "Unknown" into p
                select new PieChartItem(p.Key, p.Count())
            ];
        }
        else
        {
            // Sample slices, unrelated to the build's packages, shown only in the restricted
            // editions.
            licenseData = [
                new PieChartItem("Apache-2.0", 5),
                new PieChartItem("GPL-3.0", 12),
                new PieChartItem("MIT", 7),
                new PieChartItem("BSD-2-Clause", 3)
            ];
        }

        return new TitledContainer(
            "Licenses Used by Build",
            new PieChart(licenseData) { Visible = licenseData.Count > 0 },
            new P(new I("This project has no known licenses.")) { Visible = licenseData.Count <= 0 }
        );
    }

    private SimplePageControl RenderLastScanInformation(ContentContainer content)
    {
        var build = this.BuildInfo.ProjectBuilds_Extended;

        InfoBlock status;
        // A build with no analysis date gets a hollow disabled block instead of a result.
        if (!build.LastAnalyzed_Date.HasValue)
        {
            status = new InfoBlock("Not analyzed") { Solid = false, BlockType = InfoBlockType.Disabled };
        }
        else
        {
            // Starts from the display name of the result code and may add a suffix below.
            var statusText = PackageAnalysisResults.GetName(build.LastAnalyzed_Result_Code);

            // Only code "N" uses this value, and it stays Error unless every issue is resolved.
            var statusType = InfoBlockType.Error;
            // For "N": issues with some unresolved add "(Unresolved)" and stay Error; issues all
            // resolved add "(Resolved)" and become Information; zero issues keep the plain name as
            // Error.
            if (build.LastAnalyzed_Result_Code == "N")
            {
                if (build.IssueCount > 0 && build.Unresolved_Issue_Count > 0)
                {
                    statusText += " (Unresolved)";
                }
                else if (build.IssueCount > 0)
                {
                    statusText += " (Resolved)";
                    statusType = InfoBlockType.Information;
                }
            }

            status = new InfoBlock(statusText)
            {
                BlockType = build.LastAnalyzed_Result_Code switch
                {
                    "N" => statusType,
                    "W" => InfoBlockType.Warning,
                    "E" => InfoBlockType.Error,
                    "I" => InfoBlockType.Error,
                    _ => InfoBlockType.Success
                },
                Solid = build.LastAnalyzed_Result_Code is "I" or "E"
            };
        }

        // Puts the status, the formatted analysis time and a modal "[analyze]" link together, with
        // the link wrapped by the manage task.
        return new SimplePageControl(
            status,
            " on " + WUtil.FormatUtcDateTime(build.LastAnalyzed_Date, DateTimeFormat.Full) + " ",
            new A(AnalyzeBuildPage.BuildUrl(build.ProjectBuild_Id), "[analyze]").ToModalLink(content).ToSecuredLink(ProGetSecuredTask.ManageProjects_BuildReport)
        );
    }
}

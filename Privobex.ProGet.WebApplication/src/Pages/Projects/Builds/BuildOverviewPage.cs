/*
 * Renders the overview page for a single project build: a details table, pie charts of licenses
 * and vulnerabilities, and a list of comments with add, edit and delete actions.
 * CreateChildControlsInternal needs the BuildInfo supplied through BuildPageBase. It builds the
 * comment list first because the comment modals and the delete action use that list as their
 * refresh target. Chart data is either fixed sample values, when
 * LicensingInformation.IsFreeEditionEdgeNodeOrInvalid is true, or is computed by joining the
 * build's packages with vulnerability and license records. Header buttons export an SBOM or edit
 * the build, and an Ajax method deletes one comment by build id and comment sequence.
 */
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

/// <summary>
/// Viewing needs BuildsView; each editing link below is wrapped separately with
/// ToSecuredLink(BuildsEdit), so users who can only view still see the page.
/// </summary>
[PageTitle("View Build"), CanonicalUrl("/projects2/builds/build")]
[SecuredTaskRequired(ProGetSecuredTask.BuildsView)]
internal class BuildOverviewPage : BuildPageBase
{
    /// <summary>
    /// Passes the id as the "BuildId" argument, which is the same name the missing-build error
    /// below reports.
    /// </summary>
    public static string BuildUrl(int projectBuildId) => HttpArgumentProvider.BuildUrl<BuildOverviewPage>(Arg("BuildId", projectBuildId));
    /// <summary>
    /// Builds the link from a page that already has a build loaded, using the BuildPageBase helper.
    /// </summary>
    public static string BuildUrl(BuildPageBase input) => BuildUrl<BuildOverviewPage>(input);

    protected override void CreateChildControlsInternal(ContentContainer content)
    {
        // The page has nothing to show without build data, so a missing BuildInfo is reported as a
        // bad BuildId argument rather than rendering empty sections.
        if (this.BuildInfo is null)
            throw new HttpArgumentException(nameof(BuildId), "BuildId is required.");

        // build holds the flat row fields shown in the table; details holds the related
        // collections: comments, packages, vulnerabilities and licenses.
        var build = this.BuildInfo.ProjectBuilds_Extended;
        var details = this.BuildInfo;

        this.Title = build.Project_Name + " " + build.Build_Number;

        // The div is hidden when there are no comments, and it is passed as the update target to
        // the edit and delete links so those actions refresh only this list. Comments are listed
        // newest first.
        var ctlComments = new Div { Class = "comments", Visible = details.ProjectBuildComments.Count > 0 };
        ctlComments.Controls.Add(details.ProjectBuildComments.OrderByDescending(c => c.CommentedOn_Date).Select(c => {
            return new Div(
                new Div(
                    new Span("Added " + WUtil.FormatUtcDateTime(c.CommentedOn_Date, DateTimeFormat.Full) + " by " + c.CommentedBy_User_Name) { Class = "added-text" },
                    new Div(c.Comment_Text) { Class = "comment-text" }
                ) { Class = "comment-content" },
                new Div(
                    new SmallEditButtonLink { Href = CreateOrEditCommentPage.BuildUrl(c.ProjectBuild_Id, c.Comment_Sequence) }.ToModalLink(update: ctlComments).ToSecuredLink(ProGetSecuredTask.BuildsEdit),
                    new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync(DeleteCommentAsync, c.ProjectBuild_Id, c.Comment_Sequence), "Are you sure you want to delete this comment? This cannot be undone.") { UpdateOnClose = ctlComments }.ToSecuredLink(ProGetSecuredTask.BuildsEdit)
                ) { Class = "comment-buttons" }
            ) { Class = "comment" };
        }));

        // Both chart lists must be assigned on each branch because the page layout below reads
        // their Count.
        List<PieChartItem> vulnData, licenseData;
        // For free, edge-node or invalid licenses, the charts show fixed sample numbers, and the
        // "Showing Sample Data" box is shown under the same condition.
        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            vulnData = [
                new PieChartItem("Critical", 3, GetSeverityColor("Critical")),
                new PieChartItem("High", 6, GetSeverityColor("High")),
                new PieChartItem("Medium", 4, GetSeverityColor("Medium")),
            ];

            licenseData = [
                new PieChartItem("Apache-2.0", 5),
                new PieChartItem("GPL-3.0", 12),
                new PieChartItem("MIT", 7),
                new PieChartItem("BSD-2-Clause", 3)
            ];
        }
        else
        {
            // Links each vulnerability to its package names by Pgvd_Id, then to this build's
            // packages by PackageName_Id. The filter keeps only matches whose build package
            // version falls within AffectedVersions. The "== true" drops versions that cannot be
            // resolved. Grouping by Pgvd_Id counts a vulnerability once even if it hits several
            // packages. Those groups are then grouped by the severity of their first entry, with a
            // null severity becoming "Unknown". Example: vuln A matches two packages and vuln B
            // matches one, both High, which gives a single High slice of 2.
            vulnData = details.PgvdVulnerabilities_Extended
                .Join(
                    details.PgvdPackageNames_Extended,
                    vuln => vuln.Pgvd_Id,
                    vulnPackage => vulnPackage.Pgvd_Id,
                    (vuln, vulnPackage) => new { vuln, vulnPackage }
                )
                .Join(
                    details.ProjectBuildPackages_Extended,
                    a => a.vulnPackage.PackageName_Id,
                    package => package.PackageName_Id,
                    (a, package) => new { a, package }
                )
                .Where(a => PackageVersionId.FromTable(a.package)?.ToVersion()?.IsInRange(a.a.vulnPackage.AffectedVersions) == true)
                .GroupBy(
                    a => a.a.vuln.Pgvd_Id,
                    a => a.a.vuln
                )
                .GroupBy(
                    vulnGroup => vulnGroup.First().ScoreSeverity_Text ?? "Unknown",
                    vulnGroup => vulnGroup
                )
                .Select(severityGroup => new PieChartItem(severityGroup.Key, severityGroup.Count(), GetSeverityColor(severityGroup.Key)))
                .ToList();

            // The GroupJoin with DefaultIfEmpty keeps packages that have no license rows by giving
            // them an "Unknown" placeholder. Each package-license pair becomes one row, so a
            // package with two licenses counts in both slices. Example: three MIT packages and one
            // unlicensed package give MIT 3 and Unknown 1.
            licenseData = details.ProjectBuildPackages_Extended
                .GroupJoin(
                    details.PackageLicenses_Extended,
                    package => package.PackageVersion_Id,
                    license => license.PackageVersion_Id,
                    (package, pl) => new { package, pl }
                )
                .SelectMany(
                    a => a.pl.DefaultIfEmpty(new PackageLicenses_Extended { Title_Text = "Unknown", External_Id = null, Package_Name = null, Package_Version = null, PackageType_Name = null }),
                    (a, license) => new { Title = license.Title_Text, VersionId = a.package.PackageVersion_Id }
                )
                .GroupBy(
                    p => p.Title ?? "Unknown",
                    p => p
                )
                .Select(p => new PieChartItem(p.Key, p.Count()))
                .ToList();
        }

        // In the Last Analysis cell, code "N" gets the suffix " (Unresolved)" when there are
        // unresolved issues, " (Resolved)" when there are issues but none are unresolved, and no
        // suffix when there are no issues. The colour for "N" is Error, Info and Error for those
        // three cases respectively. Code "W" is Warning, "E" and "I" are solid Error, and any
        // other code is Success. The date text follows the block even when no analysis has been
        // done. The chart placeholders and the "No comments" text use the reverse of the
        // conditions that show the charts and the comment list.
        content.Add(
            new InfoBox(
                InfoBoxType.Info,
                new H2("Showing Sample Data"),
                new P("ProGet Free Edition does not support vulnerability or licensing scanning, so the charts and issues shown below are simulated based on sample data.")
            ) { Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid },
            new InfoBox(
                InfoBoxType.Info,
                new P("This build has not yet been analyzed."),
                new P("ProGet will routinely analyze your active builds for new vulnerabilities or unwanted licenses in the packages it uses. ", "You can also run an on-demand analysis by clicking the \"[analyze]\" button in the Build Details section. ", "See our ", PrivobexDocsLink.ScaReleaseAnalysisAndIssues("SCA Release Analysis & Issues"), " documentation for more information.")
            ) { Visible = build.LastAnalyzed_Date == null },
            new TwoColumnContainer(
                new TitledContainer(
                    "Build Details",
                    new AhTable {
                        new ("Created", WUtil.FormatUtcDateTime(build.Created_Date, DateTimeFormat.Full)),
                        new ("Status", build.BuildStatus_Code == "A" ? "Active" : "Inactive"),
                        new ("Release", build.Release_Number ?? "-"),
                        new ("Build Stage", new AhTableCell(build.ProjectBuildStage_Name, " ", new A(PromoteBuildPage.BuildUrl(build.ProjectBuild_Id), "[promote]").ToModalLink(content).ToSecuredLink(ProGetSecuredTask.BuildsEdit))),
                        new (
                            "Last Analysis",
                            new SimplePageControl(
                                build.LastAnalyzed_Date == null
                                    ? new InfoBlock("Not analyzed") { Solid = false, BlockType = InfoBlockType.Light }
                                    : new InfoBlock(Data.Domains.PackageAnalysisResults.GetName(build.LastAnalyzed_Result_Code) + (build.LastAnalyzed_Result_Code == "N" ? build.IssueCount > 0 ? build.Unresolved_Issue_Count > 0 ? " (Unresolved)" : " (Resolved)" : null : null))
                                    {
                                        BlockType = build.LastAnalyzed_Result_Code switch
                                        {
                                            "N" => build.IssueCount > 0 ? build.Unresolved_Issue_Count > 0 ? InfoBlockType.Error : InfoBlockType.Info : InfoBlockType.Error,
                                            "W" => InfoBlockType.Warning,
                                            "E" or "I" => InfoBlockType.Error,
                                            _ => InfoBlockType.Success
                                        },
                                        Solid = build.LastAnalyzed_Result_Code == "I" || build.LastAnalyzed_Result_Code == "E"
                                    },
                                " on " + WUtil.FormatUtcDateTime(build.LastAnalyzed_Date, DateTimeFormat.Full) + " ",
                                new A(AnalyzeBuildPage.BuildUrl(build.ProjectBuild_Id), "[analyze]").ToModalLink(content).ToSecuredLink(ProGetSecuredTask.BuildsEdit)
                            )
                        ),
                        new ("Total Packages", new A(ListBuildPackagesPage.BuildUrl(this), build.PackageCount.ToString()))
                    }
                ),
                new TitledContainer("Licenses Used by Build",
                    new PieChart(licenseData) { Visible = licenseData.Count > 0 },
                    new P(new I("This project has no known licenses.")) { Visible = licenseData.Count <= 0 }
                )
            ),
            new TwoColumnContainer(
                new TitledContainer(new TitledContainerHeading("Comments", new A(CreateOrEditCommentPage.BuildUrl(build.ProjectBuild_Id, null), "add").ToModalLink(update: ctlComments).ToSecuredLink(ProGetSecuredTask.BuildsEdit)),
                    new Div("No comments have been added.") { Visible = details.ProjectBuildComments.Count <= 0 },
                    ctlComments
                ),
                new TitledContainer(
                    "Vulnerabilities in Build",
                    new PieChart(vulnData) { Visible = vulnData.Count > 0 },
                    new P(new I("This build has no known vulnerabilities.")) { Visible = vulnData.Count <= 0 }
                )
            )
        );
    }

    /// <summary>
    /// Export SBOM has no permission wrapper here, while Edit Build requires BuildsEdit.
    /// </summary>
    protected override IEnumerable<A> GetMultiButtonLinks()
    {
        yield return new A(ExportSbomPage.BuildUrl(this.BuildId), "Export SBOM").ToModalLink();
        yield return new A(CreateOrEditBuildPage.BuildUrl(this.BuildId, null), "Edit Build").ToModalLink().ToSecuredLink(ProGetSecuredTask.BuildsEdit);
    }

    /// <summary>
    /// The Ajax method has its own BuildsEdit requirement, so a delete call is checked even though
    /// the button is already hidden from users without that task.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.BuildsEdit)]
    private static Task DeleteCommentAsync(int buildId, int seq)
        => DB.Projects_DeleteBuildCommentAsync(buildId, seq);

    /// <summary>
    /// Adds the page-specific stylesheet that styles the comment, comment-content and
    /// comment-buttons classes used above.
    /// </summary>
    protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/projects/builds/buildoverviewpage.cs.css"));

    /// <summary>
    /// Maps the severity text used as the vulnerability chart keys to slice colours. "Unknown" and
    /// any text not listed get the fallback colour.
    /// </summary>
    internal static string GetSeverityColor(string score_text)
    {
        return score_text switch
        {
            "Critical" => "#cb2431",
            "High" => "#f16633",
            "Medium" => "#48729d",
            "Low" => "#28a745",
            _ => "#666d76",
        };
    }
}

/*
 * Renders the list of one project's builds, filtered by status, count and release values taken
 * from the query string. CreateChildControls first builds the filter selects, the banner, the
 * bulk-edit box and an empty table. It then queries the builds with the current filter values and
 * adds one row per build, or one message row when nothing matches. CreateAnalysisResultBlock turns
 * each build's last analysis result into the colored block shown in the Issues column. The private
 * BuildUrl keeps the active filters, so switching bulk edit on or off does not reset them.
 */
using System.Collections.Immutable;

using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Web.WebApplication;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[PageTitle("Project Builds")]
[CanonicalUrl("/projects/builds")]
[SecuredTaskRequired(ProGetSecuredTask.Projects_ManagePackages)]
internal sealed class ListBuildsPage : ProjectPageBase
{
    [QueryStringArgument]
    public override int? ProjectId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Count { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Status { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Release { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }

    /// <summary>
    /// Carries only the project id, so a page opened from this link starts with the default
    /// filters: active builds, 100 rows, any release.
    /// </summary>
    public static string BuildUrl(int projectId) => HttpArgumentProvider.BuildUrl<ListBuildsPage>(Arg("ProjectId", projectId));

    /// <summary>
    /// Rebuilds the current URL with Count, Status and Release unchanged and only the bulk-edit
    /// flag replaced. The "bulk edit" link and the "Exit bulk edit" button both use it.
    /// </summary>
    private string BuildUrl(bool bulkEdit)
    {
        return HttpArgumentProvider.BuildUrl<ListBuildsPage>(
            Arg("ProjectId", this.ProjectId),
            Arg("Count", Count),
            Arg("Status", Status),
            Arg("Release", Release),
            Arg("BulkEdit", bulkEdit)
        );
    }

    internal static InfoBlock CreateAnalysisResultBlock(ProjectBuilds_Extended build)
    {
        // A build with no analysis date gets this warning whatever its result code holds.
        if (build.LastAnalyzed_Date == null)
        {
            return new InfoBlock(InfoBlockType.Warning, "Not yet analyzed") { Solid = false };
        }

        try
        {
            var title = PackageAnalysisResults.GetName(build.LastAnalyzed_Result_Code);
            var type = InfoBlockType.Error;

            // For code "N" the title gets a suffix from the issue counts. If some issues are still
            // unresolved it gets "(Unresolved)" and stays an error. If issues exist but none are
            // unresolved it gets "(Resolved)" and becomes a notice.
            if (build.LastAnalyzed_Result_Code == "N")
            {
                if (build.IssueCount > 0 && build.Unresolved_Issue_Count > 0)
                {
                    // not resolved
                    title += " (Unresolved)";
                }
                else if (build.IssueCount > 0)
                {
                    title += " (Resolved)";
                    type = InfoBlockType.Notice;
                }
            }

            // Maps the result code to a color: "N" uses the type chosen above, "W" gives a
            // warning, "E" and "I" give an error, and any other code gives information.
            return new InfoBlock(title)
            {
                BlockType = build.LastAnalyzed_Result_Code switch
                {
                    "N" => type,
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
            // If any step above throws, the cell falls back to an error block titled with the name
            // for code "E".
            return new InfoBlock(PackageAnalysisResults.GetName("E"))
            {
                BlockType = InfoBlockType.Error,
                Solid = false
            };
        }
    }

    protected override void CreateChildControls()
    {
        // An unknown project ends the request with a 404 before any controls are built.
        if (this.Project.Value == null)
            throw new HttpException(404, $"Project (ID={this.ProjectId}) not found.");

        this.Title = this.Project.Value.Project_Name + " Builds";

        // The empty value stands for the default "Active" filter. The query below turns a missing
        // Status into "A".
        var bstatus = new Select
        {
            Options = {
                new Option("Active", ""),
                new Option("(any status)", "any"),
                new Option("Archived", "U"),
            }
        };

        // The empty value means the default of 100 rows.
        var count = new Select
        {
            Options = {
                new Option("100", ""),
                new Option("1000", "1000"),
                new Option("All", "all"),
            }
        };

        var releaseFilter = new AhTextInput();

        // The table starts empty and gets its rows after the query. Rows can be selected only in
        // bulk edit mode.
        var builds = new AhTable(
            new AhTableHeaderRow("Build", "Status", "Created", "Release", "Issues", "# Licenses", "# Packages", "# Vulnerabilities"),
            Array.Empty<AhTableRow>()
        )
        {
            ID = "builds",
            AllowSelecting = this.BulkEdit
        };

        // page content
        this.HeadContent.Add(
            new SimpleFilter(builds)
            {
                { "Count", count },
                { "Release", releaseFilter },
                { "Status", bstatus }
            }
        );

        // The bulk-edit notice and its buttons are shown only in bulk edit mode. The "bulk edit"
        // link in the heading is shown only outside it.
        this.MainContent.Add(
            new ProGetBanner(
                this.Title,
                new MarkdownTextElement(this.Project.Value.Project_Description ?? string.Empty),
                new BannerSection("Status:", bstatus),
                new BannerSection("Count:", count),
                new BannerSection("Release:", releaseFilter)
            ) {
                { "Projects", ListProjectsPage.BuildUrl(null) },
                { this.Project.Value.Project_Name, ProjectOverviewPage.BuildUrl(this.ProjectId.Value) },
            },
            new ContentContainer(
                new InfoBox(InfoBoxType.Notice,
                           new P("Bulk Edit Mode is currently enabled, which allows you to resolve and delete multiple issues by selecting them and using one of the buttons below. "),
                           new ActionButtonContainer(
                                new ButtonLink(BulkEditBuildsPage.BuildUrl(this.ProjectId.Value), "Edit or Promote selected") { Color = ButtonColor.Primary, Solid = true }.ToModalLink(),
                                new ButtonLink(BulkDeleteBuildsPage.BuildUrl(), "Delete selected") { Color = ButtonColor.Error, Solid = true }.ToModalLink(),
                                new ButtonLink(this.BuildUrl(false), "Exit bulk edit") { Solid = false, Color = ButtonColor.Secondary }
                            )) { Visible = this.BulkEdit },
                new TitledContainer(
                    new TitledContainerHeading(
                        "Builds",
                        new A(this.BuildUrl(true), "bulk edit") { Visible = !this.BulkEdit }
                    ),
                    builds
                )
            )
        );

        // Example: with no Status and no Count, the second argument is false, the status filter is
        // "A" and the limit is 100. With Status "U" the flag is true and the filter is "U". Count
        // "all" passes a null limit.
        var builds_data = DB.Projects_GetBuilds(
            this.ProjectId,
            Status == "any" || Status == "U",
            Status == null ? "A" : AH.NullIf(Status, "any"),
            this.Release,
            Count switch { "1000" => 1000, "all" => null, _ => 100 }
        );

        foreach (var build in builds_data)
        {
            // Each row's DataId is the build id, so rows selected in bulk edit mode identify
            // builds.
            builds.AddRow(
                new AhTableRow(
                    new A(BuildOverviewPage.BuildUrl(build.ProjectBuild_Id), build.Build_Number),
                    BuildStatus.GetName(build.BuildStatus_Code),
                    WUtil.FormatUtcDateTime(build.Created_Date, DateTimeFormat.Short),
                    build.Release_Number,
                    CreateAnalysisResultBlock(build),
                    build.LicenseCount,
                    build.PackageCount,
                    build.Vulnerability_Count
                ) { DataId = build.ProjectBuild_Id.ToString() }
            );
        }

        if (builds.Body.Rows.Count == 0)
        {
            // The message spans all eight header columns.
            builds.AddRow(
                new AhTableCell("There are no builds to display.") {  ColumnSpan = 8 }
            );
        }
    }
}

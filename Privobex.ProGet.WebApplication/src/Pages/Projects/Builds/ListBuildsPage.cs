/*
 * Renders the build list for one project, filtered by status, release and a row limit read from
 * the query string. CreateChildControls loads the project and builds the banner, the filter
 * controls and an empty table. It places them on the page, then queries builds with the mapped
 * filter values and fills the table, adding a placeholder row when nothing matched. BuildUrl(bool)
 * rebuilds the current URL with every filter kept, so switching bulk-edit mode keeps the same
 * view. GetAnalysisResultBlock turns a build's last analysis result into the colored block shown
 * in the Issues column.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds
{
    [PageTitle("Project Builds")]
    [CanonicalUrl("/projects/builds")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewProjects)]
    internal sealed class ListBuildsPage : ProGetSimplePage
    {
        /// <summary>
        /// Required argument; every query and link on the page is scoped to this project.
        /// </summary>
        [QueryStringArgument]
        public int ProjectId { get; set; }
        /// <summary>
        /// Kept as the raw query-string text and turned into a page size only when builds are
        /// queried.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Release { get; set; }
        /// <summary>
        /// When true, table rows become selectable and the bulk-edit info box shows, while the
        /// "bulk edit" link is hidden.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool BulkEdit { get; set; }

        /// <summary>
        /// Carries only the project id, so the page opens with its default filters.
        /// </summary>
        public static string BuildUrl(int projectId) 
        {
            return HttpArgumentProvider.BuildUrl<ListBuildsPage>(SimplePageBase.Arg(nameof(ProjectId), projectId));
        }
        /// <summary>
        /// Repeats the current Count, Status and Release values and sets BulkEdit to the given
        /// flag, so entering or leaving bulk edit keeps the active filters.
        /// </summary>
        private string BuildUrl(bool bulkEdit) 
        {
            return HttpArgumentProvider.BuildUrl<ListBuildsPage>(
                SimplePageBase.Arg(nameof(ProjectId), ProjectId),
                SimplePageBase.Arg(nameof(Count), Count),
                SimplePageBase.Arg(nameof(Status), Status),
                SimplePageBase.Arg(nameof(Release), Release),
                SimplePageBase.Arg(nameof(BulkEdit), bulkEdit)
            );
        }
        protected override void CreateChildControls()
        {
            // A missing project ends the request with a 404 before any controls are built.
            var project = DB.Projects_GetProject(ProjectId: ProjectId);
            if (project == null)
                throw new HttpException(404, $"Project (ID={this.ProjectId}) not found.");

            this.Title = project.Project_Name + " Builds";

            var statusSelect = new Select(
                new Option("Active"),
                new Option("(any status)", "any"),
                new Option("Archived", "U")
            );
            var countSelect = new Select(
                new Option("100"),
                new Option("1000", "1000"),
                new Option("All", "all")
            );
            var releaseFilter = new AhTextInput();

            // The eight header columns set the width that the empty-result row spans below.
            var buildsTable = new AhTable(new AhTableHeaderRow("Build", "Status", "Created", "Release", "Issues", "# Licenses", "# Packages", "# Vulnerabilities")) { ID = "builds", AllowSelecting = BulkEdit };

            // Registers the three inputs under the same argument names the page reads back from
            // the query string.
            this.HeadContent.Add(new SimpleFilter(buildsTable) { { nameof(Count), countSelect }, { nameof(Release), releaseFilter }, { nameof(Status), statusSelect } });

            this.MainContent.Add(
                new ProGetBanner(
                    this.Title,
                    new MarkdownTextElement(project.Project_Description ?? string.Empty),
                    new BannerSection("Status:", statusSelect),
                    new BannerSection("Count:", countSelect),
                    new BannerSection("Release:", releaseFilter)
                )
                {
                    { "Projects", ListProjectsPage.BuildUrl() },
                    { project.Project_Name, ProjectOverviewPage.BuildUrl(this.ProjectId) }
                },
                new ContentContainer(
                    new InfoBox(
                        InfoBoxType.Info,
                        new P("Bulk Edit Mode is currently enabled, which allows you to resolve and delete multiple issues by selecting them and using one of the buttons below. "),
                        new ActionButtonContainer(
                            new ButtonLink(BulkEditBuildsPage.BuildUrl(ProjectId), "Edit or Promote selected") { Color = ButtonColor.Primary, Solid = true }.ToModalLink(),
                            new ButtonLink(BulkDeleteBuildsPage.BuildUrl(), "Delete selected") { Color = ButtonColor.Warning, Solid = true }.ToModalLink(),
                            new ButtonLink(this.BuildUrl(false), "Exit bulk edit") { Solid = false, Color = ButtonColor.Secondary }
                        )
                    ) { Visible = this.BulkEdit },
                    new TitledContainer(
                        new(
                            "Builds",
                            new A(this.BuildUrl(true), "bulk edit") { Visible = !this.BulkEdit }
                        ),
                        buildsTable
                    )
                )
            );

            // Mapping, traced: a missing Status sends "A", "any" becomes null through NullIf and
            // "U" passes through unchanged. OnlyActive is true only for "any" or "U". Count "1000"
            // gives 1000, "all" gives null and any other value, missing included, gives 100.
            var filteredBuilds = DB.Projects_GetBuilds(
                ProjectId: ProjectId,
                OnlyActive: this.Status == "any" || this.Status == "U",
                Status: this.Status == null ? "A" : AH.NullIf(this.Status, "any"),
                ReleaseNumber: this.Release,
                ItemsPerPage: this.Count switch
                {
                    "1000" => 1000,
                    "all" => null,
                    _ => 100
                }
            );
            foreach (var build in filteredBuilds)
            {
                // DataId carries the build id on each row, alongside the link to that build's
                // overview.
                buildsTable.AddRow(
                    new AhTableRow(
                        new A(BuildOverviewPage.BuildUrl(build.ProjectBuild_Id), build.Build_Number),
                        BuildStatus.GetName(build.BuildStatus_Code),
                        WUtil.FormatUtcDateTime(build.Created_Date, DateTimeFormat.Short),
                        build.Release_Number,
                        GetAnalysisResultBlock(build),
                        build.LicenseCount,
                        build.PackageCount,
                        build.Vulnerability_Count
                    ) { DataId = build.ProjectBuild_Id.ToString() }
                );
            }
            // The check runs after the loop, so the placeholder is added only when the query
            // returned no builds.
            if (buildsTable.Body.Rows.Count == 0)
            {
                buildsTable.AddRow(new AhTableCell("There are no builds to display.") { ColumnSpan = 8 });
            }
        }

        /// <summary>
        /// Builds without an analysis date get a warning block. Otherwise the block's color comes
        /// from the result code, and "N" results also depend on issue counts.
        /// </summary>
        internal static InfoBlock GetAnalysisResultBlock(ProjectBuilds_Extended build)
        {
            if (!build.LastAnalyzed_Date.HasValue)
                return new InfoBlock(InfoBlockType.Warning, "Not yet analyzed") { Solid = false };

            try
            {
                string resultName = PackageAnalysisResults.GetName(build.LastAnalyzed_Result_Code);
                var color = InfoBlockType.Error;

                // For "N", a build with issues still unresolved keeps the error color with "
                // (Unresolved)" added. A build whose issues are all resolved gets " (Resolved)"
                // and the info color. A build with no issues keeps the plain name in error color.
                if (build.LastAnalyzed_Result_Code == "N")
                {
                    if (build.IssueCount > 0 && build.Unresolved_Issue_Count > 0)
                    {
                        resultName += " (Unresolved)";
                    }
                    else if (build.IssueCount > 0)
                    {
                        resultName += " (Resolved)";
                        color = InfoBlockType.Info;
                    }
                }

                // "W" maps to warning and "E" and "I" to error. Any other code, apart from "N",
                // shows as success.
                return new InfoBlock(resultName)
                {
                    BlockType = build.LastAnalyzed_Result_Code switch
                    {
                        "N" => color,
                        "W" => InfoBlockType.Warning,
                        "E" => InfoBlockType.Error,
                        "I" => InfoBlockType.Error,
                        _ => InfoBlockType.Success
                    },
                    Solid = false
                };
            }
            catch
            {
                // If anything in the try block throws, such as the name lookup, the column falls
                // back to the "E" result name in error color rather than failing the whole page.
                return new InfoBlock(PackageAnalysisResults.GetName("E"))
                {
                    BlockType = InfoBlockType.Error,
                    Solid = false
                };
            }
        }
    }
}

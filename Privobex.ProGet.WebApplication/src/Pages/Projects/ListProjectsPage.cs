/*
 * Renders the projects list. It loads one dashboard row per project and builds a table that links
 * each project to its overview, its builds list and its latest build, with a colored block for the
 * latest analysis result. Above the table it places one of several boxes, chosen by whether any
 * projects exist, the bulk-delete query flag and the license edition. It may also put an error box
 * at the very top when the package-analysis scheduled task last started more than two days ago.
 * The banner, the tabs with create, import and stages links, and the assembled column then go into
 * MainContent, while the stylesheet is attached separately.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Pages.Administration.Projects;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;
using Privobex.ProGet.WebApplication.Pages.Sca;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.HelpLinks;
using Privobex.Web.Controls.Layout;
using static Privobex.Web.Controls.SimpleControlCollection;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [CanonicalUrl("/projects")]
    [PageTitle("Projects")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageProjects)]
    internal sealed class ListProjectsPage : ProGetSimplePage
    {
        /// <summary>
        /// Optional query flag, false when absent. When true it enables row selection in the table,
        /// shows the bulk-delete warning box instead of any licensing notice, and hides the "bulk
        /// delete" link.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool BulkDelete { get; set; }

        // changes to query string key names will break bookmarks
		public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListProjectsPage>();
        /// <summary>
        /// Passing true yields the bulk-delete URL used by the heading link. The public
        /// parameterless overload yields the plain URL, which the "Exit bulk delete" button uses to
        /// leave that mode.
        /// </summary>
        private static string BuildUrl(bool? bulkEdit) => HttpArgumentProvider.BuildUrl<ListProjectsPage>(Arg(nameof(BulkDelete), bulkEdit));

        /// <summary>
        /// The whole control tree is rebuilt on each request. The table is filled first so it can
        /// be placed inside mainCol later, and the stale-analysis box is inserted last at index 0
        /// so it still appears first.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Static local function, so it cannot capture page state. It turns one dashboard row
            // into the status cell shown in the last column.
            static InfoBlock getAnalysisBlock(Projects_WithLatestBuild project)
            {
                // Without a last-analyzed date the result code is ignored entirely and a gray "Not
                // yet analyzed" block is shown.
                if (!project.Latest_LastAnalyzed_Date.HasValue)
                {
                    return new InfoBlock(InfoBlockType.Gray, "Not yet analyzed") { Solid = false };
                }

                // Any exception from GetName or the code below is caught and replaced by the
                // display name for code "E" in error style, so one bad row cannot break the page.
                try
                {
                    var name = PackageAnalysisResults.GetName(project.Latest_LastAnalyzed_Result_Code);
                    // This default only matters for code "N"; every other code takes its block
                    // type from the switch below.
                    var infoBlockType = InfoBlockType.Error;

                    // For code "N" the issue counts refine the label. With total 3 and unresolved
                    // 2 it gets " (Unresolved)" and stays Error. With total 3 and unresolved 0 it
                    // gets " (Resolved)" and becomes Success. With total 0 there is no suffix and
                    // it stays Error.
                    if (project.Latest_LastAnalyzed_Result_Code == "N")
                    {
                        if (project.Latest_Total_Issue_Count > 0 && project.Latest_Unresolved_Issue_Count > 0)
                        {
                            name += " (Unresolved)";
                        }
                        else if (project.Latest_Total_Issue_Count > 0)
                        {
                            infoBlockType = InfoBlockType.Success;
                            name += " (Resolved)";
                        }
                    }

                    // The switch picks the block type: "N" uses the value computed above, "W" is
                    // gray, "E" and "I" are errors, and any other code falls back to Information.
                    return new InfoBlock(name)
                    {
                        BlockType = project.Latest_LastAnalyzed_Result_Code switch
                        {
                            "N" => infoBlockType,
                            "W" => InfoBlockType.Gray,
                            "E" => InfoBlockType.Error,
                            "I" => InfoBlockType.Error,
                            _ => InfoBlockType.Information,
                        },
                        Solid = false
                    };
                }
                catch
                {
                    // Fallback block reached only through the catch above.
                    return new InfoBlock(PackageAnalysisResults.GetName("E")) { BlockType = InfoBlockType.Error, Solid = false };
                }
            }

            // The four header columns must stay aligned with the four cells added per row below.
            // Selection is allowed only in bulk-delete mode.
            var projectsTable = new AhTable(
                new AhTableHeaderRow("Name", "# Builds", "Latest Build", "Latest Build Status")
            )
            {
                ID = "projects",
                AllowSelecting = this.BulkDelete,
                Classes = { "projects-table" }
            };
            
            // Each row carries the project fields plus its latest build and latest analysis
            // values. The row count also decides between the empty-state introduction and the
            // table.
            var projects = DB.Projects_GetProjectsDashboard();

            foreach (var project in projects)
            {
                // A project without a latest build id gets plain text; otherwise the cell links to
                // that build's overview, labeled with its build number.
                object latestBuild = project.Latest_ProjectBuild_Id == null
                    ? new Span("No active builds")
                    : new A(
                        BuildOverviewPage.BuildUrl(project.Latest_ProjectBuild_Id.Value), 
                        project.Latest_Build_Number
                    );

                // Cells are, in order: project link, build-count link to the builds list (a null
                // count shows "0"), latest build, and analysis block.
                projectsTable.AddRow(
                    new AhTableRow(
                        new A(
                            ProjectOverviewPage.BuildUrl(project.Project_Id), 
                            project.Project_Name
                        ),
                        new A(
                            ListBuildsPage.BuildUrl(project.Project_Id), 
                            project.Total_Build_Count?.ToString() ?? "0"
                        ),
                        latestBuild,
                        getAnalysisBlock(project)
                    )
                    {
                        // Tags the row with the project id, so selected rows in bulk mode can be
                        // tied to their projects.
                        DataId = project.Project_Id.ToString()
                    }
                );
            }

            // Collects every control shown under the tabs.
            var mainCol = new SimplePageControl();

            // Cleared only when there are no projects. When false, the tab bar is told not to show
            // its action links, since the empty-state box already offers Create and Import.
            bool hasIssueCount = true;
            // With no projects the table is never added; an introduction with Create Project and
            // Import SBOM buttons is shown instead.
            if (projects.Count == 0)
            {
                hasIssueCount = false;
                mainCol.Controls.Add(
                    new H2("What is Reporting & Software Composition Analysis?"),
                    new P(
						"ProGet's ",
						PrivobexDocsLink.ScaOverview("Reporting & Software Composition Analysis (SCA) features"),
						" can help you identify vulnerabilities and license violations in your applications by keeping track of the open-source and third-party software components (i.e. packages) they use. " +
						"This is done integrating ProGet into your CI/CD pipeline, where it will generate Software Bill of Materials (SBOM) documents and continuously monitor those SBOMs for vulnerabilities and licensing issues."
					),
                    InfoBox.Info(
                        new H2("Next Step: Integrate Into Your CI/CD Pipeline"),
                        new P("Software Composition Analysis is done integrating ProGet into your CI/CD pipeline, where it will generate Software Bill of Materials (SBOM) documents and continuously monitor those SBOMs for vulnerabilities and licensing issues. You can also manually import SBOM documents or create projects."),
                        new ActionButtonContainer(new MultiButtonLink(
                            PrivobexDocsLink.ScaSbomCiCd("Learn about SBOMs and CI/CD"), 
                            new A(CreateOrEditProjectPage.BuildUrl(), "Create Project").ToModalLink().ToSecuredLink(ProGetSecuredTask.ManageBuilds), 
                            new A(ImportSbomPage.BuildUrl(), "Import SBOM").ToModalLink().ToSecuredLink(ProGetSecuredTask.ManageSoftware)
                        ))
                    )
                );
            }
            else
            {
                // These branches exclude each other, so in bulk-delete mode no licensing notice
                // appears even on a limited edition.
                if (BulkDelete)
                {
                    // "Delete selected" opens BulkDeleteProjectsPage as a modal. "Exit bulk
                    // delete" returns to the URL without the flag.
                    mainCol.Controls.Add(
                        InfoBox.Warning(
                            new P("Bulk Delete Mode is currently enabled, which allows you to delete multiple projects by selecting them and using one of the buttons below. "),
                            new ActionButtonContainer(
                                new ButtonLink(BulkDeleteProjectsPage.BuildUrl(), "Delete selected")
                                {
                                    Color = ButtonColor.Warning,
                                    Solid = true
                                }.ToModalLink(),
                                new ButtonLink(BuildUrl(), "Exit bulk delete")
                                {
                                    Solid = false,
                                    Color = ButtonColor.Gray
                                }
                            )
                        )
                    );
                }
                else if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
                {
                    // Shown for free, edge-node or invalid licenses, where the routine analysis
                    // does not run.
                    mainCol.Controls.Add(
                        new CuteInfoBox(
                            "SCA Analysis is Not Supported in ProGet Free",
                            new SimplePageControl(
                                new P("ProGet can routinely analyze eyour builds for compliance, but in ProGet Free you must do this manually.")
                            ),
                            "shrug.svg"
                        ) { 
                            BoxType = InfoBoxType.Warning, 
                            Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                        }
                    );
                }
                else if (!LicensingInformation.IsEnterpriseEdition)
                {
                    // Reached for non-enterprise licenses that are not free, edge-node or invalid.
                    // Active builds are summed over all projects: for example 300 + 250 = 550,
                    // which is above 500, so the notice appears reporting 550 builds across 2
                    // projects.
                    var totalBuildCount = projects.Sum(p => p.Active_Build_Count);
                    if (totalBuildCount > 500)
                    {
                        mainCol.Controls.Add(
                            new CuteInfoBox(
                                "SCA Analysis Limited in ProGet Basic",
                                new SimplePageControl(
                                    new P("ProGet Basic only supports up to one thousand active builds. Any builds beyond that will be analyzed as \"inconclusive\" during the routine (overnight) compliance analysis scheduled task. Consider upgrading to ProGet Enterprise or archiving your builds."),
                                    new P($"You currently have {totalBuildCount} active builds across {projects.Count} projects.")
                                ),
                                "shrug.svg"
                            ) {
                                BoxType = InfoBoxType.Warning
                            }
                        );
                    }
                }

                // The heading's "bulk delete" link is hidden while bulk mode is already on, and
                // shown only to users authorized for ManageBuilds.
                mainCol.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Projects",
                            new A(BuildUrl(true), "bulk delete")
                            {
                                Visible = !BulkDelete
                            }.ToSecuredLink(ProGetSecuredTask.ManageBuilds)
                        ),
                        projectsTable
                    )
                );
    

                // Loads all scheduled tasks and keeps the first whose type code is
                // "PackageAnalyzer"; the result is null when none exists.
                var routinePackageAnalysisTask = DB.ScheduledTasks_GetScheduledTasks().FirstOrDefault(t => t.ScheduledTaskType_Code == "PackageAnalyzer");
                // The stale-analysis warning is shown only to users who can run scheduled jobs,
                // since its button starts the job, and only when the task exists.
                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ExecuteScheduledJobs)
                    && routinePackageAnalysisTask != null)
                {
                    // A task with no recorded start produces no warning at all.
                    if (routinePackageAnalysisTask.LastExecution_Start_Date != null)
                    {
                        // The start date is compared against current UTC time, matching the UTC
                        // formatting used in the message. A start 3 days ago exceeds 2 days and
                        // shows the box; a start exactly 2 days ago does not, because the
                        // comparison is strictly greater.
                        var launched = DateTime.UtcNow;
                        if ((launched.Subtract(routinePackageAnalysisTask.LastExecution_Start_Date!.Value) > TimeSpan.FromDays(2)))
                        {
                            // Inserted at index 0 so the error sits above any licensing notice and
                            // the projects table.
                            mainCol.Controls.Insert(
                                0,
                                InfoBox.Error(
                                    new H2("Compliance Analysis May Be Outdated"),
                                    new P(
                                        "ProGet routinely analyzes your builds and packages using the ",
                                        new A(ScheduledJobsOverviewPage.BuildUrl(), ScheduledTaskTypes.GetName("PackageAnalyzer") + " scheduled job"),
                                        "."
                                    ),
                                    new P(new B(
                                        routinePackageAnalysisTask?.LastExecution_Start_Date == null
                                            ? "However, this job has never been run."
                                            : "However, this job has not run since " + WUtil.FormatUtcDateTime(routinePackageAnalysisTask.LastExecution_Start_Date, DateTimeFormat.Short) + "."
                                    )),
                                    new P("You can run the job now, but it may take several minutes, depending on how many packages you have."),
                                    new ActionButtonContainer(
                                        new ButtonLink(
                                            StartScheduledJobPage.BuildUrl(routinePackageAnalysisTask?.ScheduledTask_Id ?? 0),
                                            "Run Job Now"
                                        ).ToModalLink()
                                    )
                                )
                            );
                        }
                    }
                }
            }

            // The banner's collection initializer adds a link labeled with the SCA section name
            // that points to ScaOverviewPage. The tab bar's second argument is true only when
            // projects exist and the user holds at least one of the three tasks that its action
            // links require.
            this.MainContent.Add(
                new ProGetBanner(
                    Title
                )
                {
                    {
                        "Reporting & Software Composition Analysis (SCA)",
                        ScaOverviewPage.BuildUrl()
                    }
                },
                new ContentContainer(
                    new ScaTabs<ListProjectsPage>(
                        new MultiButtonLink(
                            new A(CreateOrEditProjectPage.BuildUrl(), "Create Project").ToModalLink().ToSecuredLink(ProGetSecuredTask.ManageBuilds),
                            new A(ImportSbomPage.BuildUrl(), "Import SBOM").ToModalLink().ToSecuredLink(ProGetSecuredTask.ManageSoftware),
                            new A(ListBuildStagesPage.BuildUrl(), "Build Stages").ToSecuredLink(ProGetSecuredTask.ManageBuildStages)
                        ),
                        hasIssueCount && (
                            WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageBuilds) ||
                            WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageSoftware) ||
                            WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageBuildStages)
                        )
                    ),
                    mainCol
                )
            );
        }

        /// <summary>
        /// Attaches the page-specific stylesheet alongside the page.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(
                new StylesheetResource("/pages/projects/listprojectspage.cs.css")
            );
        }
    }
}

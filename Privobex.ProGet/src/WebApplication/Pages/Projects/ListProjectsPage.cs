/*
 * Builds the projects list page for software composition analysis. It loads the feed group names
 * and a dashboard of projects, each carrying its latest-build data. From these it assembles a
 * sortable table that can switch to row selection; a GetRowsAsync callback fills the table,
 * keeping only the projects the user may see in each project's feed group. Around the table it
 * adds, by state, an onboarding panel when there are no projects, bulk edit buttons, licensing
 * warnings, or an alert when the package analyzer task last started more than two days ago.
 * ToInfoBox turns a project's latest analysis result code into the colored status block shown in
 * the last column.
 */
#nullable enable
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Administration.Projects;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;
using Privobex.ProGet.WebApplication.Pages.Sca;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using A = Privobex.Web.Controls.SimpleHtml.A;

namespace Privobex.ProGet.WebApplication.Pages.Projects;

[PageTitle("Projects")]
[CanonicalUrl("/projects")]
internal sealed class ListProjectsPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// When true, the table allows row selection and each row needs the project manage task instead
    /// of the view task.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? FeedGroupId { get; set; }

    /// <summary>
    /// The parameterless call BuildUrl() resolves to this overload, so the "Exit bulk edit" button
    /// links back without a BulkEdit argument and the page reverts to normal mode.
    /// </summary>
    public static string BuildUrl(int? feedGroupId = null) => HttpArgumentProvider.BuildUrl<ListProjectsPage>(Arg(nameof(FeedGroupId), feedGroupId));
    private static string BuildUrl(bool? bulkEdit) => HttpArgumentProvider.BuildUrl<ListProjectsPage>(Arg(nameof(BulkEdit), bulkEdit));

    protected override void CreateChildControls()
    {
        // Maps each feed group id to its name for the Group column and for sorting; ToDictionary
        // throws if two groups share an id, and later lookups assume every project's group id is
        // present.
        var groupNames = DB.FeedGroups_GetGroups().ToDictionary(f => f.FeedGroup_Id, k => k.FeedGroup_Name);
        // The callback below captures this list, and its Count decides whether the onboarding
        // panel or the table is shown.
        var projects = DB.Projects_GetProjectsDashboard();

        var projectTable = new AhTable(
            new AhTableHeaderRow(
                new AhTableHeaderCell("Name") { OrderByKey = "Name" },
                new AhTableHeaderCell("Group") { OrderByKey = "FeedGroup" },
                "# Builds",
                "Latest Build",
                new AhTableHeaderCell("Latest Build Status")
            )
        )
        {
            // Ordering is offered only on the Name and Group headers, whose OrderByKey values are
            // the only keys the callback handles.
            ID = "projects",
            AllowOrdering = true,
            AllowSelecting = this.BulkEdit,
            GetRowsAsync = (input, token) =>
            {
                // Any OrderBy value other than "Name" or "FeedGroup", including none, keeps the
                // order the dashboard query returned.
                IList<Projects_WithLatestBuild> sortedProjects = projects; 
                if (input.OrderBy == "Name")
                {
                    List<Projects_WithLatestBuild> pp = [];
                    // Copies the sorted sequence into a new list so the captured projects list
                    // itself is never reordered.
                    pp.AddRange(input.Descending ? projects.OrderByDescending(p => p.Project_Name) : projects.OrderBy(p => p.Project_Name));
                    sortedProjects = pp;
                }
                else if (input.OrderBy == "FeedGroup")
                {
                    List<Projects_WithLatestBuild> pp = [];
                    // Projects without a group sort on a null key, and the default string comparer
                    // puts null before any name, so they come first ascending and last descending.
                    pp.AddRange(input.Descending ? projects.OrderByDescending(p => p.FeedGroup_Id == null ? null : groupNames[(int)p.FeedGroup_Id]) : projects.OrderBy(p => p.FeedGroup_Id == null ? null : groupNames[(int)p.FeedGroup_Id]));
                    sortedProjects = pp;
                }

                var rows = new List<AhTableRow>();
                foreach (var project in sortedProjects)
                {
                    // Permission is checked per project against its own feed group, so rows the
                    // user may not view are left out. The table can therefore show no rows even
                    // when projects exist and the onboarding panel is skipped.
                    if (WebUserContext.IsAuthorizedForTask(this.BulkEdit ? ProGetSecuredTask.AnalysisManager_Projects_Manage : ProGetSecuredTask.AnalysisManager_Projects_View, feedGroupId: project.FeedGroup_Id))
                    {
                        // Projects with no latest build show plain text; otherwise the build
                        // number links to that build's overview.
                        object latestBuildControl = project.Latest_ProjectBuild_Id == null ? new SimpleHtml.Span("No active builds") : new A(BuildOverviewPage.BuildUrl((int)project.Latest_ProjectBuild_Id), project.Latest_Build_Number);
                        rows.Add(
                            new AhTableRow(
                                new A(ProjectOverviewPage.BuildUrl(project.Project_Id), project.Project_Name),
                                project.FeedGroup_Id == null ? "-" : groupNames[(int)project.FeedGroup_Id],
                                new A(ListBuildsPage.BuildUrl(project.Project_Id), project.Total_Build_Count?.ToString() ?? "0"),
                                latestBuildControl,
                                new AhTableCell(ToInfoBox(project))
                            )
                            { DataId = project.Project_Id.ToString() }
                        );
                    }
                }
                // All rows are built eagerly into the list before being handed back as an async
                // sequence.
                return rows.ToAsyncEnumerable();
            },
            EmptyRowMessage = "No prjects have been created."
        };

        projectTable.Classes.Add("projects-table");

        // Cleared only when there are no projects; it later hides the Create, Import and Build
        // Stages buttons in the tabs, since the onboarding panel offers its own.
        var seePage = true;
        var pageControl = new SimplePageControl();

        // This count covers every project returned, not only those the user is authorized to see.
        if (projects.Count == 0)
        {
            seePage = false;
            pageControl.Controls.Add(
                new SimpleHtml.H2("What is Reporting & Software Composition Analysis?"),
                new SimpleHtml.P(
                    "ProGet's ",
                    Controls.PrivobexDocsLink.ScaOverview("Reporting & Software Composition Analysis (SCA) features"),
                    " can help you identify vulnerabilities and license violations in your applications by keeping track of the open-source and third-party software components (i.e. packages) they use. This is done integrating ProGet into your CI/CD pipeline, where it will generate Software Bill of Materials (SBOM) documents and continuously monitor those SBOMs for vulnerabilities and licensing issues."
                ),
                InfoBox.Info(
                    new SimpleHtml.H2("Next Step: Integrate Into Your CI/CD Pipeline"),
                    new SimpleHtml.P("Software Composition Analysis is done integrating ProGet into your CI/CD pipeline, where it will generate Software Bill of Materials (SBOM) documents and continuously monitor those SBOMs for vulnerabilities and licensing issues. You can also manually import SBOM documents or create projects."),
                    new ActionButtonContainer(
                        new MultiButtonLink(
                            Controls.PrivobexDocsLink.ScaSbomCiCd("Learn about SBOMs and CI/CD"),
                            new SimpleHtml.A(CreateOrEditProjectPage.BuildUrl(), "Create Project").ToModalLink().ToSecuredLink(ProGetSecuredTask.AnalysisManager_Projects_Manage),
                            new SimpleHtml.A(ImportSbomPage.BuildUrl(), "Import SBOM").ToModalLink().ToSecuredLink(ProGetSecuredTask.AnalysisManager_SBOMs_Upload)
                        )
                    )
                )
            );
        }
        else
        {
            // These branches are exclusive, so in bulk edit mode the licensing notices are not
            // shown.
            if (this.BulkEdit)
            {
                pageControl.Controls.Add(
                    InfoBox.Warning(
                        new SimpleHtml.P("Bulk Edit Mode is currently enabled, which allows you to edit or delete multiple projects by selecting them and using one of the buttons below. "),
                        new ActionButtonContainer(
                            new ButtonLink(BulkDeleteProjectsPage.BuildUrl(), "Delete selected") { Color = ButtonColor.Red, Solid = true}.ToModalLink(),
                            new ButtonLink(BulkEditProjectsPage.BuildUrl(), "Edit selected") { Color = ButtonColor.Blue, Solid = true}.ToModalLink(),
                            new ButtonLink(BuildUrl(), "Exit bulk edit") { Solid = false, Color = ButtonColor.Gray}
                        )
                    )
                );
            }
            else if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                pageControl.Controls.Add(
                    new CuteInfoBox("SCA Analysis is Not Supported in ProGet Free", new SimplePageControl(new SimpleHtml.P("ProGet can routinely analyze eyour builds for compliance, but in ProGet Free you must do this manually.")), "shrug.svg")
                    {
                        BoxType = InfoBoxType.Warning,
                        Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                    }
                );
            }
            else if (!LicensingInformation.IsEnterpriseEdition)
            {
                // Adds up active builds over all projects; for example three projects with 200
                // active builds each give 600, which exceeds 500 and shows the warning.
                var activeBuildCount = projects.Sum(p => p.Active_Build_Count);
                if (activeBuildCount > 500)
                {
                    pageControl.Controls.Add(
                        new CuteInfoBox("SCA Analysis Limited in ProGet Basic", new SimplePageControl(
                            new SimpleHtml.P("ProGet Basic only supports up to one thousand active builds. Any builds beyond that will be analyzed as \"inconclusive\" during the routine (overnight) compliance analysis scheduled task. Consider upgrading to ProGet Enterprise or archiving your builds."),
                            new SimpleHtml.P($"You currently have {activeBuildCount} active builds across {projects.Count} projects.")
                        ), "shrug.svg")
                        {
                            BoxType = InfoBoxType.Warning
                        }
                    );
                }
            }

            pageControl.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Projects", new A(BuildUrl(true), "bulk edit"){Visible = !this.BulkEdit}.ToSecuredLink(ProGetSecuredTask.AnalysisManager_Projects_Manage)),
                    projectTable
                )
            );

            // Takes the first scheduled task whose type code is "PackageAnalyzer"; if none exists,
            // no staleness alert is considered.
            var compTask = DB.ScheduledTasks_GetScheduledTasks().FirstOrDefault(t => t.ScheduledTaskType_Code == "PackageAnalyzer");
            // Only users who may start scheduled jobs see the alert, because it offers a button to
            // run the job.
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Administration_ScheduledJobs_Start) && compTask != null)
            {
                // A task that has never started has a null date and shows no alert; one last
                // started three days ago gives a span of three days, which is more than two, so
                // the alert appears.
                if (compTask.LastExecution_Start_Date != null && DateTime.UtcNow.Subtract((DateTime)compTask.LastExecution_Start_Date) > TimeSpan.FromDays(2))
                {
                    // Inserted at index 0 so the alert appears above any bulk edit or licensing
                    // notice and above the table.
                    pageControl.Controls.Insert(
                        0,
                        InfoBox.Error(
                            new SimpleHtml.H2("Compliance Analysis May Be Outdated"),
                            new SimpleHtml.P("ProGet routinely analyzes your builds and packages using the ", new SimpleHtml.A(ScheduledJobsOverviewPage.BuildUrl(), ScheduledTaskTypes.GetName("PackageAnalyzer") + " scheduled job"), "."),
                            new SimpleHtml.P(new SimpleHtml.B(compTask is not { LastExecution_Start_Date: not null } ? "However, this job has never been run." : $"However, this job has not run since {WUtil.FormatUtcDateTime(compTask.LastExecution_Start_Date, DateTimeFormat.Short)}.")),
                            new SimpleHtml.P("You can run the job now, but it may take several minutes, depending on how many packages you have."),
                            new ActionButtonContainer(
                                new ButtonLink(StartScheduledJobPage.BuildUrl(compTask?.ScheduledTask_Id ?? 0), "Run Job Now").ToModalLink()
                            )
                        )
                    );
                }
            }
        }

        // The banner links back to the SCA overview, and ScaTabs shows its action buttons only
        // when projects exist and the user holds at least one of the three tasks those buttons
        // need.
        this.MainContent.Add(
            new ProGetBanner(this.Title)
            {
                { "Reporting & Software Composition Analysis (SCA)", ScaOverviewPage.BuildUrl() }
            },
            new ContentContainer(
                new ScaTabs<ListProjectsPage>(
                    new MultiButtonLink(
                        new A(CreateOrEditProjectPage.BuildUrl(), "Create Project").ToModalLink().ToSecuredLink(ProGetSecuredTask.AnalysisManager_Projects_Manage),
                        new A(ImportSbomPage.BuildUrl(), "Import SBOM").ToModalLink().ToSecuredLink(ProGetSecuredTask.AnalysisManager_SBOMs_Upload),
                        new A(ListBuildStagesPage.BuildUrl(), "Build Stages").ToSecuredLink(ProGetSecuredTask.AnalysisManager_ManagePackageAnalysis)
                    ),
                    seePage && (
                        WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AnalysisManager_Projects_Manage)
                        || WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AnalysisManager_SBOMs_Upload)
                        || WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AnalysisManager_ManagePackageAnalysis)
                    )
                ),
                pageControl
            )
        );
    }

    /// <summary>
    /// Loads the page's own stylesheet, which styles elements such as the projects-table class
    /// added above.
    /// </summary>
    protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/projects/listprojectspage.cs.css"));

    /// <summary>
    /// Access is limited instead by the per-row task check in the table and by the secured links,
    /// which require their tasks.
    /// </summary>
    public void ValidatePrivileges()
    {
        // No privileges required for this page.
    }

    /// <summary>
    /// Returns a non-solid block for the last column: gray "Not yet analyzed" when there is no
    /// analysis date, otherwise the result name with a color chosen by result code. "W" maps to
    /// Secondary, "E" and "I" to Error, "N" to the color worked out below, and any other code to
    /// Default.
    /// </summary>
    internal static InfoBlock ToInfoBox(Projects_WithLatestBuild project)
    {
        if (project.Latest_LastAnalyzed_Date == null) 
            return new InfoBlock(InfoBlockType.Secondary, "Not yet analyzed") { Solid = false };

        try
        {
            var outcome = PackageAnalysisResults.GetName(project.Latest_LastAnalyzed_Result_Code);
            var outcomeInfoType = InfoBlockType.Error;
            if (project.Latest_LastAnalyzed_Result_Code == "N")
            {
                // For result "N", three issues with one unresolved gives the "(Unresolved)" suffix
                // in Error; three issues with none unresolved gives "(Resolved)" in Success.
                if (project.Latest_Total_Issue_Count > 0 && project.Latest_Unresolved_Issue_Count > 0)
                    outcome += " (Unresolved)";
                else if (project.Latest_Total_Issue_Count > 0)
                {
                    outcome += " (Resolved)";
                    outcomeInfoType = InfoBlockType.Success;
                }
            }

            return new InfoBlock(outcome)
            {
                BlockType = project.Latest_LastAnalyzed_Result_Code switch
                {
                    "N" => outcomeInfoType,
                    "W" => InfoBlockType.Secondary,
                    "E" => InfoBlockType.Error,
                    "I" => InfoBlockType.Error,
                    _ => InfoBlockType.Default
                },
                Solid = false
            };
        }
        catch
        {
            // Any exception raised while building the block falls back to the display name for
            // code "E" styled as an error, so one bad row does not break the table.
            return new InfoBlock(PackageAnalysisResults.GetName("E")) { BlockType = InfoBlockType.Error, Solid = false };
        }
    }
}

/*
 * Lists project releases, optionally limited to one project, filtered by an Active status argument
 * and ordered with active releases first. Each release becomes a table row showing issue status
 * and licence, package and vulnerability counts, or an info box appears when no row is produced. A
 * banner with project and status pickers is bound through SimpleFilter to the ProjectId and Active
 * query arguments. A BulkEdit query flag makes rows selectable and shows bulk edit and delete
 * buttons. The two BuildUrl overloads produce the links that move between these states.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using A = Privobex.Web.Controls.SimpleHtml.A;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases;

[PageTitle("Releases"), CanonicalUrl("/projects/releases"), SecuredTaskRequired(ProGetSecuredTask.ViewReleases)]
internal sealed class ListProjectReleasesPage : ProGetSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public int? ProjectId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Active { get; set; }

    /// <summary>
    /// For public callers, includeInactive true maps to Active "All". Any other value leaves Active
    /// out, and the page then shows only active releases.
    /// </summary>
    public static string BuildUrl(int? projectId = null, bool? includeInactive = null)
    {
        return HttpArgumentProvider.BuildUrl<ListProjectReleasesPage>(
            Arg(nameof(ProjectId), projectId),
            Arg(nameof(Active), includeInactive == true ? "All" : null)
        );
    }
    /// <summary>
    /// Keeps the current project and status filter while switching bulk edit on or off. The "bulk
    /// edit" link and the "Exit bulk edit" button both use it.
    /// </summary>
    private static string BuildUrl(int? projectId, string active, bool bulkEdit)
    {
        return HttpArgumentProvider.BuildUrl<ListProjectReleasesPage>(
            Arg(nameof(ProjectId), projectId),
            Arg(nameof(Active), active),
            Arg(nameof(BulkEdit), bulkEdit)
        );
    }

    protected override void CreateChildControls()
    {
        var project = DB.Projects_GetProject(this.ProjectId, null);
        // When ProjectId is null or matches no project, project is null and the title reads "All
        // Releases".
        this.Title = (project?.Project_Name ?? "All") + " Releases";

        var tableFooter = new A(BuildUrl(this.ProjectId, this.Active, true), "bulk edit")
        {
            Visible = !this.BulkEdit && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageReleases)
        };

        var releasesContainer = new TitledContainer(
            new TitledContainerHeading("Releases", tableFooter)
        );

        var releaseList = new AhTable(
            new AhTableHeaderRow("Release", "Issue Status", "# Licenses", "# Packages", "# Vulnerabilities"),
            Array.Empty<AhTableRow>()
        )
        {
            ID = "releases",
            AllowSelecting = this.BulkEdit
        };

        // A null or "A" Active value keeps active releases, "I" keeps inactive ones and "All"
        // keeps every release. Any other value, such as "X", matches no branch and leaves the
        // table empty.
        var releases = DB.Projects_GetReleases(this.ProjectId).Where(
            r => (this.Active == "All")
              || ((this.Active ?? "A") == "A" && !r.Inactive_Indicator)
              || (this.Active == "I" && r.Inactive_Indicator)
        );

        // False sorts before true, so active releases come first, and within each group higher
        // release ids come first.
        foreach (var r in releases.OrderBy(r => r.Inactive_Indicator).ThenByDescending(r => r.ProjectRelease_Id))
        {
            // When the list is limited to one project, the project name is left out of each row's
            // label.
            var releaseName = this.ProjectId != null ? r.Version_Number : r.Project_Name + " " + r.Version_Number;

            // The branches are checked in order: not analyzed gives a warning, zero issues gives
            // "No Issues", zero unresolved issues gives a count of resolved issues, and anything
            // else gives the number of unresolved issues.
            InfoBlock issueBlock;
            if (r.LastAnalyzed_Date == null)
            {
                issueBlock = InfoBlock.Warning("Not yet analyzed");
            }
            else if (r.IssueCount == 0)
            {
                issueBlock = InfoBlock.Success("No Issues");
            }
            else if (r.Unresolved_Issue_Count == 0)
            {
                issueBlock = InfoBlock.Success($"{r.IssueCount} Resolved Issues");
            }
            else
            {
                issueBlock = InfoBlock.Error($"{r.Unresolved_Issue_Count} Unresolved Issues");
            }

            // Only analyzed releases switch to the non-solid style, so the "Not yet analyzed"
            // block keeps its default look.
            if (r.LastAnalyzed_Date != null)
                issueBlock.Solid = false;

            releaseList.AddRow(
                new AhTableRow(
                    new A(ViewReleasePage.BuildUrl(r.ProjectRelease_Id), releaseName) { Class = r.Inactive_Indicator ? "inactive" : null },
                    r.Inactive_Indicator ? InfoBlock.None("Release Inactive") : issueBlock,
                    r.LicenseCount ?? 0,
                    r.PackageCount ?? 0,
                    r.VulnerabilityCount ?? 0
                )
                {
                    // Each row carries its release id as its data id.
                    DataId = r.ProjectRelease_Id.ToString()
                }
            );
        }

        // An empty result, whether from no releases or an unmatched Active value, shows a message
        // instead of an empty table.
        if (releaseList.Body.Rows.Count == 0)
        {
            releasesContainer.Controls.Add(InfoBox.Info(new H2("There are no releases to display.")));
        }
        else
        {
            releasesContainer.Controls.Add(releaseList);
        }


        var ddlInactiveIndicatorsOptions = new Select(
            new Option("Active", "A", (this.Active ?? "A") == "A"),
            new Option("Inactive", "I", this.Active == "I"),
            new Option("All", "All", this.Active == "All")
        );

        var ddlProject = new Select2(new Option("All", ""))
        {
            GetOptionsAsync = async (filter, context) =>
            {
                // "All", with an empty value, always heads the option list. Projects are then
                // matched by a case-insensitive substring of the filter, and a blank filter keeps
                // every project.
                var options = new List<Option>(new[] { new Option("All", "") });
                var projects = (await DB.Projects_GetProjectsAsync()).Where(p => string.IsNullOrWhiteSpace(filter) || p.Project_Name.Contains(filter, StringComparison.OrdinalIgnoreCase));
                options.AddRange(projects.Select(p => new Option(p.Project_Name, p.Project_Id.ToString())));

                return options;
            },
            SelectedValue = project?.Project_Id.ToString() ?? "",
            Width = 200,
            Style = "width: 200px;"
        };

        // The keys are the query-argument names, so choices in the two pickers map onto ProjectId
        // and Active.
        this.HeadContent.Add(
            new SimpleFilter(releasesContainer)
            {
                { nameof(ProjectId), ddlProject },
                { nameof(Active), ddlInactiveIndicatorsOptions },
            }
        );

        var banner = new ProGetBanner(
            this.Title,
            new Privobex.Web.Controls.Layout.BannerSection(
                new Label("Project name:"),
                ddlProject
            )
            {
                Width = 200
            },
            new Privobex.Web.Controls.Layout.BannerSection(
                new Label("Release status:"),
                ddlInactiveIndicatorsOptions
            )
        )
        {
            { "Reporting & Software Composition Analysis (SCA)", ListProjectsPage.BuildUrl() }
        };

        // A null ProjectId compares as false here, so the "Projects" breadcrumb appears only when
        // a project id greater than zero is given.
        if (this.ProjectId > 0)
            banner.Add("Projects", ListProjectsPage.BuildUrl());

        this.MainContent.Add(
            banner,
            new ContentContainer(
                new ScaTabs<ListProjectReleasesPage>(
                    new MultiButtonLink(
                        Privobex.Web.Controls.AhControls.ToModalLink(new A(ImportSbomPage.BuildUrl(), "Import SBOM")).ToSecuredLink(ProGetSecuredTask.CreateReleases),
                        Privobex.Web.Controls.AhControls.ToModalLink(new A(CreateOrEditReleasePage.BuildUrl(projectId: this.ProjectId), "Create Release")).ToSecuredLink(ProGetSecuredTask.ManageReleases),
                        Privobex.Web.Controls.AhControls.ToModalLink(new A(CreateOrEditProjectPage.BuildUrl(this.ProjectId.GetValueOrDefault()), "Edit Project") { Visible = this.ProjectId.GetValueOrDefault() > 0 }).ToSecuredLink(ProGetSecuredTask.ManageReleases),
                        Privobex.Web.Controls.AhControls.ToModalLink(new A(DeleteProjectPage.BuildUrl(this.ProjectId.GetValueOrDefault()), "Delete Project") { Visible = this.ProjectId.GetValueOrDefault() > 0 }).ToSecuredLink(ProGetSecuredTask.ManageReleases)
                    ),
                    true
                ),
                new InfoBox(InfoBoxType.Info,
                    new P("Bulk Edit Mode is currently enabled, which allows you to edit and delete multiple releases by selecting them and using one of the buttons below. "),
                    new ActionButtonContainer(
                        Privobex.Web.Controls.AhControls.ToModalLink(new ButtonLink(BulkEditReleasesPage.BuildUrl(), "Edit selected") { Color = ButtonColor.Blue, Solid = true }),
                        Privobex.Web.Controls.AhControls.ToModalLink(new ButtonLink(BulkDeleteReleasesPage.BuildUrl(), "Delete selected") { Color = ButtonColor.Red, Solid = true }),
                        new ButtonLink(BuildUrl(this.ProjectId, this.Active, false), "Exit bulk edit")
                        {
                            Solid = false,
                            Color = ButtonColor.DarkRed
                        }
                    )
                )
                {
                    // The bulk action box appears only while the BulkEdit query flag is set, which
                    // matches when rows become selectable.
                    Visible = this.BulkEdit
                },
                releasesContainer
            )
        );
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/projects/releases/listprojectreleasespage.cs.css"));
    }
}

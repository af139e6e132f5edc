/*
 * Builds the dashboard for one project in a deploy feed. It loads all environments, the project's
 * releases and its deployments through stored procedures, then assembles a summary table, an
 * environment timeline, a packages table, a variables control and a releases table into the page's
 * main content. The project, its packages, its variables and the feed and project names come from
 * the base class. The packages table and the variables control are kept in fields because
 * PartialRender re-renders one of them by itself. This means CreateChildControls must run before
 * PartialRender.
 */
using System;
using System.Linq;
using System.Web.UI;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Projects.Deployments;
using Privobex.ProGet.WebApplication.Pages.Projects.Releases;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [RegexUrl("/deploy-feeds", "/(?<FeedName>[^/]+)/(?<ProjectName>[^/]+)")]
    [SecuredTaskRequired(SecuredTask.Projects_ViewProject)]
    internal sealed class ProjectDashboardPage : DeployFeedProjectPageBase
    {
        /// <summary>
        /// Kept as a field so PartialRender can render it alone. Its delete and add modals also
        /// name it as their UpdateOnClose target.
        /// </summary>
        private StyledTable tblProjectPackages;
        /// <summary>
        /// Rendered alone by PartialRender when the data string is "vars".
        /// </summary>
        private ScopedVariables tblVariables;

        public override ResourceVersion TargetClientResourceVersion { get { return PrivobexLibCR.Versions.jq171; } }
        #region BuildUrl

        /// <summary>
        /// Takes the two values that the RegexUrl pattern captures as FeedName and ProjectName.
        /// </summary>
        public static string BuildUrl(string feedName, string projectName)
        {
            return BuildBaseUrl<ProjectDashboardPage>(Arg("FeedName", feedName), Arg("ProjectName", projectName));
        }
        /// <summary>
        /// Resolves the ID to the feed and project names the URL pattern needs. Only the first
        /// returned row is used. An ID that returns no row throws ArgumentException instead of
        /// producing a broken URL.
        /// </summary>
        public static string BuildUrl(int projectId)
        {
            var r = StoredProcs.Projects_GetProject(projectId, null, null).Execute().Projects_Extended.FirstOrDefault();
            if (r == null) throw new ArgumentException("Invalid project ID: " + projectId);
            return BuildUrl(r.Feed_Name, r.Project_Name);
        }
        #endregion
        protected override void CreateChildControls()
        {
            var project = this.Project;

            var envs = StoredProcs.Environments_GetEnvironments().Execute().Environments;
            var releases = StoredProcs.Releases_GetReleases(this.ProjectId, 50).Execute();
            // These deployments are used only by the environment timeline below.
            var deployments = StoredProcs.Deployments_GetDeployments(this.FeedId, this.ProjectId, null, 50).Execute();

            this.Title = project.Project_Name;
            #region tblSummary
            var tblSummary = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Project Details")
                    {
                        ColumnSpan = 2
                    }
                ),
                new StyledTableRow(new B("Name"), project.Project_Name),
                new StyledTableRow(new B("Description"), string.IsNullOrEmpty(project.Project_Description) ? "none" : project.Project_Description),
                new StyledTableRow(new B("Last Modified"), string.Format("{0} by {1}", project.ModifiedOn_Date.ToLocalTime(), project.ModifiedBy_User_Name)),
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new ButtonLink
                            {
                                InnerText = "Deployment Steps",
                                Href = DeploymentStepsPage.BuildUrl(this.FeedName, this.ProjectName)
                            },
                            new OpenModalButtonLink
                            {
                                InnerText = "Edit Project Details",
                                Href = CreateOrUpdateProjectPage.BuildUrl(this.ProjectId, null)
                            }
                        )
                    )
                    {
                        // Spans both columns so the button row lines up under the two-cell
                        // name/value rows.
                        ColumnSpan = 2
                    }
                )
            );
            #endregion

            #region tblEnvironments
            // GroupJoin keeps every environment, even one with no deployments of this project, and
            // gives it an empty group, so every environment gets a timeline item. Each item shows
            // only the newest deployment by start date: its release link and its date link to the
            // log. For an empty group, FirstOrDefault returns null and an empty A is shown
            // instead.
            var tblEnvironments = new StyledTable(
                new StyledTableHeaderRow(new StyledTableHeaderCell("Environments")),
                new StyledTableRow(
                    new Timeline2(
                        envs.GroupJoin(
                            deployments,
                            e => e.Environment_Id,
                            d => d.Environment_Id,
                            (e, d) => new
                            {
                                EnvironmentId = e.Environment_Id,
                                EnvironmentName = e.Environment_Name,
                                ProjectId = this.ProjectId,
                                Deployments = d.OrderByDescending(_d => _d.DeploymentStart_Date)
                            }
                        ).Select(
                            ed => new TimelineItem2(
                                new Div(new B(ed.EnvironmentName)),
                                new Div(ed.Deployments.Select(d => new A(d.Release_Number) { Href = ReleaseDashboardPage.BuildUrl(this.FeedName, this.ProjectName, d.Release_Number) }).FirstOrDefault() ?? new A()),
                                new Div(ed.Deployments.Select(d => new A(d.DeploymentStart_Date.ToLocalTime().ToShortDateString()) { Href = ViewDeploymentLogPage.BuildUrl(d.Deployment_Id) }).FirstOrDefault() ?? new A()) { Class = "small" }
                            )
                            {
                                // With no deployments, Href stays null. Status maps Failed to
                                // Failed, InProgress to Loading, Succeeded to Success, and any
                                // other code to NotApplicable. The cast to StatusType? lets an
                                // empty group yield null and fall through to StatusType.None;
                                // without it FirstOrDefault would return the enum's default value.
                                Href = ed.Deployments.Select(d => ViewDeploymentLogPage.BuildUrl(d.Deployment_Id)).FirstOrDefault(),
                                Status = ed.Deployments.Select(d => d.DeploymentStatus_Code == DeploymentStatus.Failed ? StatusType.Failed : d.DeploymentStatus_Code == DeploymentStatus.InProgress ? StatusType.Loading : d.DeploymentStatus_Code == DeploymentStatus.Succeeded ? StatusType.Success : StatusType.NotApplicable).Select(s => (StatusType?)s).FirstOrDefault() ?? StatusType.None
                            }
                        )
                    )
                )
            );
            #endregion

            #region tblProjectPackages
            // The second, 25-wide header cell sits over the column of delete buttons.
            tblProjectPackages = new StyledTable(
                new StyledTableHeaderRow(new StyledTableHeaderCell("Project Packages"), new StyledTableHeaderCell { Width = 25 })
            );

            // Each package links to its details page in this feed. Its delete modal refreshes this
            // table when it closes.
            foreach (var p in this.ProjectPackages)
            {
                tblProjectPackages.Rows.Add(
                    new StyledTableRow(
                        new A(p.Package_Id) { Href = PackageDetailsPage.BuildUrl(this.FeedName, p.Package_Id) },
                        new ModalHyperLink 
                        {
                            CssClass = "small-delete-button", 
                            NavigateUrl = DeleteProjectPackagePage.BuildUrl(p.Project_Id, p.Package_Id),
                            UpdateOnClose = this.tblProjectPackages,
                            ModalHeight = 200
                        }
                    )
                );
            }
            // A count of 1 means only the header row exists, so no packages were added. The Add
            // Package row is appended further down, after this check, so it never hides the empty
            // case.
            if (tblProjectPackages.Rows.Count == 1)
            {
                tblProjectPackages.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no packages associated with this project.") { ColumnSpan = 2 }
                    )
                );
            }
            #endregion

            // Built from the base class's variables. PartialRender can later render it alone.
            tblVariables = new ScopedVariables(projectId: this.ProjectId, variables: this.ProjectVariables);

            #region tblReleases
            // The header row has the text "Releases" plus a 50-wide cell over the delete-button
            // column.
            var tblReleases = new StyledTable(
                new StyledTableHeaderRow("Releases", new StyledTableHeaderCell { Width = 50 })
            );
            // Cleared only when there are no releases. It controls whether the Deploy button at
            // the bottom is visible.
            bool canDeploy = true;
            foreach (var r in releases)
            {
                // Links use each release row's own feed and project names. Unlike package
                // deletion, this delete modal sets no UpdateOnClose target.
                tblReleases.Rows.Add(
                    new StyledTableRow(
                        new A(r.Release_Number) { Href = ReleaseDashboardPage.BuildUrl(r.Feed_Name, r.Project_Name, r.Release_Number) },
                        new ModalHyperLink 
                        {
                            CssClass = "small-delete-button", 
                            NavigateUrl = DeleteReleasePage.BuildUrl(r.Project_Id, r.Release_Number),
                            ModalHeight = 300
                        }
                    )
                );
            }
            // Header-only check, as for packages. For example, zero releases leaves a count of 1,
            // which hides the Deploy button and shows the placeholder row.
            if (tblReleases.Rows.Count == 1)
            {
                canDeploy = false;
                tblReleases.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no releases to display.") { ColumnSpan = 2 }
                    )
                );
            }
            // Appended after the empty check so the Create Release row is not counted as a
            // release.
            tblReleases.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new OpenModalButtonLink
                            {
                                InnerText = "Create Release",
                                Href = CreateReleasePage.BuildUrl(this.ProjectId),
                                ModalHeight = 250
                            }
                        )
                    )
                    {
                        ColumnSpan = 2
                    }
                )
            );

            // Appended only now, after the packages empty check at the top, so the count there saw
            // just the header and package rows.
            tblProjectPackages.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new OpenModalButtonLink
                            {
                                InnerText = "Add Package",
                                Href = AddProjectPackagePage.BuildUrl(this.ProjectId),
                                UpdateOnClose = this.tblProjectPackages,
                                ModalHeight = 200
                            }
                        )
                    )
                    {
                        ColumnSpan = 2
                    }
                )
            );
            #endregion

            // Order on the page: breadcrumb, summary, environments, packages and variables side by
            // side, releases, then the Deploy button.
            this.MainContent.Add(
                new Breadcrumb(
                    Tuple.Create(this.FeedName + " Feed", BrowsePackagesPage.BuildUrl(this.FeedName)),
                    Tuple.Create<string, string>(this.Title, string.Empty)
                ),
                tblSummary,
                tblEnvironments,
                new TwoColumnContainer(
                    tblProjectPackages,
                    tblVariables
                ),
                tblReleases,
                new ActionButtonContainer(
                    new OpenModalButtonLink
                    {
                        InnerText = "Deploy",
                        Href = DeployProjectPage.BuildUrl(this.ProjectId),
                        Visible = canDeploy
                    }
                )
            );
        }
        /// <summary>
        /// The data value "vars" renders the variables control. Any other value, including null,
        /// renders the packages table. Both fields are null until CreateChildControls has run.
        /// </summary>
        protected override void PartialRender(HtmlTextWriter writer, string data)
        {
            if (data == "vars")
                this.tblVariables.RenderControl(writer);
            else
                this.tblProjectPackages.RenderControl(writer);
        }
    }
}

/*
 * Renders the dashboard of a deploy feed that is matched by name under /deploy-feeds. It builds
 * two tables from the inherited FeedId: the feed's projects, each linked to its dashboard and its
 * latest release, and the recent deployments the procedure returns for the feed. When a table has
 * no data rows it gets a placeholder row, and the projects table always ends with a Create Project
 * button. The heading, a link to the feed's packages and both tables are then added to the main
 * content in that order.
 */
#pragma warning disable 1591

using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.ProGet.WebApplication.Pages.Projects.Deployments;
using Privobex.ProGet.WebApplication.Pages.Projects.Releases;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    [RegexUrl("/deploy-feeds", @"/(?<FeedName>[^/]+)")]
    internal sealed class DeployFeedDashboardPage : DeployFeedPageBase
    {
        public override ResourceVersion TargetClientResourceVersion => Web.ClientResources.PrivobexLibCR.Versions.jq171;

        /// <summary>
        /// Only the feed name is needed, and it fills the FeedName capture in the RegexUrl pattern
        /// above.
        /// </summary>
        public static string BuildUrl(string feedName)
        {
            return ProGetPageBase.BuildBaseUrl<DeployFeedDashboardPage>(Arg("FeedName", feedName));
        }

        protected override void CreateChildControls()
        {
            // The title is set first because the heading added at the end reads it back through
            // base.Title.
            this.Title = String.Format("ProGet Deploy {0} Feed", this.FeedName);

            var projects = StoredProcs.Projects_GetProjects(FeedId).Execute();

            var projectsTable = new StyledTable(new StyledTableHeaderRow("Project", "Latest Release"));
            // The release cell holds both a link and an "N/A" literal with opposite Visible flags,
            // so only one of them renders. The ?? string.Empty keeps null from reaching the link
            // text and ReleaseDashboardPage.BuildUrl when a project has no release yet.
            foreach (var project in projects)
                projectsTable.Rows.Add(
                    new StyledTableRow(
                        new A(project.Project_Name) { Href = ProjectDashboardPage.BuildUrl(project.Feed_Name, project.Project_Name) },
                        new StyledTableCell(
                            new A(project.Latest_Release_Number ?? string.Empty) { Href = ReleaseDashboardPage.BuildUrl(project.Feed_Name, project.Project_Name, project.Latest_Release_Number ?? string.Empty), Visible = !string.IsNullOrEmpty(project.Latest_Release_Number) },
                            new LiteralControl("N/A") { Visible = string.IsNullOrEmpty(project.Latest_Release_Number) }
                        )
                    )
                );

            // A count of 1 means only the header row exists, so no projects were returned; the
            // placeholder spans both columns.
            if (projectsTable.Rows.Count == 1)
                projectsTable.Rows.Add(new StyledTableRow(new StyledTableCell("There are no projects to display.") { ColumnSpan = 2 }));

            // The Create Project row is added after the empty check, so it never hides the
            // placeholder, and it passes only the feed id so the new project goes into this feed.
            projectsTable.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(new OpenModalButtonLink { InnerText = "Create Project", Href = CreateOrUpdateProjectPage.BuildUrl(feedId: this.FeedId) })
                    ) { ColumnSpan = 2 }
                )
            );

            // The trailing 5 is passed to the procedure as given, and the two nulls leave its
            // other filters unset.
            var deployments = StoredProcs.Deployments_GetDeployments(FeedId, null, null, 5).Execute();

            var deploymentsTable = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Recent Deployments") { ColumnSpan = 4 }
                )
            );

            foreach (var deployment in deployments)
            {
                // The start date is shown in server local time and links to the deployment log.
                // The status icon maps Succeeded, Failed, InProgress and Pending to the matching
                // StatusType and any other code to Unknown, and the text beside it comes from
                // DataDomain's name for the code.
                deploymentsTable.Rows.Add(
                    new StyledTableRow(
                        new A(deployment.Project_Name) { Href = ProjectDashboardPage.BuildUrl(deployment.Feed_Name, deployment.Project_Name) },
                        new A(deployment.Release_Number) { Href = ReleaseDashboardPage.BuildUrl(deployment.Feed_Name, deployment.Project_Name, deployment.Release_Number) },
                        new A(deployment.DeploymentStart_Date.ToLocalTime()) { Href = ViewDeploymentLogPage.BuildUrl(deployment.Deployment_Id) },
                        new StyledTableCell(
                            new StatusImg { Status = deployment.DeploymentStatus_Code == DeploymentStatus.Succeeded ? StatusType.Success : (deployment.DeploymentStatus_Code == DeploymentStatus.Failed ? StatusType.Failed : (deployment.DeploymentStatus_Code == DeploymentStatus.InProgress ? StatusType.InProgress : (deployment.DeploymentStatus_Code == DeploymentStatus.Pending ? StatusType.Pending : StatusType.Unknown))) },
                            " ",
                            DataDomain<DeploymentStatus>.GetName(deployment.DeploymentStatus_Code)
                        )
                    )
                );
            }

            // This is the same header-only check as for projects, and the placeholder spans all
            // four columns.
            if (deploymentsTable.Rows.Count == 1)
                deploymentsTable.Rows.Add(new StyledTableRow(new StyledTableCell("No projects have been deployed in this feed.") { ColumnSpan = 4 }));

            // BrowsePackagesPage gets true as its second argument for the "Show all packages"
            // link.
            this.MainContent.Add(
                new PageHeading { Title = base.Title },
                new A("Show all packages") { Href = BrowsePackagesPage.BuildUrl(this.FeedName, true) },
                projectsTable,
                deploymentsTable
            );
        }
    }
}

/*
 * Builds the dashboard for one release of a project in a deploy feed. It shows a breadcrumb, a
 * details table with notes, a per-environment timeline of the latest deployment, the release's
 * packages beside its scoped variables, a list of its deployments and a delete prompt. Release,
 * project and feed values come from the base class, keyed by the feed, project and release number
 * captured in the URL. Tables that open modals are named as UpdateOnClose targets, so closing an
 * add, edit or delete modal refreshes that table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Projects.Deployments;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases
{
    /// <summary>
    /// Each of the three path segments after /deploy-feeds matches anything except a slash, so a
    /// release number like 1.2.0 is captured whole but a name containing a slash cannot be
    /// addressed.
    /// </summary>
    [SecuredTaskRequired(SecuredTask.Projects_ViewRelease)]
    [RegexUrl("/deploy-feeds", @"/(?<FeedName>[^/]+)/(?<ProjectName>[^/]+)/(?<ReleaseNumber>[^/]+)")]
    internal sealed class ReleaseDashboardPage : DeployFeedReleasePageBase
    {
        /// <summary>
        /// Kept as fields so the modal links built below can name this table, and
        /// tblReleaseDetails, as the control to refresh on close.
        /// </summary>
        private StyledTable tblReleasePackages;
        private StyledTable tblReleaseDetails;
        private ScopedVariables tblVariables;

        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }

        public static string BuildUrl(string feedName, string projectName, string releaseNumber)
        {
            return BuildBaseUrl<ReleaseDashboardPage>(Arg(nameof(FeedName), feedName), Arg(nameof(ProjectName), projectName), Arg(nameof(ReleaseNumber), releaseNumber));
        }
        /// <summary>
        /// Looks up the project to get its feed and project names, so callers holding only a
        /// project ID can link here. An unknown ID throws rather than producing a broken URL.
        /// </summary>
        public static string BuildUrl(int projectId, string releaseNumber)
        {
            var project = StoredProcs.Projects_GetProject(projectId, null, null).Execute().Projects_Extended.FirstOrDefault();
            if (project == null)
                throw new ArgumentNullException("Invalid project ID: " + projectId);

            return BuildUrl(project.Feed_Name, project.Project_Name, releaseNumber);
        }

        protected override void CreateChildControls()
        {
            var release = this.Release;
            var environments = StoredProcs.Environments_GetEnvironments().Execute().Environments;
            // The same deployment list feeds both the environment timeline and the deployments
            // table.
            var deployments = StoredProcs.Deployments_GetDeployments(this.FeedId, this.ProjectId, this.ReleaseNumber, null).Execute();

            this.Title = release.Project_Name + " " + release.Release_Number;

            // A group join pairs every environment with its deployments of this release, so
            // environments never deployed to still get a timeline item.
            var timeline = new Timeline2(
                from e in environments
                join d in deployments on e.Environment_Id equals d.Environment_Id into grouping
                select new { 
                    Environment_Id = e.Environment_Id, 
                    Environment_Name = e.Environment_Name, 
                    ProjectId = this.ProjectId,
                    ReleaseNumber = this.ReleaseNumber,
                    Deployments = grouping.OrderByDescending(_d => _d.DeploymentStart_Date)
                } into ed
                select new TimelineItem2(
                    new Div(new B(ed.Environment_Name)),
                    new Div((object)ed.Deployments.Select(d => new A(d.DeploymentStart_Date.ToLocalTime().ToShortDateString()) { Href = ViewDeploymentLogPage.BuildUrl(d.Deployment_Id) }).FirstOrDefault() ?? new Span("[", new ModalHyperLink { Text = "deploy", NavigateUrl = DeployProjectPage.BuildUrl(ed.ProjectId, ed.ReleaseNumber, ed.Environment_Id) }, "]") { Class = "small" })
                )
                {
                    Href = ed.Deployments.Select(d => ViewDeploymentLogPage.BuildUrl(d.Deployment_Id)).FirstOrDefault() ?? DeployProjectPage.BuildUrl(ed.ProjectId, ed.ReleaseNumber, ed.Environment_Id),
                    OpenModal = !ed.Deployments.Any(),
                    Status = ed.Deployments.Select(d => d.DeploymentStatus_Code == DeploymentStatus.Failed ? StatusType.Failed : (d.DeploymentStatus_Code == DeploymentStatus.InProgress ? StatusType.Loading : (d.DeploymentStatus_Code == DeploymentStatus.Succeeded ? StatusType.Success : StatusType.NotApplicable))).Select(s => (StatusType?)s).FirstOrDefault() ?? StatusType.Queued
                }
            );

            this.tblReleasePackages = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Packages in this Release"),
                    new StyledTableHeaderCell { Width = 25 }
                )
            );

            this.tblReleasePackages.Rows.AddRange(
                (from releasePackage in this.ReleasePackages
                 select new StyledTableRow(
                    new A(releasePackage.Package_Id, " ", releasePackage.Package_Version) { Href = PackageDetailsPage.BuildUrl(this.FeedName, releasePackage.Package_Id, releasePackage.Package_Version, false) },
                    new ModalHyperLink
                    {
                        CssClass = "small-delete-button",
                        NavigateUrl = DeleteReleasePackagePage.BuildUrl(releasePackage.Project_Id, releasePackage.Release_Number, releasePackage.Package_Id),
                        UpdateOnClose = tblReleasePackages
                    }
                )).ToArray()
            );

            // The header row is the only row when ReleasePackages is empty, so a count of one
            // means no packages were added.
            if (this.tblReleasePackages.Rows.Count == 1)
            {
                this.tblReleasePackages.Rows.Add(new StyledTableRow(new StyledTableCell("There are no packages associated with this release.") { ColumnSpan = 3 }));
            }

            // Added after the empty-state check so the Add Package row does not count as a
            // package.
            this.tblReleasePackages.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(new ActionButtonContainer(new OpenModalButtonLink { InnerText = "Add Package", Href = AddReleasePackagePage.BuildUrl(this.ProjectId, this.ReleaseNumber), UpdateOnClose = tblReleasePackages })) { ColumnSpan = 2 }
            ));

            this.tblVariables = new ScopedVariables(releaseProjectId: this.ProjectId, releaseNumber: this.ReleaseNumber, variables: this.ReleaseVariables);

            this.tblReleaseDetails = new StyledTable();
            this.tblReleaseDetails.Rows.AddRange(new TableRow[]{
                new StyledTableHeaderRow(new StyledTableHeaderCell("Release Details") { ColumnSpan = 2 }),
                new StyledTableRow("Created By", new StyledTableCell(this.Release.CreatedBy_User_Name + " on " + this.Release.CreatedOn_Date.ToLocalTime())),
                new StyledTableRow("Modified By", new StyledTableCell(this.Release.ModifiedBy_User_Name + " on " + this.Release.ModifiedOn_Date.ToLocalTime())) { Visible = (this.Release.CreatedOn_Date != this.Release.ModifiedOn_Date) },
                new StyledTableRow(
                    "Release Notes",
                    new StyledTableCell(
                        !string.IsNullOrWhiteSpace(release.ReleaseNotes_Text) ? new LiteralControl(@"<pre>" + HttpUtility.HtmlEncode(release.ReleaseNotes_Text) + "</pre>") : (object)"There are no release notes.",
                        new ModalHyperLink
                        {
                            CssClass = "small-edit-button",
                            AlternateText = "Edit Release Notes",
                            NavigateUrl = EditReleaseNotesPage.BuildUrl(this.ProjectId, this.ReleaseNumber),
                            UpdateOnClose = tblReleaseDetails,
                            ModalWidth = 800
                        }
                    )
                )
            });

            var deployTable = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Deployments") { ColumnSpan = 5 }
                )
            );

            deployTable.Rows.AddRange(
                (from d in deployments
                 select new StyledTableRow(new A("#", d.Deployment_Id) { Href = ViewDeploymentLogPage.BuildUrl(d.Deployment_Id) },d.Environment_Name,
                 new StyledTableCell(new object[] { new StatusImg { Status = d.DeploymentStatus_Code == DeploymentStatus.Failed ? StatusType.Failed : (d.DeploymentStatus_Code == DeploymentStatus.InProgress ? StatusType.Loading : (d.DeploymentStatus_Code == DeploymentStatus.Pending ? StatusType.Queued : (d.DeploymentStatus_Code == DeploymentStatus.Succeeded ? StatusType.Success : StatusType.NotApplicable))) }, " ", DeploymentStatus.GetName(d.DeploymentStatus_Code) }),
                 d.DeploymentStart_Date.ToLocalTime(),
                 d.DeploymentEnd_Date.HasValue ? d.DeploymentEnd_Date.Value.ToLocalTime().ToString() : "")
                ).ToArray()
            );

            deployTable.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(new ActionButtonContainer(new OpenModalButtonLink { InnerText = "Deploy Release", Href = DeployProjectPage.BuildUrl(this.ProjectId, this.ReleaseNumber) })) { ColumnSpan = 5 }
                )
            );

            this.MainContent.Add(
                new Breadcrumb(
                    Tuple.Create(this.FeedName + " Feed", BrowsePackagesPage.BuildUrl(this.FeedName, null)),
                    Tuple.Create(release.Project_Name, ProjectDashboardPage.BuildUrl(this.FeedName, release.Project_Name)),
                    Tuple.Create(release.Release_Number, string.Empty)
                ),
                this.tblReleaseDetails,
                new StyledTable(
                    new StyledTableHeaderRow(
                        new StyledTableHeaderCell("Environments")
                    ),
                    new StyledTableRow(timeline)
                ),
                new TwoColumnContainer(
                    this.tblReleasePackages,
                    this.tblVariables
                ),
                deployTable,
                new InfoBox(
                    InfoBox.InfoBoxTypes.None, 
                    new P(
                        "If this release is no longer needed, it may be deleted.",
                        new ActionButtonContainer(
                            new OpenModalButtonLink 
                            { 
                                InnerText = "Delete Release " + this.ReleaseNumber,
                                Href = DeleteReleasePage.BuildUrl(this.ProjectId, this.ReleaseNumber),
                                ModalHeight = 300
                            }
                        )
                    )
                )
            );
        }
    }
}

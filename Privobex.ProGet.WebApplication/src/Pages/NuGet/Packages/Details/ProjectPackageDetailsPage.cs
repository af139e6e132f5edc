/*
 * Renders the page for a package that is a release of a deployment project. After the base page
 * confirms that the package exists, stored procedures load the project by feed and package id, the
 * release whose number is the package version, that release's deployments, every environment and
 * the project's deployment steps. The left column shows the icon, a link to the project template,
 * version info and other versions. The right column shows the title and description, an
 * environment status list beside the scoped variables, and read-only steps around the release
 * packages. The nested PackageEnvironments builds each environment's status and deploy link from
 * the deployments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Privobex.PrivobexLib;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Deploy.Projects;
using Privobex.ProGet.WebApplication.Pages.Deploy.Projects.Deployments;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details
{
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class ProjectPackageDetailsPage : PackageDetailsPageBase
    {
        protected override void CreateChildControls()
        {
            // Subclass content is added after the base call only when the package was found,
            // so the lookups below assume a found package.
            base.CreateChildControls();
            if (this.Package == null)
                return;

            var project = StoredProcs.Projects_GetProject(null, this.FeedName, this.PackageId).Execute();

            // First throws InvalidOperationException when no project matches this feed and package
            // id; the release lookup below fails the same way when there is no release for this
            // version.
            var p = project.Projects_Extended.First();

            // The release is found by the package version, so each package version maps to a
            // release number of the same text.
            var releaseResults = StoredProcs.Releases_GetRelease(p.Project_Id, this.PackageVersion).Execute();
            var r = releaseResults.Releases_Extended.First();

            // Deployments are narrowed to this feed, project and release, so the status list
            // reflects only this version.
            var deployments = StoredProcs.Deployments_GetDeployments(r.Feed_Id, r.Project_Id, r.Release_Number, null).Execute();
            // Every environment is loaded, not only the project's, so an environment that received
            // this release but is no longer assigned to the project can still be shown.
            var environments = StoredProcs.Environments_GetEnvironments().Execute().Environments;

            var deploymentSteps = StoredProcs.DeploymentSteps_GetSteps(p.Project_Id).Execute();

            this.LeftContent.Add(
                new PackageIcon(this.Package.IconUrl, PackageIcon.PackageIconOverlay.Project),
                new H2("Project Package"),
                new P(new A("edit template") { Href = ProjectTemplateDetailsPage.BuildUrl(p.Project_Id) }),
                new PackageVersionInfo(this.Package),
                new OtherVersions(this.Package, this.FeedName)
            );

            this.RightContent.Add(
                new Div
                {
                    Controls =
                    {
                        new H2(Util.CoalesceStr(this.Package.Title, this.Package.Id), " ", this.Package.Version),
                        new P(this.Package.Description, new I("This project does not have a description.") { Visible = string.IsNullOrWhiteSpace(this.Package.Description) })
                    },
                    Class = "top"
                },
                new NotLatestVersionInfo { Package = this.Package, FeedName = this.FeedName },
                new TwoColumnContainer(
                    new PackageEnvironments(project.Environments, environments, deployments, p.Project_Id, r.Release_Number),
                    new ScopedVariables(null, null, r.Project_Id, r.Release_Number, releaseResults.Variables_Extended)
                ),
                new H2("Deployment Steps and Packages"),
                new Div(
                    new DeploymentSteps(deploymentSteps) { DeploymentStepType = Data.Domains.DeploymentStepTypes.Before, FeedId = this.FeedId, ProjectId = p.Project_Id, AllowEditing = false },
                    new ProjectPackages(r.Feed_Name, r.Project_Id, r.Release_Number, releaseResults.ReleasePackages_Extended, releaseResults.ReleasePackageTargets),
                    new DeploymentSteps(deploymentSteps) { DeploymentStepType = Data.Domains.DeploymentStepTypes.After, FeedId = this.FeedId, ProjectId = p.Project_Id, AllowEditing = false }
                )
            );
        }

        /// <summary>
        /// Lists a link to each project's template page, or "No projects." when the sequence is
        /// empty; ProjectPackages must be set before rendering, since Any on null throws.
        /// </summary>
        private class ProjectsInfo : Div
        {
            public IEnumerable<Privobex.ProGet.Data.Tables.ProjectPackages_Extended> ProjectPackages { get; set; }

            protected override void CreateChildControls()
            {
                this.Controls.Add(new H2("Projects"));
                if (!this.ProjectPackages.Any())
                    this.Controls.Add(new I("No projects."));
                else
                    this.Controls.AddRange(this.ProjectPackages.Select(p => new A(p.Project_Name) { Href = ProjectTemplateDetailsPage.BuildUrl(p.Project_Id) }));
            }
        }

        /// <summary>
        /// Ordered list of environments for one release, each with the status of its latest
        /// deployment, the date of that deployment and a deploy or redeploy link.
        /// </summary>
        private class PackageEnvironments : Div
        {
            private IEnumerable<Privobex.ProGet.Data.Tables.Environments> ProjectEnvironments { get; set; }
            private IEnumerable<Privobex.ProGet.Data.Tables.Environments> AllEnvironments { get; set; }
            private IEnumerable<Privobex.ProGet.Data.Tables.Deployments_Extended> Deployments { get; set; }
            private int ProjectId { get; set; }
            private string ReleaseNumber { get; set; }

            public PackageEnvironments(IEnumerable<Privobex.ProGet.Data.Tables.Environments> projectEnvironments, IEnumerable<Privobex.ProGet.Data.Tables.Environments> allEnvironments, IEnumerable<Privobex.ProGet.Data.Tables.Deployments_Extended> deployments, int projectId, string releaseNumber)
            {
                this.Class = "environments";
                // Project environments and deployments are checked here; AllEnvironments is not,
                // and a null there fails only when the controls are built.
                if (projectEnvironments == null)
                    throw new ArgumentNullException("environments");
                if (deployments == null)
                    throw new ArgumentNullException("deployments");

                this.ProjectEnvironments = projectEnvironments;
                this.AllEnvironments = allEnvironments;
                this.Deployments = deployments;
                this.ProjectId = projectId;
                this.ReleaseNumber = releaseNumber;
            }
            protected override void CreateChildControls()
            {
                this.Controls.AddRange(
                    new H2("Deployment Environments"),
                    new Ol(
                        from ed in AllEnvironments.GroupJoin(
                            Deployments,
                            e => e.Environment_Id,
                            d => d.Environment_Id,
                            (e, d) => new
                            {
                                Environment_Id = e.Environment_Id,
                                Environment_Name = e.Environment_Name,
                                ProjectId = this.ProjectId,
                                ReleaseNumber = this.ReleaseNumber,
                                Deployments = from _d in d orderby _d.DeploymentStart_Date descending select _d
                            }
                        )
                        where ProjectEnvironments.Any(pe => pe.Environment_Id == ed.Environment_Id) || ed.Deployments.Any()
                        select new Li(
                            new StatusImg { Class = "status", Status = ed.Deployments.Select(d => d.DeploymentStatus_Code == DeploymentStatus.Failed ? StatusType.Failed : d.DeploymentStatus_Code == DeploymentStatus.InProgress ? StatusType.Loading : d.DeploymentStatus_Code == DeploymentStatus.Succeeded ? StatusType.Success : StatusType.NotApplicable).Select(s => (StatusType?)s).FirstOrDefault() ?? StatusType.NotApplicable },
                            new Div(ed.Environment_Name) { Class = "name" },
                            GetDeployDiv(ed.Deployments, ed.ProjectId, ed.ReleaseNumber, ed.Environment_Id)
                        )
                    )
                );
            }

            /// <summary>
            /// Expects deployments sorted newest first, so FirstOrDefault is the latest; a date
            /// link appears only when one exists.
            /// </summary>
            private static Div GetDeployDiv(IOrderedEnumerable<Privobex.ProGet.Data.Tables.Deployments_Extended> deployments, int projectId, string releaseNumber, int environmentId)
            {
                var deployDiv = new Div { Class = "deploy" };
                var lastDeployment = deployments.FirstOrDefault();
                if (lastDeployment != null)
                {
                    // The date shown is the latest deployment's start, converted to local time in
                    // short date form, and it links to that deployment's log.
                    deployDiv.Controls.Add(new A(lastDeployment.DeploymentStart_Date.ToLocalTime().ToShortDateString()) { Href = ViewDeploymentLogPage.BuildUrl(lastDeployment.Deployment_Id) });
                }
                // The link reads "redeploy" when an earlier deployment exists and "deploy"
                // otherwise, so an environment with none shows " [deploy]". It opens the deploy
                // page for this project, release and environment in a 600 by 400 modal.
                deployDiv.Controls.Add(new Span(" [", new ModalHyperLink { Text = (lastDeployment != null ? "re" : "") + "deploy", NavigateUrl = DeployProjectPage.BuildUrl(projectId, releaseNumber, environmentId), ModalHeight = 400, ModalWidth = 600 }, "]"));
                return deployDiv;
            }
        }
    }
}

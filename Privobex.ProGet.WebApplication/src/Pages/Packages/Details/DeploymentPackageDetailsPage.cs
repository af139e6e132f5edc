/*
 * Fills the details page for a deployment package after the base page has loaded it. The left
 * column gets the icon, version, the projects that use the package, download counts and a delete
 * link. The right column gets the title, description, installation help, deployment steps,
 * dependencies and other versions. Deployment steps with their parameters come from one stored
 * procedure call and projects from another, both keyed by FeedId, and the nested ProjectsInfo
 * renders the project list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.NuGet;
using Privobex.NuGet.Packages;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Details
{
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class DeploymentPackageDetailsPage : PackageDetailsPageBase
    {
        protected override void CreateChildControls()
        {
            // Package and the other members read below come from the base page; when Package is
            // still null after the base call, no package content is added.
            base.CreateChildControls();

            if (this.Package == null)
                return;

            // Steps are fetched by Package.Id and passed to DeploymentSteps together with their
            // parameters.
            var steps = StoredProcs.DeployablePackages_GetDeploymentInfo(this.FeedId, this.Package.Id).Execute();

            // The delete link reads Remove From Cache for cached packages and Delete Package
            // otherwise. On close it refreshes and redirects to this package's page. Only users
            // allowed to delete packages in this feed can see it.
            this.LeftContent.Add(
                new PackageIcon(this.Package.IconUrl, PackageIcon.PackageIconOverlay.Deploy),
                new H2("Deployment Package"),
                new PackageVersionInfo(this.Package),
                new ProjectsInfo(StoredProcs.Projects_GetProjectsByPackage(this.FeedId, this.PackageId).Execute()),
                new DownloadInfo(this.FeedName, this.PackageId, Package.Version, Package.DownloadCount),
                new P(new OpenModalButtonLink
                {
                    Href = DeletePackagePage.BuildUrl(this.FeedId, this.Package.Id, this.Package.Version.ToString()),
                    InnerText = this.Package.IsCached ? "Remove From Cache" : "Delete Package",
                    RefreshOnClose = true,
                    RedirectToOnClose = BuildUrl(this.FeedName, this.PackageId),
                    ModalHeight = 275,
                    ModalWidth = 420,
                    Visible = WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_DeletePackage, this.FeedId)
                })
            );

            // The heading shows the package title, falling back through CoalesceStr to the package
            // id, followed by the version.
            this.RightContent.Add(
                new Div(
                    new H2(PrivobexLib.Util.CoalesceStr(this.Package.Title, this.Package.Id), " ", this.Package.Version)
                )
                {
                    Class = "top"
                },
                new NotLatestVersionInfo
                {
                    Package = this.Package,
                    FeedName = this.FeedName,
                },
                new P(this.Package.Description),
                new InstallationInfo
                {
                    Package = this.Package,
                    Feed = this.Feed
                },
                new Div(new DeploymentSteps(steps.DeploymentSteps_Extended, steps.DeploymentStepParameters_Extended)
                {
                    DeploymentStepType = DeploymentStepTypes.Package,
                    FeedId = this.FeedId,
                    PackageName = this.Package.Id
                }),
                new Dependencies { Package = this.Package, FeedName = this.FeedName },
                new OtherVersions(this.Package, this.FeedName)
            );
        }

        /// <summary>
        /// Projects section for the left column: an italic "No projects." when the sequence is
        /// empty, otherwise one link per project to its template details page.
        /// </summary>
        private sealed class ProjectsInfo : Div
        {
            /// <summary>
            /// Kept until CreateChildControls, where Any enumerates it and Select enumerates it
            /// again.
            /// </summary>
            private IEnumerable<Projects_Extended> projects;
            public ProjectsInfo(IEnumerable<Projects_Extended> projects)
            {
                this.projects = projects;
            }

            protected override void CreateChildControls()
            {
                this.Controls.Add(new H2("Projects"));

                if (!projects.Any())
                {
                    this.Controls.Add(new I("No projects."));
                    return;
                }

                this.Controls.AddRange(projects.Select(p => new A(p.Project_Name) { Href = ProjectTemplateDetailsPage.BuildUrl(p.Project_Id) }));
            }
        }
    }
}

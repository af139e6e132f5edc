/*
 * Shows the details page for a deployment package. The base class builds the page and loads the
 * package. This page then fills a left column with icon, version, linked projects, downloads and a
 * delete button, and a right column with title, description, install info, deployment steps,
 * dependencies and other versions. The deployment steps and the project list come from two
 * stored-procedure calls made only when a package was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details
{
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class DeploymentPackageDetailsPage : PackageDetailsPageBase
    {
        protected override void CreateChildControls()
        {
            // Base runs first because it sets Package; when no package was found, the page keeps
            // only what the base produced.
            base.CreateChildControls();

            if (this.Package == null)
                return;

            // This metadata feeds the DeploymentSteps control in the right column.
            var deployMetadata = StoredProcs.DeployablePackages_GetDeploymentInfo(this.FeedId, this.Package.Id).Execute();

            // The delete button shows only to users allowed Feeds_DeletePackage on this feed. It
            // reads "Remove From Cache" for cached packages. After the modal closes it goes to the
            // package details URL built with a null version.
            this.LeftContent.Add(
                new DetailsPageBase.PackageIcon(this.Package.IconUrl, DetailsPageBase.PackageIcon.PackageIconOverlay.Deploy),
                new H2("Deployment Package"),

                new DetailsPageBase.PackageVersionInfo(this.Package),
                new ProjectsInfo(StoredProcs.Projects_GetProjectsByPackage(this.FeedId, this.PackageId).Execute()),
                new DetailsPageBase.DownloadInfo(this.FeedName, this.PackageId, this.Package.Version, this.Package.DownloadCount),
                new P(
                    new OpenModalButtonLink
                    {
                        Href = DeletePackagePage.BuildUrl(this.FeedId, this.Package.Id, this.Package.Version.ToString()),
                        InnerText = this.Package.IsCached ? "Remove From Cache" : "Delete Package",
                        RefreshOnClose = true,
                        RedirectToOnClose = DetailsPageBase.BuildUrl(this.FeedName, this.PackageId, null),
                        ModalHeight = 275,
                        ModalWidth = 420,
                        Visible = WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_DeletePackage, this.FeedId)
                    }
                )
            );
            // The heading takes CoalesceStr of the title and the package Id, followed by the
            // version.
            this.RightContent.Add(
                new Div(new H2(PrivobexLib.Util.CoalesceStr(this.Package.Title, this.Package.Id), " ", this.Package.Version)) { Class = "top" },
                new DetailsPageBase.NotLatestVersionInfo { Package = this.Package, FeedName = this.FeedName },
                new P(this.Package.Description),
                new DetailsPageBase.InstallationInfo { Package = this.Package, Feed = this.Feed },
                new Div(
                    new Controls.DeploymentSteps(deployMetadata.DeploymentSteps_Extended, deployMetadata.DeploymentStepParameters_Extended) { DeploymentStepType = DeploymentStepTypes.Package, FeedId = this.FeedId, PackageName = this.Package.Id }
                ),
                new DetailsPageBase.Dependencies { Package = this.Package, FeedName = this.FeedName },
                new DetailsPageBase.OtherVersions(this.Package, this.FeedName)
            );
        }

        /// <summary>
        /// Lists the projects that use this package as links, or a "No projects." note when there
        /// are none.
        /// </summary>
        private sealed class ProjectsInfo : Div
        {
            private IEnumerable<Data.Tables.Projects_Extended> projects;

            public ProjectsInfo(IEnumerable<Data.Tables.Projects_Extended> projects)
            {
                this.projects = projects;
            }

            protected override void CreateChildControls()
            {
                this.Controls.Add(new H2("Projects"));
                if (!this.projects.Any())
                {
                    this.Controls.Add(new I("No projects."));
                    return;
                }

                // Each link goes to the project template details page for that project Id.
                this.Controls.AddRange(projects.Select(p => new A(p.Project_Name) { Href = ProjectTemplateDetailsPage.BuildUrl(p.Project_Id) }));
            }
        }
    }
}

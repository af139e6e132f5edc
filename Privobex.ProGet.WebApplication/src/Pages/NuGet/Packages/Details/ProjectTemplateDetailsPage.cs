/*
 * Renders the template page of a deployment project, the definition from which releases are
 * created. With no package lookup, it loads the project by feed and package id through a stored
 * procedure, which also returns the project's packages, package targets, environments and
 * variables, and then loads the deployment steps. The left column shows the last-modified time,
 * other versions and a button that opens the create-release dialog. The right column shows the
 * name and description, environments and scoped variables with edit links, and the steps before
 * and after the project packages. BuildUrl(int) turns a project id into this page's URL for pages
 * that know only the id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Deploy.Projects;
using Privobex.ProGet.WebApplication.Pages.Deploy.Projects.Releases;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details
{
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class ProjectTemplateDetailsPage : DetailsPageBase
    {
        public ProjectTemplateDetailsPage()
        {
            // The title is built only from the PackageId route value, so it is set even if the
            // project lookup later fails.
            this.Init += (s, e) => Page.Title = this.PackageId + " Project Template";
        }

        protected override void CreateChildControls()
        {
            // Unlike the package pages, there is no not-found branch here; the base layout is
            // always built first.
            base.CreateChildControls();

            var project = StoredProcs.Projects_GetProject(null, this.FeedName, this.PackageId).Execute();

            // First throws InvalidOperationException when no project matches the feed and id.
            var p = project.Projects_Extended.First();
            var pps = project.ProjectPackages_Extended;
            var ptps = project.ProjectPackageTargets;
            var environments = project.Environments;

            var deploymentSteps = StoredProcs.DeploymentSteps_GetSteps(p.Project_Id).Execute();

            this.LeftContent.Add(
                new PackageIcon(null, PackageIcon.PackageIconOverlay.None),
                new H2("Project Template"),
                new H2("Last Updated"),
                new P(p.ModifiedOn_Date.ToLocalTime().ToString()),
                new OtherVersions(p.Project_Name, this.FeedName),
                new OpenModalButtonLink
                {
                    InnerText = "Create New Version",
                    Href = CreateReleasePage.BuildUrl(p.Project_Id)
                }
            );

            this.RightContent.Add(
                new ProjectInfo(p),
                new TwoColumnContainer(
                    new ProjectTemplateEnvironments(environments, p.Project_Id),
                    new ScopedVariables(null, null, p.Project_Id, null, project.Variables_Extended)
                ),
                new Div { Style = "clear:both;" },
                new H2("Deployment Steps and Packages"),
                new Div(
                    new DeploymentSteps(deploymentSteps) { DeploymentStepType = Data.Domains.DeploymentStepTypes.Before, FeedId = this.FeedId, ProjectId = p.Project_Id },
                    new ProjectPackages(p.Feed_Name, p.Project_Id, pps, ptps),
                    new DeploymentSteps(deploymentSteps) { DeploymentStepType = Data.Domains.DeploymentStepTypes.After, FeedId = this.FeedId, ProjectId = p.Project_Id }
                )
            );
        }

        /// <summary>
        /// Runs a database query on every call to turn a project id into its feed and project name,
        /// then builds the URL with "template" in the version position; First throws if the id has
        /// no project.
        /// </summary>
        internal static string BuildUrl(int projectId)
        {
            var project = StoredProcs.Projects_GetProject(projectId, null, null).Execute().Projects_Extended.First();
            return BuildUrl(project.Feed_Name, project.Project_Name, "template");
        }

        /// <summary>
        /// Shows the project name and description, with a modal link to the page that edits them;
        /// it passes itself as UpdateOnClose.
        /// </summary>
        private class ProjectInfo : Div
        {
            private readonly Data.Tables.Projects_Extended project;
            public ProjectInfo(Data.Tables.Projects_Extended project)
            {
                this.Class = "top";
                this.project = project;
            }

            protected override void CreateChildControls()
            {
                this.Controls.Add(
                    new H2(project.Project_Name, " Project Template"),
                    new P(project.Project_Description ?? "",
                        new I("This project does not have a description.") { Visible = string.IsNullOrWhiteSpace(project.Project_Description) },
                        " ",
                        new ModalHyperLink
                        {
                            CssClass = "small-edit-button",
                            AlternateText = "Edit Project Name and Description",
                            NavigateUrl = CreateOrUpdateProjectPage.BuildUrl(project.Project_Id, project.Feed_Id),
                            UpdateOnClose = this
                        }
                    )
                );
            }
        }
        /// <summary>
        /// Plain list of the environment names assigned to the project, headed by a modal link to
        /// the project edit page for this project id with a null feed id.
        /// </summary>
        private class ProjectTemplateEnvironments : Div
        {
            private readonly IEnumerable<Privobex.ProGet.Data.Tables.Environments> environments;
            private readonly int ProjectId;
            public ProjectTemplateEnvironments(IEnumerable<Data.Tables.Environments> environments, int projectId)
            {
                this.environments = environments;
                this.Class = "environments";
                this.ProjectId = projectId;
            }
            protected override void CreateChildControls()
            {
                this.Controls.Add(
                    new H2("Environments ",
                        new ModalHyperLink
                        {
                            CssClass = "small-edit-button",
                            AlternateText = "Edit Variables",
                            NavigateUrl = CreateOrUpdateProjectPage.BuildUrl(ProjectId, null),
                            UpdateOnClose = this
                        }
                    ),
                    new Ul(this.environments.Select(e => new Li(e.Environment_Name)))
                );
            }
        }
    }
}

/*
 * Shows the deployment steps of one project in a deploy feed, under
 * /deploy-feeds/{FeedName}/{ProjectName}/deployment-steps. It loads all steps for the project once
 * and hands that same list to several DeploymentSteps controls: one for Before, one for each
 * project package, and one for After, in that order inside a bordered box. A breadcrumb above the
 * box links back to the feed's packages and the project dashboard. There are two ways to build the
 * URL, from the names or from a project id.
 */
#pragma warning disable 1591

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [RegexUrl("/deploy-feeds", @"/(?<FeedName>[^/]+)/(?<ProjectName>[^/]+)/deployment-steps")]
    [Privobex.ProGet.WebApplication.Security.SecuredTaskRequired(Privobex.ProGet.WebApplication.Security.SecuredTask.Projects_ViewProject)]
    internal sealed class DeploymentStepsPage : DeployFeedProjectPageBase
    {
        public override ResourceVersion TargetClientResourceVersion => Web.ClientResources.PrivobexLibCR.Versions.jq171;

        public static string BuildUrl(string feedName, string projectName)
        {
            // The fixed suffix is appended after the base URL so the link matches the
            // "/deployment-steps" tail of the RegexUrl pattern.
            return BuildBaseUrl<DeploymentStepsPage>(Arg("FeedName", feedName), Arg("ProjectName", projectName)) + "/deployment-steps";
        }
        /// <summary>
        /// This overload makes a database call to turn the id into names. It throws
        /// ArgumentException for an unknown id instead of returning a link that could not resolve.
        /// </summary>
        public static string BuildUrl(int projectId)
        {
            var project = StoredProcs.Projects_GetProject(projectId, null, null).Execute().Projects_Extended.FirstOrDefault();

            if (project == null)
                throw new ArgumentException("Invalid project ID: " + projectId);

            return BuildUrl(project.Feed_Name, project.Project_Name);
        }

        protected override void CreateChildControls()
        {
            var project = this.Project;

            this.Title = project.Project_Name + " Deployment Steps";

            // The steps are fetched once and shared; each section control receives the full list
            // together with its step type, and the package sections also get a package name.
            var deploymentSteps = StoredProcs.DeploymentSteps_GetSteps(this.ProjectId).Execute();

            // The last breadcrumb entry has an empty URL. The Select yields one Package section
            // for each project package, placed between the Before and After sections, so a project
            // with no packages shows only those two.
            this.MainContent.Add(
                new Breadcrumb(
                    Tuple.Create(this.FeedName + " Feed", BrowsePackagesPage.BuildUrl(this.FeedName)),
                    Tuple.Create(this.ProjectName, ProjectDashboardPage.BuildUrl(this.FeedName, this.ProjectName)),
                    Tuple.Create("Deployment Steps", string.Empty)
                ),
                new Div(
                    new DeploymentSteps(deploymentSteps) { DeploymentStepType = DeploymentStepTypes.Before, FeedId = this.FeedId, ProjectId = this.ProjectId },
                    this.ProjectPackages.Select(pkg => new DeploymentSteps(deploymentSteps) { DeploymentStepType = DeploymentStepTypes.Package, FeedId = this.FeedId, ProjectId = this.ProjectId, PackageName = pkg.Package_Id }),
                    new DeploymentSteps(deploymentSteps) { DeploymentStepType = DeploymentStepTypes.After, FeedId = this.FeedId, ProjectId = this.ProjectId }
                ) { Style = "border: 1px solid #aaa; border-radius: 4px; background-color: #fff; padding:15px;" }
            );
        }
    }
}

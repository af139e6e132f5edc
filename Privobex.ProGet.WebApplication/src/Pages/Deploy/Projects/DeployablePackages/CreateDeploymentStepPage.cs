/*
 * Shows a modal that lets the user pick a script for a new deployment step of the given type, then
 * hands off to the edit step page with that script. The step type sets the title and decides which
 * scripts are offered. The feed, project and package arguments pass through unchanged to the next
 * page, and nothing is saved here.
 */
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Pages.Administration.Scripts;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects.DeployablePackages
{
    [CanonicalUrl("/projects/package-deployment-steps/add")]
    [ModalPage(Width = 600)]
    internal sealed class CreateDeploymentStepPage : ProGetPageBase, IScopedByProject, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int ProjectId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageName { get; set; }
        [QueryStringArgument]
        public string DeploymentStepType { get; set; }

        /// <summary>
        /// Both scopes come straight from the query arguments.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;
        int? IScopedByProject.ProjectId => this.ProjectId;

        public static string BuildUrl(int feedId, int projectId, string packageName, string deploymentStepType)
        {
            return BuildBaseUrl<CreateDeploymentStepPage>(
                Arg("FeedId", feedId),
                Arg("ProjectId", projectId),
                Arg("PackageName", packageName),
                Arg("DeploymentStepType", deploymentStepType)
            );
        }

        protected override void CreateChildControls()
        {
            // Any step type other than the three known ones stops the page with an exception
            // before any controls are built.
            if (this.DeploymentStepType == DeploymentStepTypes.Before)
                this.Title = "Add Pre-Deployment Script";
            else if (this.DeploymentStepType == DeploymentStepTypes.After)
                this.Title = "Add Post-Deployment Script";
            else if (this.DeploymentStepType == DeploymentStepTypes.Package)
                this.Title = "Add Package Script";
            else
                throw new System.ArgumentOutOfRangeException("DeploymentStepType");

            var ddlScript = new DropDownList();
            // Package steps are offered only scripts marked to be embedded in the package, while
            // pre- and post-deployment steps are offered only scripts not so marked. System
            // scripts are included and unused ones are left out.
            ddlScript.Items.AddRange(
                StoredProcs.Scripts_GetScripts(showSystem: YN.Yes, showUnused: YN.No).Execute()
                    .Where(s => (this.DeploymentStepType == DeploymentStepTypes.Package && s.EmbedInPackage_Indicator == YN.Yes) || (this.DeploymentStepType != DeploymentStepTypes.Package && s.EmbedInPackage_Indicator == YN.No))
                    .Select(s => new ListItem(s.Script_Name, s.Script_Id.ToString()))
            );


            var btn = new PostBackButtonLink { InnerText = "Add" };
            btn.Click += (s, e) =>
            {
                // An empty list leaves no selected value, so clicking does nothing rather than
                // reaching int.Parse with an empty string.
                if (string.IsNullOrEmpty(ddlScript.SelectedValue))
                    return;
                this.RedirectAndCompleteRequest(
                    EditDeploymentStepPage.BuildUrl(this.FeedId, this.ProjectId, this.PackageName, this.DeploymentStepType, int.Parse(ddlScript.SelectedValue))
                );
            };

            // The hint links to the scripts overview with target _top, so it opens in the whole
            // browser window instead of inside the modal frame.
            this.MainContent.Add(
                new SlimFormField(
                    "Script",
                    ddlScript,
                    new Div("Create/edit scripts under ", new A("manage deployment scripts") { Href = ScriptsOverviewPage.BuildUrl(false), Target = "_top" }, ".")
                    {
                        Style="margin-top:5px;font-style:italic"
                    }
                ),
                new ActionButtonContainer(btn, new CloseModalButtonLink())
            );
        }
    }
}

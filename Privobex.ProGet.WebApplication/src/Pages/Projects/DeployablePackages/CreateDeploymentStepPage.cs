/*
 * First step of adding a script step to a project package. It lets the user pick a script, then
 * redirects to EditDeploymentStepPage with the same four query values plus the chosen script id.
 * The DeploymentStepType argument sets the title and decides which scripts are listed. Package
 * steps list only scripts marked to be embedded in a package, while before and after steps list
 * only the others. Any other step type throws before any control is built.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Scripts;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.WebApplication.Pages.Projects.ProjectScripts;
using Privobex.ProGet.WebApplication.Security.ScopedSecureResources;
using IF = Privobex.Web.Controls.SlimFormField;

namespace Privobex.ProGet.WebApplication.Pages.Projects.DeployablePackages
{
    [CanonicalUrl("/projects/package-deployment-steps/add")]
    [ModalPage(Width = 600)]
    internal sealed class CreateDeploymentStepPage : ProGetPageBase, IScopedByProject, IScopedByFeed
    {
        public override ResourceVersion TargetClientResourceVersion => PrivobexLibCR.Versions.jq171;

        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int ProjectId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageName { get; set; }
        [QueryStringArgument]
        public string DeploymentStepType { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;
        int? IScopedByProject.ProjectId => this.ProjectId;

        public static string BuildUrl(int feedId, int projectId, string packageName, string deploymentStepType)
        {
            return PageBase.BuildBaseUrl<CreateDeploymentStepPage>(
                PageBase.Arg(nameof(FeedId), feedId),
                PageBase.Arg(nameof(ProjectId), projectId),
                PageBase.Arg(nameof(PackageName), packageName),
                PageBase.Arg(nameof(DeploymentStepType), deploymentStepType)
            );
        }

        protected override void CreateChildControls()
        {
            // The comparisons use string ==, so the argument must match a DeploymentStepTypes
            // value exactly, including case.
            if (this.DeploymentStepType == DeploymentStepTypes.Before)
                this.Title = "Add Pre-Deployment Script";
            else if (this.DeploymentStepType == DeploymentStepTypes.After)
                this.Title = "Add Post-Deployment Script";
            else if (this.DeploymentStepType == DeploymentStepTypes.Package)
                this.Title = "Add Package Script";
            else
                throw new ArgumentOutOfRangeException(nameof(DeploymentStepType));

            var ddlScript = new DropDownList();
            // Splits the scripts on EmbedInPackage_Indicator: only Yes scripts for Package steps,
            // only No scripts for Before or After steps.
            ddlScript.Items.AddRange(
                StoredProcs.Scripts_GetScripts(YN.Yes, YN.No)
                    .Execute()
                    .Where(
                        s => (this.DeploymentStepType == DeploymentStepTypes.Package && s.EmbedInPackage_Indicator == YN.Yes) ||
                            (this.DeploymentStepType != DeploymentStepTypes.Package && s.EmbedInPackage_Indicator == YN.No)
                     )
                    .Select(s => new ListItem(s.Script_Name, s.Script_Id.ToString()))
             );

            var next = new PostBackButtonLink { InnerText = "Add" };
            // The redirect passes FeedId, ProjectId, PackageName and DeploymentStepType on
            // unchanged and adds the selected script id, parsed as an int.
            next.Click += (s, e) => this.Response.Redirect(EditDeploymentStepPage.BuildUrl(this.FeedId, this.ProjectId, this.PackageName, this.DeploymentStepType, int.Parse(ddlScript.SelectedValue)));

            this.MainContent.Add(
                new IF(
                    "Script",
                    ddlScript,
                    new Div("Create/edit scripts under ", new A("manage deployment scripts") { Href = ScriptsOverviewPage.BuildUrl(false), Target = "_top" }, ".")
                    {
                        Style = "margin-top:5px;font-style:italic"
                    }
                ),
                new ActionButtonContainer(
                    next,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

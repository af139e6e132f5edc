/*
 * Renders one deployment-step type (pre-deployment, package-embedded or post-deployment) as an
 * ordered list that can be reordered, with add, edit and delete links when editing is allowed. The
 * outer control takes a set of steps and a set of parameters. It filters the steps by
 * DeploymentStepType and an optional PackageName, then builds one DeploymentStepLi per step
 * holding only that step's parameters. Reordering goes through ReOrderDeploymentStep, whose
 * handler URL is passed to the page script, and deletion goes through the item's AjaxMethod. Both
 * look up the step and check edit rights on its feed before changing it. Set the type, package and
 * IDs before child controls are created, because CreateChildControls reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Pages.Deploy.Projects.DeployablePackages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class DeploymentSteps : Div
    {
        private IEnumerable<DeploymentSteps_Extended> deploymentSteps;
        private IEnumerable<DeploymentStepParameters_Extended> deploymentStepParams;

        /// <summary>
        /// Handles reorder requests posted from the page script. It reads the step ID and the new
        /// sequence from the form, and int.Parse throws if either is missing or not a number. It
        /// then loads the step and moves it only when the current user may edit projects on that
        /// step's feed.
        /// </summary>
        [WriteExceptionsAsText]
        public static void ReOrderDeploymentStep(HttpContext context)
        {
            int stepId = int.Parse(context.Request.Form["deploymentStepId"]);
            int stepSequence = int.Parse(context.Request.Form["deploymentStepSequence"]);
            var deploymentStep = StoredProcs.DeploymentSteps_GetStep(stepId).Execute().DeploymentSteps_Extended.FirstOrDefault();
            if (deploymentStep == null)
                throw new ArgumentException("Step (ID=" + stepId + " does not exist.");
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Projects_EditProject, deploymentStep.Feed_Id))
                throw new System.Security.SecurityException();
            StoredProcs.DeploymentSteps_MoveStep(stepId, stepSequence).Execute();
        }

        /// <summary>
        /// Selects which step type is listed; it is compared against DeploymentStepType_Code and
        /// mapped to the header text.
        /// </summary>
        public string DeploymentStepType { get; set; }
        /// <summary>
        /// When null or empty, steps of every package are listed; otherwise only steps whose
        /// Package_Name matches.
        /// </summary>
        public string PackageName { get; set; }
        public int FeedId { get; set; }
        public int ProjectId { get; set; }
        public bool AllowEditing { get; set; }

        public DeploymentSteps(DeploymentSteps_GetSteps.DeploymentSteps_GetSteps_Output data)
            : this(data.DeploymentSteps_Extended, data.DeploymentStepParameters_Extended)
        {
        }
        public DeploymentSteps(IEnumerable<DeploymentSteps_Extended> deploymentSteps, IEnumerable<DeploymentStepParameters_Extended> deploymentStepParams)
        {
            this.AllowEditing = true;
            this.Class = "pgdeploy-steps";
            this.deploymentSteps = deploymentSteps;
            this.deploymentStepParams = deploymentStepParams;
            // Registers the client script on PreRender, with jQuery and the jQuery UI sortable
            // plugin as dependencies; the doc-ready call added in CreateChildControls starts it.
            this.PreRender += (s, e) => this.IncludeClientResourceInPage(new JavascriptResource("~/Resources/Scripts/proget_deploysteps.js") { CompatibleVersions = { PrivobexLibCR.Versions.jq171 }, Dependencies = { PrivobexLibCR.jqui.jquery_ui_sortable } });
        }

        protected override void CreateChildControls()
        {
            // A deferred query: each Any and Select below runs the filter again over the stored
            // steps.
            var stepOlLis = this.deploymentSteps.Where(s => s.DeploymentStepType_Code == this.DeploymentStepType)
                                                .Where(s => string.IsNullOrEmpty(this.PackageName) || s.Package_Name == this.PackageName);
            var parms = this.deploymentStepParams;
            // The add link opens the create page for this feed, project, package and type in a
            // modal and refreshes this control when closed; it is hidden when editing is off.
            this.Controls.Add(new Div(new ModalHyperLink { CssClass = "small-add-button", NavigateUrl = CreateDeploymentStepPage.BuildUrl(this.FeedId, this.ProjectId, this.PackageName, this.DeploymentStepType), AlternateText = "[add step]", UpdateOnClose = this }) { Visible = this.AllowEditing, Class = "controls" }
            );
            string header =
                    Privobex.PrivobexLib.Util.Switch<string, string>(this.DeploymentStepType)
                    .Case(DeploymentStepTypes.Before, "Pre-deployment")
                    .Case(DeploymentStepTypes.Package, "Package-embedded")
                    .Case(DeploymentStepTypes.After, "Post-deployment")
                    .End()
                + " Scripts";
            this.Controls.Add(
                new Div(header) { Class = "name" },
                new P("These scripts will be run ", DeploymentStepTypes.GetName(this.DeploymentStepType).ToLower(), " the packages are deployed to the target environment's servers. ")
                {
                    Visible = stepOlLis.Any()
                }
            );
            // With no matching steps, a message replaces the list, and its add hint is hidden when
            // editing is off.
            if (stepOlLis.Any())
            {
                this.Controls.Add(
                    new Ol(stepOlLis.Select(pgds => new DeploymentStepLi(pgds, parms.Where(p => p.DeploymentStep_Id == pgds.DeploymentStep_Id)) { AllowEditing = this.AllowEditing }))
                );
            }
            else
            {
                this.Controls.Add(
                    new Div("There are no ", header.ToLower(), ". ", new LiteralControl("To add a script, click the green plus icon in the top-right of this box.") { Visible = this.AllowEditing }) { Class = "no-steps" }
                );
            }
            // Starts the client script with the reorder handler URL and a selector for the ordered
            // list inside this control, e.g. "#ctl00_steps ol".
            this.Controls.Add(
                new RenderJQueryDocReadyDelegator(
                    w => w.Write("proget_deploysteps({{handler:'{0}',selector:'{1}'}});", DynamicHttpHandling.GetProcessRequestDelegateUrl(ReOrderDeploymentStep), "#" + this.ClientID + " ol")
                )
            );
        }

        /// <summary>
        /// One step row: the step ID as a data attribute, edit, delete and move controls when
        /// editing is allowed, the script name, and its parameters as name: value pairs.
        /// </summary>
        private sealed class DeploymentStepLi : Li
        {
            private DeploymentSteps_Extended step;
            private IEnumerable<DeploymentStepParameters_Extended> parameters;

            public bool AllowEditing { get; set; }

            public DeploymentStepLi(DeploymentSteps_Extended step, IEnumerable<DeploymentStepParameters_Extended> parameters)
            {
                this.AllowEditing = true;
                this.step = step;
                this.parameters = parameters;
            }

            protected override void CreateChildControls()
            {
                this.Attributes.Add("data-deploymentstepid", step.DeploymentStep_Id.ToString());
                // UpdateOnClose names this.Parent.Parent because the item sits in the Ol, which
                // sits in the DeploymentSteps control, so an edit or delete refreshes the whole
                // list.
                this.Controls.Add(
                    new Div(
                        new Div(
                            new ModalHyperLink { CssClass = "small-edit-button", NavigateUrl = EditDeploymentStepPage.BuildUrl(step.DeploymentStep_Id), UpdateOnClose = this.Parent.Parent },
                            new ActionHyperLink { CssClass = "small-delete-button", ConfirmationMessage = "Are you sure you want to delete this step?", ActionHandler = ActionHandlerDirective.Create<int>(DeleteDeploymentStep, step.DeploymentStep_Id), UpdateOnClose = this.Parent.Parent },
                            new A { Class = "small-move-button", Href = "#" }
                        ) { Visible = this.AllowEditing, Class = "controls" },
                        new Div(step.Script_Name) { Class = "step-name" },
                        new Ul(
                            parameters.Select(p => new Li(p.Parameter_Name, ": ", p.Parameter_Value))
                        ) { Class = "parameters" }
                    ) { Class = "contents" }
                );
            }

            /// <summary>
            /// Deletes a step after checking edit rights on its feed; First() throws if the ID no
            /// longer exists, so nothing is deleted.
            /// </summary>
            [AjaxMethod]
            private static void DeleteDeploymentStep(int id)
            {
                DeploymentSteps_Extended step = StoredProcs.DeploymentSteps_GetStep(id).Execute().DeploymentSteps_Extended.First();
                if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Projects_EditProject, step.Feed_Id))
                    throw new System.Security.SecurityException();
                StoredProcs.DeploymentSteps_DeleteStep(id).Execute();
            }
        }
    }
}

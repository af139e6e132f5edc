/*
 * Shows a modal that asks the user to confirm deleting the deployment step named by
 * DeploymentStepId. The step row is loaded lazily, cached in _step and read only to supply the
 * feed and project scope. The Delete button runs the delete procedure and then closes the modal.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Linq;
using Privobex.ProGet.WebApplication.Security.ScopedSecureResources;

namespace Privobex.ProGet.WebApplication.Pages.Projects.DeployablePackages
{
    [CanonicalUrl("/projects/package-deployment-steps/delete")]
    [ModalPage]
    [PageTitle("Delete Deployment Step")]
    internal sealed class DeleteDeploymentStepPage : ProGetPageBase, IScopedByProject, IScopedByFeed
    {
        public override ResourceVersion TargetClientResourceVersion => PrivobexLibCR.Versions.jq171;

        [QueryStringArgument]
        public int DeploymentStepId { get; set; }

        /// <summary>
        /// Both scope values come from the stored step, not from query arguments, so reading either
        /// one loads the step.
        /// </summary>
        int? IScopedByFeed.FeedId => this.step.Feed_Id;
        int? IScopedByProject.ProjectId => this.step.Project_Id;

        /// <summary>
        /// Loads the step on first read and caches it in _step; First() throws if the procedure
        /// returns no row for the id.
        /// </summary>
        private DeploymentSteps_Extended step => this._step
            ?? (this._step = StoredProcs.DeploymentSteps_GetStep(this.DeploymentStepId).Execute().DeploymentSteps_Extended.First());

        public static string BuildUrl(int deploymentStepId)
        {
            return PageBase.BuildBaseUrl<DeleteDeploymentStepPage>(PageBase.Arg(nameof(DeploymentStepId), deploymentStepId));
        }

        protected override void CreateChildControls()
        {
            var delete = new PostBackButtonLink { InnerText = "Delete Step" };
            // The row is deleted only when the button posts back; rendering the page alone changes
            // nothing.
            delete.Click += (s, e) =>
            {
                StoredProcs.DeploymentSteps_DeleteStep(this.DeploymentStepId).Execute();
                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                new InfoBox
                {
                    BoxType = InfoBox.InfoBoxTypes.Warning,
                    Controls = { new P("Are you sure you want to delete this step?" ) }
                },
                new ActionButtonContainer(
                    delete,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Backing field for step; it stays null until step is first read.
        /// </summary>
        private Privobex.ProGet.Data.Tables.DeploymentSteps_Extended _step;
    }
}

/*
 * Asks the user to confirm, then deletes one deployment step identified by DeploymentStepId and
 * closes the modal. The step itself is read only to report its feed and project as the page scope.
 */
using System.Data.SqlClient;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects.DeployablePackages
{
    [CanonicalUrl("/projects/package-deployment-steps/delete")]
    [ModalPage]
    [PageTitle("Delete Deployment Step")]
    internal sealed class DeleteDeploymentStepPage : ProGetPageBase, IScopedByProject, IScopedByFeed
    {
        private DeploymentSteps_Extended _step;

        [QueryStringArgument]
        public int DeploymentStepId { get; set; }

        int? IScopedByFeed.FeedId => this.step.Feed_Id;
        int? IScopedByProject.ProjectId => this.step.Project_Id;

        /// <summary>
        /// Loads the step on first access and caches it in _step, so repeated scope lookups run the
        /// stored procedure once. First throws if the id matches no step.
        /// </summary>
        private DeploymentSteps_Extended step
        {
            get { return this._step ?? (this._step = StoredProcs.DeploymentSteps_GetStep(this.DeploymentStepId).Execute().DeploymentSteps_Extended.First()); }
        }

        public static string BuildUrl(int deploymentStepId)
        {
            return BuildBaseUrl<DeleteDeploymentStepPage>(Arg("DeploymentStepId", deploymentStepId));
        }

        protected override void CreateChildControls()
        {
            var btn = new PostBackButtonLink { InnerText = "Delete Step" };
            btn.Click += (s, e) =>
            {
                // Deletion happens only on the button's postback; rendering the page alone changes
                // nothing.
                StoredProcs.DeploymentSteps_DeleteStep(this.DeploymentStepId).Execute();
                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                new InfoBox
                {
                    BoxType = InfoBox.InfoBoxTypes.Warning,
                    Controls = { new P("Are you sure you want to delete this step?") }
                },
                new ActionButtonContainer(btn, new CloseModalButtonLink())
            );
        }
    }
}

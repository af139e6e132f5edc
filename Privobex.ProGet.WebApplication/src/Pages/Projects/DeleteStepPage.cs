/*
 * Modal confirmation page that deletes one deployment step, identified by feed id, package name
 * and step sequence from the query string. Building the page only shows a warning and two buttons;
 * the delete stored procedure runs only when Delete Step posts back, and the modal is closed after
 * that. The close-modal link leaves the step in place.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [ModalPage]
    [CanonicalUrl("/projects/deployment-steps/delete")]
    [PageTitle("Delete Deployment Step")]
    internal sealed class DeleteStepPage : ProGetPageBase
    {
        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }

        [QueryStringArgument]
        public int FeedId { get; set; }

        [QueryStringArgument]
        public string PackageName { get; set; }

        /// <summary>
        /// Required here, since a delete always targets one existing step.
        /// </summary>
        [QueryStringArgument]
        public int DeploymentStepSequence { get; set; }

        public static string BuildUrl(int feedId, string packageName, int deploymentStepSequence)
        {
            return BuildBaseUrl<DeleteStepPage>(Arg("FeedId", feedId), Arg("PackageName", packageName), Arg("DeploymentStepSequence", deploymentStepSequence));
        }

        protected override void CreateChildControls()
        {
            var btnDeleteStep = new PostBackButtonLink { InnerText = "Delete Step" };
            // The delete runs first and the modal closes only after Execute returns, so
            // CloseModalWindow is not reached if Execute throws.
            btnDeleteStep.Click += (s, e) =>
            {
                StoredProcs.DeploymentSteps_DeleteStep(this.FeedId, this.PackageName, this.DeploymentStepSequence).Execute();
                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                new InfoBox
                {
                    BoxType = InfoBox.InfoBoxTypes.Warning,
                    Controls =
                    {
                        new P("Are you sure you want to delete this step?")
                    }
                },
                new ActionButtonContainer(
                    btnDeleteStep,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Shows a modal confirmation for removing one deployment step from a package. The step is
 * identified by feed id, package name and step sequence, all read from the query string. The
 * Delete Step button runs the delete procedure on postback and then closes the modal, while the
 * other button closes the modal without deleting.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Pages.Projects.DeployablePackages
{
    [CanonicalUrl("/projects/package-deployment-steps/delete")]
    [ModalPage]
    [PageTitle("Delete Deployment Step")]
    internal sealed class DeletePackageStepPage : ProGetPageBase
    {
        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string PackageName { get; set; }
        [QueryStringArgument]
        public int DeploymentStepSequence { get; set; }

        /// <summary>
        /// All three values are required, since a step is addressed by its feed, its package and
        /// its sequence number within that package.
        /// </summary>
        public static string BuildUrl(int feedId, string packageName, int deploymentStepSequence)
        {
            return BuildBaseUrl<DeletePackageStepPage>(
                Arg("FeedId", feedId),
                Arg("PackageName", packageName),
                Arg("DeploymentStepSequence", deploymentStepSequence)
);
        }

        protected override void CreateChildControls()
        {
            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Delete Step",
            };
            btnDelete.Click += delegate
            {
                // The delete runs only in the click handler, so opening the page removes nothing.
                StoredProcs.PackageDeploymentSteps_DeleteStep(this.FeedId, this.PackageName, this.DeploymentStepSequence).Execute();
                // Called after Execute returns, so the modal closes only once the delete has
                // completed without throwing.
                CloseModalWindow(refreshParentPage: false);
            };

            this.MainContent.Add(
                new InfoBox
                {
                    BoxType = InfoBox.InfoBoxTypes.Warning,
                    Controls =
                    {
                        new Privobex.Web.Controls.SimpleHtml.P("Are you sure you want to delete this step?")
                    }
                },
                new ActionButtonContainer(btnDelete, new CloseModalButtonLink())
            );
        }
    }
}

/*
 * Modal confirmation page that removes one package from one release of a project. The project ID
 * and release number come from the base class, and the package ID comes from the query string.
 * Nothing is changed until the confirm button posts back. Its handler runs the stored procedure
 * and then closes the modal. The close link dismisses the modal without a change.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases
{
    [CanonicalUrl("/projects/release/delete-package")]
    [ModalPage]
    [SecuredTaskRequired(SecuredTask.Projects_EditRelease)]
    internal sealed class DeleteReleasePackagePage : ReleasePageBase
    {
        public override ResourceVersion TargetClientResourceVersion { get { return PrivobexLibCR.Versions.jq171; } }
        [QueryStringArgument]
        public string PackageId { get; set; }
        #region BuildUrl
        /// <summary>
        /// The argument names match what the page reads back: PackageId through its
        /// QueryStringArgument property, and ProjectId and ReleaseNumber through the base class.
        /// </summary>
        public static string BuildUrl(int projectId, string releaseNumber, string packageId)
        {
            return BuildBaseUrl<DeleteReleasePackagePage>(Arg("ProjectId", projectId), Arg("ReleaseNumber", releaseNumber), Arg("PackageId", packageId));
        }
        #endregion

        protected override void CreateChildControls()
        {
            this.Title = string.Format("Remove {0} from Release", this.PackageId);

            var btnConfirm = new PostBackButtonLink
            {
                InnerText = "Yes, remove package"
            };

            // The delete runs only on this button's postback. If Execute throws, CloseModalWindow
            // is not reached and the modal stays open.
            btnConfirm.Click += (s, e) =>
            {
                StoredProcs.Releases_DeleteReleasePackage(
                    projectId: this.ProjectId,
                    releaseNumber: this.ReleaseNumber,
                    packageId: this.PackageId
                ).Execute();

                CloseModalWindow();
            };

            this.MainContent.Add(
                new P(string.Format("Are you sure you want to remove {0} from this release?", this.PackageId)),
                new ActionButtonContainer(
                    btnConfirm,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

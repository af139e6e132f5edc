/*
 * Shows a modal that asks the user to confirm deleting one SBOM record, chosen by the
 * ProjectReleaseSbomId query-string value. The deletion runs only when the Delete button posts
 * back, and the modal then closes with true. The second button closes the modal and changes
 * nothing.
 */
using Privobex.Documentation;
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [CanonicalUrl("/projects/delete-sbom")]
    [ModalPage]
    [PageTitle("Delete SBOM")]
    [SecuredTaskRequired(ProGetSecuredTask.SbomWriteItems)]
    internal sealed class DeleteSbomPage : ProGetSimplePage
    {
        /// <summary>
        /// Required query-string argument. BuildUrl writes its key with nameof, so the key in built
        /// links follows this property's name.
        /// </summary>
        [QueryStringArgument]
        public int ProjectReleaseSbomId { get; set; }

        public static string BuildUrl(int projectReleaseSbomId) => HttpArgumentProvider.BuildUrl<DeleteSbomPage>(
            SimplePageBase.Arg(nameof(ProjectReleaseSbomId), projectReleaseSbomId)
        );

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Error, "Are you sure you want to delete this SBOM file?  This cannot be undone"),
                new ActionButtonContainer
                (
                    new PostBackButtonLink(
                        "Delete",
                        () =>
                        {
                            // This runs inside the postback callback, so opening the page never
                            // deletes anything. The modal closes only if this call returns without
                            // throwing.
                            DB.Projects_DeleteSbom(this.ProjectReleaseSbomId);

                            this.CloseModalWindow(true);
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

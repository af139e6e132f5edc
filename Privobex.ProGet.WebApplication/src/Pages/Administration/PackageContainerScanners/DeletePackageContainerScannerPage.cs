/*
 * Shows a modal confirmation page that deletes the scanner named by the required
 * PackageContainerScannerId query-string argument. Access is limited by the SecuredTaskRequired
 * attribute to users who can configure the application. The delete runs only when the "Delete
 * Scanner" button posts back, and the modal closes right after, so opening the page changes
 * nothing.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.PackageContainerScanners
{
    [ModalPage]
    [PageTitle("Delete Package/Container Scanner")]
    [CanonicalUrl("/administration/package-container-scanners/delete")]
    [SecuredTaskRequired(ProGetSecuredTask.Admin_ConfigureProGet)]
    internal sealed class DeletePackageContainerScannerPage : ProGetSimplePage
    {
        /// <summary>
        /// Required argument; the overview and edit pages pass the scanner's stored ID here.
        /// </summary>
        [QueryStringArgument]
        public int PackageContainerScannerId { get; set; }

        public static string BuildUrl(int packageContainerScannerId)
        {
            return HttpArgumentProvider.BuildUrl<DeletePackageContainerScannerPage>(Arg("PackageContainerScannerId", packageContainerScannerId));
        }

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Deleting a package/container source is permanent, and will also delete all usage information it has collected.")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Delete Scanner",
                        () =>
                        {
                            // The warning above says this also removes the usage information the
                            // scanner collected.
                            DB.PackageContainerScanners_DeleteScanner(this.PackageContainerScannerId);
                            this.CloseModalWindow(true);
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

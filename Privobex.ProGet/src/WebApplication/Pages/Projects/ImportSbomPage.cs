/*
 * Lets a user paste SBOM text into a modal and import it. The import runs inside the Import
 * button's postback handler. BomUtil.ImportAsync is given a callback that takes a feed group id
 * and checks the current user's ProjectsView privilege for that group. The page-level
 * IPrivilegesValidator method has an empty body, so entry to the page rests on its
 * SecuredTaskRequired attribute.
 */
using Privobex.ProGet.Projects;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [ModalPage]
    [PageTitle("Import SBOM")]
    [CanonicalUrl("/projects/import-sbom")]
    [SecuredTaskRequired(ProGetSecuredTask.ProjectsView)]
    internal sealed class ImportSbomPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportSbomPage>();

        protected override void CreateChildControls()
        {
            var txtSbom = new AhTextArea
            {
                Rows = 5,
                Required = true
            };
            this.MainContent.Add(
                InfoBox.Warning(
                    "If you need to manually import an SBOM file, you can paste the contents in the field below. This should rarely be done as SBOM files are intended to be automatically added during the build process. See the ",
                    PrivobexDocsLink.ScaSbomCiCd("SCA and Continuous Integration (CI)"),
                    " to learn more"
                ),
                new SlimFormField("SBOM file:", txtSbom),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Import",
                        onClick: async () =>
                        {
                            // The import calls this lambda with each feed group id it needs to
                            // check, which scopes the ProjectsView privilege check to that group.
                            await BomUtil.ImportAsync(txtSbom.Value, feedGroupId => WebUserContext.ValidatePrivileges(ProGetSecuredTask.ProjectsView, null, feedGroupId));
                            // This line runs only after ImportAsync completes without throwing, so
                            // a failed import leaves the modal open.
                            this.CloseModalWindow(true);
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Left empty, so this interface adds no check beyond the page attributes and the
        /// per-feed-group callback.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}

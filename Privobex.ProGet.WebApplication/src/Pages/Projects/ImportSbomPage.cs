/*
 * Provides a modal where SBOM file contents can be pasted as text and imported. The Import
 * postback hands the raw text to BomUtil.ImportAsync. It closes the modal only once the import has
 * finished.
 */
using Privobex.ProGet.Projects;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects;

[ModalPage]
[PageTitle("Import SBOM")]
[CanonicalUrl("/projects/import-sbom")]
[SecuredTaskRequired(ProGetSecuredTask.AddProjectBuild)]
internal sealed class ImportSbomPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportSbomPage>();

    protected override void CreateChildControls()
    {
        // Required keeps the form from posting with an empty SBOM.
        var txtSbom = new AhTextArea
        {
            Rows = 5,
            Required = true
        };

        this.MainContent.AhAdd(
            InfoBox.Warning("If you need to manually import an SBOM file, you can paste the contents in the field below. This should rarely be done as SBOM files are intended to be automatically added during the build process. See the ", PrivobexDocsLink.ScaSbomCiCd("SCA and Continuous Integration (CI)"), " to learn more"), 
            new SlimFormField("SBOM file:", txtSbom),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Import",
                    async () =>
                    {
                        // The pasted text is passed as is, with no trimming or format check on
                        // this page. If the import throws, the close below is never reached.
                        await BomUtil.ImportAsync(txtSbom.Value);
                        // Closes the modal and passes true back to the opener.
                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}

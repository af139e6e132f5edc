/*
 * Offers SBOM export for one release in a modal. CreateChildControls loads the release, or raises
 * a 404 if it does not exist. On editions where export is unavailable it shows an error instead.
 * Otherwise it lets the user pick XML or JSON. The Export button redirects the browser to the
 * ExportSbom Ajax method with the project id, version number and format in the query string, and
 * BomUtil produces the document from that request.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Projects;
using Privobex.ProGet.WebApplication.Handlers;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases;

[ModalPage, PageTitle("Export SBOM"), CanonicalUrl("/projects/release/export-sbom"), SecuredTaskRequired(ProGetSecuredTask.ViewReleases)]
internal sealed class ExportSbomPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ProjectReleaseId { get; set; }

    public static string BuildUrl(int projectReleaseId)
    {
        return HttpArgumentProvider.BuildUrl<ExportSbomPage>(
            Arg(nameof(ProjectReleaseId), projectReleaseId)
        );
    }

    protected override void CreateChildControls()
    {
        // A missing release raises a 404 before the licensing check, so an unknown id is never
        // reported as a licensing limit.
        var release = DB.Projects_GetRelease(this.ProjectReleaseId)
            ?? throw new HttpException(404, "Release not found.");

        // On these editions the page shows only the error box and returns, so no format picker or
        // Export button exists.
        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Error,
                    new H2("Cannot Export SBOM"),
                    new P("ProGet Free Edition does not exporting SBOM documents.")
                )
            );

            return;
        }

        var ddlFormat = new Select(
            new Option("XML", "xml", true),
            new Option("JSON", "json")
        );

        this.MainContent.Add(
            new SlimFormField("Format:", ddlFormat),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Export",
                    () =>
                    {
                        var response = this.Context.Response;
                        // The version number is escaped because it is placed in the query string.
                        // For example, "1.0+build" becomes "1.0%2Bbuild" and is not read back as a
                        // space. The format is "xml" or "json", with XML selected by default.
                        response.Redirect($"{Ajax.GetUrl(ExportSbom)}?projectId={release.Project_Id}&versionNumber={Uri.EscapeDataString(release.Version_Number)}&format={ddlFormat.SelectedValue}");
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// The export runs as a separate request reached by the redirect above. Everything BomUtil
    /// needs is taken from that request's context.
    /// </summary>
    [AjaxMethod]
    private static Task ExportSbom(AhHttpContext context) => BomUtil.ExportAsync(context);
}

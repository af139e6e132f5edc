/*
 * Lets a user choose an SBOM format and spec version for one build, then redirects to an Ajax
 * endpoint that produces the export. The redirect carries the project id, build number, format and
 * spec in the query string. The endpoint passes the request to BomUtil.ExportAsync along with a
 * ViewBuild privilege check for each feed group.
 */
using Privobex.ProGet.Projects;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[ModalPage]
[PageTitle("Export SBOM")]
[CanonicalUrl("/projects/builds/export-sbom")]
[SecuredTaskRequired(ProGetSecuredTask.ViewBuild)]
internal sealed class ExportSbomPage : ProjectBuildPageBase
{

    public static string BuildUrl(int projectBuildId) => HttpArgumentProvider.BuildUrl<ExportSbomPage>(Arg(nameof(ProjectBuildId), projectBuildId));

    protected override void CreateChildControls()
    {
        // A missing build ends the request with a 404.
        if (this.Build.Value == null)
            throw new HttpException(404, $"Build (ID={this.ProjectBuildId}) not found.");
            
        if (Licensing.LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            this.MainContent.Add(new InfoBox(
                InfoBoxType.Information,
                new H2("Cannot Export SBOM"),
                new P("ProGet Free Edition does not exporting SBOM documents.")
            ));
            return;
        }

        var ddlFormat = new Select(
            new Option("XML", "xml", selected: true),
            new Option("JSON", "json")
        );
        // The option values, not the labels, are sent as spec; 1.7 and XML start selected.
        var ddlVersion = new Select(
            new Option("1.4", "v1_4"),
            new Option("1.5", "v1_5"),
            new Option("1.6", "v1_6"),
            new Option("1.7", "v1_7", selected: true)
        );

        // Export redirects instead of rendering. The build number is URI-escaped so characters
        // like '&' cannot split the query, giving a query that ends like format=json&spec=v1_6.
        this.MainContent.AhAdd(
            new SlimFormField("Format:", ddlFormat),
            new SlimFormField("Spec Version:", ddlVersion),

            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Export",
                    () => Context.Response.Redirect($"{Ajax.GetUrl(ExportSbom)}?projectId={this.Build.Value.Project_Id}&buildNumber={Uri.EscapeDataString(this.Build.Value.Build_Number)}&format={ddlFormat.SelectedValue}&spec={ddlVersion.SelectedValue}")
                ),
                new CloseModalButtonLink()
            )
        );
    }

    [AjaxMethod]
    private static Task ExportSbom(AhHttpContext context)
    {
        // The endpoint is static, so the privilege check is passed as a callback that BomUtil
        // calls with a feed group id.
        return BomUtil.ExportAsync(context, feedGroupId => Security.WebUserContext.ValidatePrivileges(task: ProGetSecuredTask.ViewBuild, feedGroupId: feedGroupId));
    }
}

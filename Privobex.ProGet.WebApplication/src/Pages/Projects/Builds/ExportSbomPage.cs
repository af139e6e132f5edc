/*
 * Shows a modal form for exporting an SBOM of one project build, and also serves the export
 * itself. The page loads the build by its query-string ID and answers 404 if the build is absent.
 * On a free, edge-node or invalid license it shows a notice instead of the form. Otherwise the
 * Export postback redirects the browser to this page's own Ajax endpoint, passing the project ID,
 * build number and chosen format in the query string, and that static endpoint hands the request
 * to BomUtil.ExportAsync.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Projects;
using Privobex.ProGet.Web.Files;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds
{
    [ModalPage]
    [PageTitle("Export SBOM")]
    [CanonicalUrl("/projects/builds/export-sbom")]
    [SecuredTaskRequired(ProGetSecuredTask.BrowseManageProjects)]
    internal sealed class ExportSbomPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int ProjectBuildId { get; set; }

        public static string BuildUrl(int projectBuildId)
        {
            return HttpArgumentProvider.BuildUrl<ExportSbomPage>(Arg(nameof(ProjectBuildId), projectBuildId));
        }

        protected override void CreateChildControls()
        {
            var build = DB.Projects_GetBuild(this.ProjectBuildId) ?? throw HttpException.NotFound($"Build (ID={this.ProjectBuildId}) not found.");
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                this.MainContent.Add(
                    new InfoBox(
                        InfoBoxType.ImportantNotice,
                        new H2("Cannot Export SBOM"),
                        new P("ProGet Free Edition does not exporting SBOM documents.")
                    )
                );

                // Returning here leaves the modal holding only the notice, so no format list or
                // Export button is rendered.
                return;
            }

            var ddlFormat = new Select(
                new Option("XML", "xml", selected: true),
                new Option("JSON", "json")
            );

            this.MainContent.Add(
                new SlimFormField("Format:", ddlFormat),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Export",
                        () => {
                            // The build number is escaped because it is a string placed inside a
                            // query string, where characters such as & or = would split it; the
                            // format is the selected option's value, xml or json.
                            this.Context.Response.Redirect($"{Ajax.GetUrl(ExportSbom)}?projectId={build.Project_Id}&buildNumber={System.Uri.EscapeDataString(build.Build_Number)}&format={ddlFormat.SelectedValue}");
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }

        [AjaxMethod]
        private static Task ExportSbom(AhHttpContext context) => BomUtil.ExportAsync(context);
    }
}

/*
 * Shows a modal confirmation for deleting one build stage, identified by a required query-string
 * id. The stage is deleted when the red button posts back, and the modal then closes. If no stage
 * has that id, the page adds no content.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Projects;

[ModalPage]
[PageTitle("Delete Stage")]
[CanonicalUrl("/administration/projects/build-stages/delete")]
[SecuredTaskRequired(ProGetSecuredTask.ConfigureProjects)]
internal sealed class DeleteBuildStagePage : ProGetSimplePage
{
    /// <summary>
    /// Unlike the edit page's optional id, this argument is required, because a delete always
    /// targets one existing stage.
    /// </summary>
    [QueryStringArgument]
    public int BuildStageId { get; set; }

    public static string BuildUrl(int buildStageId) => HttpArgumentProvider.BuildUrl<DeleteBuildStagePage>(Arg("BuildStageId", buildStageId));

    protected override void CreateChildControls()
    {
        var buildStage = DB.Projects_GetBuildStages().FirstOrDefault(s => s.ProjectBuildStage_Id == this.BuildStageId);
        // With no matching stage the method returns before setting the title or adding content, so
        // the modal stays empty.
        if (buildStage == null)
            return;

        this.Title = "Delete " + buildStage.ProjectBuildStage_Name + " Stage";

        this.MainContent.Add(
            InfoBox.Warning(
                new P("Are you sure you want to delete the ", new B(buildStage.ProjectBuildStage_Name), " stage?"),
                new P("Although this not cause any build stages to be changed, active builds may be displayed in an unexpected order.")
            ),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Delete Stage",
                    () =>
                    {
                        // Deletes by the query-string id rather than by the loaded record, then
                        // closes the modal.
                        DB.Projects_DeleteBuildStage(this.BuildStageId);
                        this.CloseModalWindow();
                    }
                ).WithClass("solid", "red")
            )
        );
    }
}

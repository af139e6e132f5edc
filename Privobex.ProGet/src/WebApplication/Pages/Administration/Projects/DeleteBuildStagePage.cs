/*
 * Shows a modal warning that names a build stage and asks for confirmation. On confirm, it deletes
 * the stage by id and closes the modal.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Projects
{
    [ModalPage]
    [PageTitle("Delete Stage")]
    [CanonicalUrl("/administration/projects/build-stages/delete")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageAllFeeds)]
    internal sealed class DeleteBuildStagePage : ProGetSimplePage
    {
        /// <summary>
        /// Not optional here, so the page expects an id in the query string.
        /// </summary>
        [QueryStringArgument]
        public int BuildStageId { get; set; }

        public static string BuildUrl(int buildStageId) => HttpArgumentProvider.BuildUrl<DeleteBuildStagePage>(Arg("BuildStageId", buildStageId));

        protected override void CreateChildControls()
        {
            // The stage is looked up only to get its name for the title and warning. If no stage
            // has this id, the method returns early and the page shows no content and no delete
            // button.
            var config = DB.Projects_GetBuildStages().FirstOrDefault(s => s.ProjectBuildStage_Id == BuildStageId);
            if (config == null)
                return;

            this.Title = $"Delete {config.ProjectBuildStage_Name} Stage";
            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Are you sure you want to delete the ", new B(config.ProjectBuildStage_Name), " stage?"),
                    new P("Although this not cause any build stages to be changed, active builds may be displayed in an unexpected order.")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Delete Stage", () =>
                    {
                        // The captured BuildStageId is used, so the deletion targets the same
                        // stage that was shown in the warning.
                        DB.Projects_DeleteBuildStage(BuildStageId);
                        this.CloseModalWindow();
                    })
                    { Classes = { "solid", "red" } }
                )
            );
        }
    }
}

/*
 * Shows a modal confirmation for deleting the project named by the required ProjectId query
 * argument. The project is loaded to show its name in the title and warning. The Delete postback
 * removes it by id and then closes the modal, sending the user to the project list.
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

namespace Privobex.ProGet.WebApplication.Pages.Projects;

[ModalPage]
[PageTitle("Delete Project")]
[CanonicalUrl("/projects/delete")]
[SecuredTaskRequired(ProGetSecuredTask.DeleteProject)]
internal sealed class DeleteProjectPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ProjectId { get; set; }

    public static string BuildUrl(int projectId) => HttpArgumentProvider.BuildUrl<DeleteProjectPage>(SimplePageBase.Arg(nameof(ProjectId), projectId));

    protected override void CreateChildControls()
    {
        var project = DB.Projects_GetProject(this.ProjectId);

        // An unknown id renders a page with no warning and no buttons, so nothing can be deleted.
        if (project == null) return;

        this.Title = $"Delete {project.Project_Name} Project";

        this.MainContent.AhAdd(
            InfoBox.Warning(
                new P($"Are you sure you want to delete the {project.Project_Name} project? All associated builds and SBOMs will also be deleted.")
            ),

            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Delete Project",
                    () =>
                    {
                        // Deletes by the query-string id rather than through the loaded project
                        // object; the warning states that builds and SBOMs go with it.
                        DB.Projects_DeleteProject(this.ProjectId);
                        // Goes to the list rather than back to the deleted project.
                        this.CloseModalWindow(ListProjectsPage.BuildUrl());
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}

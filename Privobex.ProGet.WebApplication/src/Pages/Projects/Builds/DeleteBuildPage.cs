/*
 * Shows a confirmation modal for deleting a build, names the build in the title and warning, and
 * on confirmation deletes it and sends the user to the builds list of the build's project. An
 * unknown build id renders nothing.
 */
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[ModalPage]
[PageTitle("Delete Build")]
[CanonicalUrl("/projects/builds/delete")]
[SecuredTaskRequired(ProGetSecuredTask.ProjectModify)]
internal sealed class DeleteBuildPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ProjectBuildId { get; set; }

    public static string BuildUrl(int projectBuildId) => HttpArgumentProvider.BuildUrl<DeleteBuildPage>(Arg(nameof(ProjectBuildId), projectBuildId));

    protected override void CreateChildControls()
    {
        var build = DB.Projects_GetBuild(this.ProjectBuildId);
        // The page stays empty, with no buttons, when the build does not exist.
        if (build == null)
            return;

        this.Title = "Delete Build " + build.Build_Number;

        AhControls.Add(this.MainContent,
            InfoBox.Warning(
                new P("Are you sure you want to delete the build " + build.Build_Number + "?")
            ),
            new ActionButtonContainer(
                new PostBackButtonLink("Delete Build", () =>
                {
                    DB.Projects_DeleteBuild(this.ProjectBuildId);
                    // The project id comes from the build loaded before deletion, so the redirect
                    // still works after the row is gone.
                    this.CloseModalWindow(ListBuildsPage.BuildUrl(build.Project_Id));
                }),
                new CloseModalButtonLink()
            )
            );
    }
}

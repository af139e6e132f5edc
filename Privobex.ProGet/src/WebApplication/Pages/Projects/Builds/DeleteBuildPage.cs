/*
 * Shows a modal asking the user to confirm deletion of one build; posting back deletes it and
 * closes the modal onto that project's build list. The build comes from the inherited Build value,
 * keyed by the ProjectBuildId argument that BuildUrl writes into the link.
 */
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[ModalPage]
[PageTitle("Delete Build")]
[CanonicalUrl("/projects/builds/delete")]
[SecuredTaskRequired(ProGetSecuredTask.EditBuild)]
internal sealed class DeleteBuildPage : ProjectBuildPageBase
{
    public static string BuildUrl(int projectBuildId) => HttpArgumentProvider.BuildUrl<DeleteBuildPage>(Arg(nameof(ProjectBuildId), projectBuildId));

    protected override void CreateChildControls()
    {
        // With no matching build nothing is added, so no Delete button appears.
        if (this.Build.Value == null)
            return;

        this.Title = "Delete Build " + this.Build.Value.Build_Number;

        this.MainContent.AhAdd(
            InfoBox.Warning(new P("Are you sure you want to delete the build " + this.Build.Value.Build_Number + "?")),

            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Delete Build",
                    () =>
                    {
                        Data.DB.Projects_DeleteBuild(this.ProjectBuildId);
                        // The deleted build's Project_Id picks which build list the modal closes
                        // onto.
                        base.CloseModalWindow(ListBuildsPage.BuildUrl(this.Build.Value.Project_Id));
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}

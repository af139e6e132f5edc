/*
 * Shows a modal that asks to confirm the removal of one project release, identified by the
 * ProjectReleaseId query argument that BuildUrl writes. CreateChildControls loads the release,
 * warns that its SBOMs are deleted with it, and adds a postback button whose handler deletes the
 * release and then closes the modal.
 */
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases;

[ModalPage, PageTitle("Delete Release"), CanonicalUrl("/projects/releases/delete"), SecuredTaskRequired(ProGetSecuredTask.ManageReleases)]
internal sealed class DeleteReleasePage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ProjectReleaseId { get; set; }

    public static string BuildUrl(int projectReleaseId)
    {
        return HttpArgumentProvider.BuildUrl<DeleteReleasePage>(
            Arg(nameof(ProjectReleaseId), projectReleaseId)
        );
    }

    protected override void CreateChildControls()
    {
        var projectRelease = DB.Projects_GetRelease(ProjectReleaseId);
        // When no release has this id, the method returns before setting the title or adding any
        // content, so no delete button is ever rendered.
        if (projectRelease == null)
            return;

        this.Title = $"Delete {projectRelease.Project_Name} {projectRelease.Version_Number} Release";

        this.MainContent.Add(
            InfoBox.Warning(
                new P($"Are you sure you want to delete the {projectRelease.Version_Number} release? All associated SBOMs will also be deleted.")
            ),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Delete Release",
                    () =>
                    {
                        // The delete is keyed by the query argument rather than by the loaded
                        // object, and the modal closes only after this call returns.
                        DB.Projects_DeleteRelease(ProjectReleaseId);
                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}

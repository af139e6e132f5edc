/*
 * Shows a modal that confirms and deletes the projects selected in the parent page's "projects"
 * table. A script that runs on load reads the selected ids from the parent window, puts the count
 * into the message heading and stores the ids in the hidden "ids" input. When the Delete button
 * posts back, it splits that value on commas and deletes each project the user may manage in its
 * feed group. It then closes the modal and refreshes the parent.
 */
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [ModalPage]
    [PageTitle("Bulk Delete Projects")]
    [CanonicalUrl("/projects/bulk-delete")]
    internal sealed class BulkDeleteProjectsPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BulkDeleteProjectsPage>();
        public void ValidatePrivileges() { }

        protected override void CreateChildControls()
        {
            var hdnProjectIds = new AhHiddenInput { ID = "ids" };
            // With nothing selected, the heading keeps "No projects were selected." and the input
            // stays empty; with three selected it reads "Are you sure you want to delete 3
            // projects?".
            this.HeadContent.Add(new JavascriptBlock("$(function(){var ids = parent.AhTable.GetValues('projects');if (ids.length) {$('#message').html('Are you sure you want to delete ' + ids.length + ' projects?');$('#ids').val(ids);}});"));

            var delete = new PostBackButtonLink("Delete Projects", async () =>
            {
                // An empty value splits into one empty entry, which fails to parse, so no project
                // is deleted.
                foreach (var p in hdnProjectIds.Value.Split(','))
                {
                    if (int.TryParse(p, out var projectId))
                    {
                        var project = DB.Projects_GetProject(projectId);
                        // An id with no project gives a null project, so the check is made with a
                        // null feed group id.
                        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageProjects, feedGroupId: project?.FeedGroup_Id))
                        {
                            await DB.Projects_DeleteProjectAsync(projectId);
                        }
                    }
                }
                // Runs after every id has been tried, whether or not any were deleted.
                this.CloseModalWindow(refreshParent: true);
            });

            this.MainContent.Add(
                hdnProjectIds,
                InfoBox.Error(
                    new H2("No projects were selected.") { ID = "message" },
                    new P("This cannot be undone.")
                ),
                new ActionButtonContainer(
                    delete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

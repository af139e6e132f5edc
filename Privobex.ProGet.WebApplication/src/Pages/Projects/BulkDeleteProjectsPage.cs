/*
 * A modal page that deletes several projects at once. A script run on load reads the ids of the
 * rows chosen in the parent window's 'projects' table, puts them into the hidden input and
 * replaces the heading with a confirmation that gives the count. On postback the button deletes
 * each id it can parse and then closes the modal.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects;

[PageFree.ModalPage]
[PageFree.PageTitle("Bulk Delete Projects")]
[PageFree.CanonicalUrl("/projects/bulk-delete")]
[SecuredTaskRequired(ProGetSecuredTask.ManageCodePackages)]
internal sealed class BulkDeleteProjectsPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgs.HttpArgumentProvider.BuildUrl<BulkDeleteProjectsPage>();

    protected override void CreateChildControls()
    {
        var hdnProjectIds = new AhHiddenInput
        {
            ID = "ids"
        };

        // If no rows are chosen, the script leaves the heading and the hidden input as they are,
        // so the page still says that none were selected.
        this.HeadContent.Add(
            new JavascriptBlock("$(function(){var ids = parent.AhTable.GetValues('projects');if (ids.length) {$('#message').html('Are you sure you want to delete ' + ids.length + ' projects?');$('#ids').val(ids);}});")
        );

        var buttonOK = new PostBackButtonLink("Delete Projects", async () =>
        {
            foreach (var idStr in hdnProjectIds.Value.Split(','))
            {
                // The server splits the value on commas. Blank or non-numeric pieces are skipped
                // rather than failing, such as the single empty piece that an empty string splits
                // into.
                if (int.TryParse(idStr, out int id))
                {
                    await DB.Projects_DeleteProjectAsync(id);
                }
            }

            this.CloseModalWindow(true);
        });

        AhControls.Add(
            this.MainContent,

            hdnProjectIds,
            InfoBox.Error(
                new H2("No projects were selected.")
                {
                    ID = "message"
                },
                new P("This cannot be undone.")
            ),
            new ActionButtonContainer(
                buttonOK,
                new CloseModalButtonLink()
            )
        );
    }
}

/*
 * Modal page that deletes the builds checked in the parent window's 'builds' table. A script
 * copies the selected ids into the hidden 'ids' input and replaces the default heading with a
 * count. On postback each id is parsed and looked up, and the build is deleted only when the user
 * may manage projects in that build's feed group. Ids that fail to parse, builds that no longer
 * exist and unauthorized builds are skipped, and the modal closes either way.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[PageTitle("Bulk Delete Builds")]
[CanonicalUrl("/projects/builds/bulk-delete")]
[ModalPage]
internal sealed class BulkDeleteBuildsPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BulkDeleteBuildsPage>();

    /// <summary>
    /// There is no page-level check here; authorization is decided per build inside the delete
    /// handler.
    /// </summary>
    public void ValidatePrivileges() { }

    protected override void CreateChildControls()
    {
        var hdnBuildIds = new AhHiddenInput { ID = "ids" };
        this.HeadContent.Add(new JavascriptBlock("$(function(){var ids = parent.AhTable.GetValues('builds');if (ids.length) {$('#message').html('Are you sure you want to delete ' + ids.length + ' builds?');$('#ids').val(ids);}});"));

        var deleteButton = new PostBackButtonLink("Delete Builds", async () =>
        {
            // The hidden value holds the comma-joined ids written by the script, so with nothing
            // selected the loop sees values that do not parse.
            foreach (var buildIdStr in hdnBuildIds.Value.Split(','))
            {
                if (int.TryParse(buildIdStr, out var buildId)
                    && await DB.Projects_GetBuildAsync(buildId) is { FeedGroup_Id: var feedGroupId }
                    && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageProjects, feedGroupId))
                {
                    await DB.Projects_DeleteBuildAsync(buildId);
                }
            }

            this.CloseModalWindow(true);
        });
        
        this.MainContent.Add(
            hdnBuildIds,
            InfoBox.Error(
                new H2("No builds were selected.") { ID = "message" },
                new P("This cannot be undone.")
            ),
            new ActionButtonContainer(deleteButton, new CloseModalButtonLink())
        );
    }
}

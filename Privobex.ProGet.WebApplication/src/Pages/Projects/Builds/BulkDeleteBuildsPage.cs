/*
 * Modal that deletes the builds selected in the parent page's 'builds' table. A script on load
 * reads the selected ids, shows their count and stores them in the hidden 'ids' field. The delete
 * button's postback reads that field and removes each build.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[CanonicalUrl("/projects/builds/bulk-delete")]
[ModalPage]
[PageTitle("Bulk Delete Builds")]
[SecuredTaskRequired(ProGetSecuredTask.ManageProjectBuilds)]
internal sealed class BulkDeleteBuildsPage : ProGetSimplePage
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<BulkDeleteBuildsPage>();
    }

    protected override void CreateChildControls()
    {
        var hdnBuildIds = new AhHiddenInput { ID = "ids" };

        // jQuery writes the id array into the input as a comma-joined string, such as 12,15, which
        // the postback splits on commas.
        this.HeadContent.Add(
            new JavascriptBlock("$(function(){var ids = parent.AhTable.GetValues('builds');if (ids.length) {$('#message').html('Are you sure you want to delete ' + ids.length + ' builds?');$('#ids').val(ids);}});")
        );

        PostBackButtonLink deleteLink = new(
            "Delete Builds",
            async () =>
            {
                // Entries that do not parse as integers, such as an empty one, are skipped.
                // Deletions run one at a time, so a failure partway leaves the earlier builds
                // deleted.
                foreach (var seqStr in hdnBuildIds.Value.Split(','))
                {
                    if (int.TryParse(seqStr, out var seq))
                    {
                        await DB.Projects_DeleteBuildAsync(seq);
                    }
                }
                this.CloseModalWindow(true);
            }
        );

        // The H2 with ID 'message' keeps its 'No builds were selected.' text only when the script
        // finds an empty selection.
        this.MainContent.Add(
            hdnBuildIds,
            InfoBox.Error(
                new H2("No builds were selected.") { ID = "message" },
                new P("This cannot be undone.")
            ),
            new ActionButtonContainer(
                deleteLink,
                new CloseModalButtonLink()
            )
        );
    }
}

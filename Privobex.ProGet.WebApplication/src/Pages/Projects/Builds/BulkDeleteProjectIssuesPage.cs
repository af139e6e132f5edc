/*
 * Modal that deletes the issues selected in the parent page's 'issues' table, within the project
 * given by the ProjectId query-string value. The load script copies the selected values into the
 * hidden 'ids' field and the message, and the delete postback removes each one.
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

[CanonicalUrl("/projects/issues/bulk-delete")]
[ModalPage]
[PageTitle("Bulk Delete Issues")]
[SecuredTaskRequired(ProGetSecuredTask.ManageProjectBuilds)]
internal sealed class BulkDeleteProjectIssuesPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ProjectId { get; set; }

    public static string BuildUrl(int projectId)
    {
        // Only the project is passed; the issue numbers come from the parent table's selection,
        // not from the URL.
        return HttpArgumentProvider.BuildUrl<BulkDeleteProjectIssuesPage>(Arg(nameof(ProjectId), projectId));
    }

    protected override void CreateChildControls()
    {
        var hdnIssueSequences = new AhHiddenInput { ID = "ids" };
        this.HeadContent.Add(
            new JavascriptBlock("$(function(){var ids = parent.AhTable.GetValues('issues');if (ids.length) {$('#message').html('Are you sure you want to delete ' + ids.length + ' issues?');$('#ids').val(ids);}});")
        );

        PostBackButtonLink deleteLink = new(
            "Delete Issues",
            async () =>
            {
                // Each value is an issue sequence number scoped to ProjectId, so 3,7 deletes
                // issues 3 and 7 of that project. Entries that are not numbers are skipped.
                foreach (var seqStr in hdnIssueSequences.Value.Split(','))
                {
                    if (int.TryParse(seqStr, out var seq))
                    {
                        await DB.Projects_DeleteIssueAsync(this.ProjectId, seq);
                    }
                }
                this.CloseModalWindow(true);
            }
        );

        // The H2 with ID 'message' keeps its 'No issues were selected.' text only when the script
        // finds an empty selection.
        this.MainContent.Add(
            hdnIssueSequences,
            InfoBox.Error(
                new H2("No issues were selected.") { ID = "message" },
                new P("This cannot be undone.")
            ),
            new ActionButtonContainer(
                deleteLink,
                new CloseModalButtonLink()
            )
        );
    }
}

/*
 * Modal page, limited to the ManageProjects task, that deletes the issues checked in the parent
 * window's 'issues' table for the project given by ProjectId. A script fills the hidden 'ids'
 * input with the selected issue sequence numbers and shows their count in place of the default
 * heading. On postback each value that parses as an integer is deleted, and the rest are skipped.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[PageTitle("Bulk Delete Issues")]
[CanonicalUrl("/projects/issues/bulk-delete")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageProjects)]
internal sealed class BulkDeleteProjectIssuesPage : ProjectPageBase
{
    [QueryStringArgument]
    public override int? ProjectId { get; set; }

    public static string BuildUrl(int projectId) => HttpArgumentProvider.BuildUrl<BulkDeleteProjectIssuesPage>(Arg("ProjectId", projectId));

    protected override void CreateChildControls()
    {
        var hdnIssueSequences = new AhHiddenInput { ID = "ids" };
        this.HeadContent.Add(new JavascriptBlock("$(function(){var ids = parent.AhTable.GetValues('issues');if (ids.length) {$('#message').html('Are you sure you want to delete ' + ids.length + ' issues?');$('#ids').val(ids);}});"));

        var deleteButton = new PostBackButtonLink("Delete Issues", async () =>
        {
            foreach (var issueSequenceStr in hdnIssueSequences.Value.Split(','))
            {
                // Each delete is keyed by the pair of this.ProjectId and the issue sequence, so a
                // sequence number alone does not identify an issue here.
                if (int.TryParse(issueSequenceStr, out var issueSequence))
                    await DB.Projects_DeleteIssueAsync(this.ProjectId, issueSequence);
            }

            // The modal closes even when no value parsed and nothing was deleted.
            this.CloseModalWindow(true);
        });
        
        this.MainContent.Add(
            hdnIssueSequences,
            InfoBox.Error(
                new H2("No issues were selected.") { ID = "message" },
                new P("This cannot be undone.")
            ),
            new ActionButtonContainer(deleteButton, new CloseModalButtonLink())
        );
    }
}

/*
 * Modal page, limited to ManageBuilds, that resolves the issues checked in the parent window's
 * 'issues' table for the given project. Each selected sequence that parses is resolved and
 * remembered. When the optional ProjectBuildId is present, one build comment listing the resolved
 * issues and the user's text is then written to that build. The comment box is shown only in that
 * case.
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

[PageTitle("Bulk Resolve Issues")]
[CanonicalUrl("/projects/issues/bulk-resolve")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageBuilds)]
internal sealed class BulkResolveIssuesPage : ProjectPageBase
{
    [QueryStringArgument]
    public override int? ProjectId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? ProjectBuildId { get; set; }

    public static string BuildUrl(int projectId, int? projectBuildId = null) => HttpArgumentProvider.BuildUrl<BulkResolveIssuesPage>(Arg("ProjectId", projectId), Arg("ProjectBuildId", projectBuildId));

    protected override void CreateChildControls()
    {
        var hdnIssueSequences = new AhHiddenInput { ID = "ids" };
        this.HeadContent.Add(new JavascriptBlock("$(function(){var ids = parent.AhTable.GetValues('issues');if (ids.length) {$('#message').html('This will resolve ' + ids.length + ' issues.');$('#ids').val(ids);}});"));

        var txtComment = new AhTextArea();

        var deleteButton = new PostBackButtonLink("Resolve Issues", async () =>
        {
            var resolvedIssues = new List<int>();
            // Values that do not parse are skipped and do not appear in the comment.
            foreach (var issueSequenceStr in hdnIssueSequences.Value.Split(','))
            {
                if (int.TryParse(issueSequenceStr, out var issueSequence))
                {
                    await DB.Projects_ResolveIssueAsync(this.ProjectId, issueSequence);
                    resolvedIssues.Add(issueSequence);
                }
            }

            // Example: sequences 3 and 7 with the comment "fixed upstream" give "Resolved issues
            // (#3, #7): fixed upstream"; if nothing parsed, the list inside the parentheses is
            // empty.
            if (this.ProjectBuildId is not null)
            {
                await DB.Projects_CreateOrUpdateBuildCommentAsync(
                    this.ProjectBuildId,
                    "Resolved issues (" + string.Join(", ", resolvedIssues.Select(seq => $"#{seq}")) + ")" + AH.NullIf(": " + txtComment.Value, ": "),
                    null
                ).ConfigureAwait(false);
            }

            this.CloseModalWindow(true);
        });
        
        this.MainContent.Add(
            hdnIssueSequences,
            InfoBox.Info(
                new H2("Bulk Resolve Issues"),
                new P("No issues were selected.") { ID = "message" }
            ),
            new SlimFormField("Comment:", txtComment) { Visible = this.ProjectBuildId != null },
            new ActionButtonContainer(deleteButton, new CloseModalButtonLink())
        );
    }
}

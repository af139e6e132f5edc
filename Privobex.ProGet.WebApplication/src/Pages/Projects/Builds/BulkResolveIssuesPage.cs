/*
 * Modal that resolves the issues selected in the parent page's 'issues' table for the project in
 * ProjectId. When ProjectBuildId is given, it also shows a comment box. After resolving, it then
 * records a build comment listing the resolved issues.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[CanonicalUrl("/projects/issues/bulk-resolve")]
[ModalPage]
[PageTitle("Bulk Resolve Issues")]
[SecuredTaskRequired(ProGetSecuredTask.EditProjectBuilds)]
internal sealed class BulkResolveIssuesPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ProjectId { get; set; }
    /// <summary>
    /// Optional; when it is absent, no build comment is written and the comment field is hidden.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? ProjectBuildId { get; set; }

    public static string BuildUrl(int projectId, int? projectBuildId = default)
    {
        return HttpArgumentProvider.BuildUrl<BulkResolveIssuesPage>(Arg(nameof(ProjectId), projectId), Arg(nameof(ProjectBuildId), projectBuildId));
    }

    protected override void CreateChildControls()
    {
        var hdnIssueSequences = new AhHiddenInput { ID = "ids" };
        // As in the other bulk pages, the selected values reach the server as one comma-joined
        // string in the hidden 'ids' field.
        this.HeadContent.Add(
            new JavascriptBlock("$(function(){var ids = parent.AhTable.GetValues('issues');if (ids.length) {$('#message').html('This will resolve ' + ids.length + ' issues.');$('#ids').val(ids);}});")
        );

        var txtComment = new AhTextArea();

        PostBackButtonLink resolveLink = new(
            "Resolve Issues",
            async () =>
            {
                // Only numbers that parsed and were resolved are collected, so the build comment
                // names exactly those issues.
                var resolvedIssues = new List<int>();
                foreach (var seqStr in hdnIssueSequences.Value.Split(','))
                {
                    if (int.TryParse(seqStr, out var issueSequence))
                    {
                        await DB.Projects_ResolveIssueAsync(this.ProjectId, issueSequence);
                        resolvedIssues.Add(issueSequence);
                    }
                }
                if (this.ProjectBuildId != null)
                {
                    // For issues 3 and 7 the text starts "Resolved issues (#3, #7)", and the
                    // user's comment follows after a colon prefix.
                    await DB.Projects_CreateOrUpdateBuildCommentAsync(
                        this.ProjectBuildId,
                        $"Resolved issues ({string.Join(", ", resolvedIssues.Select(seq => $"#{seq}"))})" +
                            AH.NullIf(": " + txtComment.Value, ": "),
                        null
                    ).ConfigureAwait(false);
                }
                this.CloseModalWindow(true);
            }
        );

        // The comment field is always built but shown only when a build id is present, which
        // matches when the handler writes the comment.
        this.MainContent.Add(
            hdnIssueSequences,
            InfoBox.Info(
                new H2("Bulk Resolve Issues"),
                new P("No issues were selected.") { ID = "message" }
            ),
            new SlimFormField("Comment:", txtComment)
            {
                Visible = this.ProjectBuildId != null,
            },
            new ActionButtonContainer(
                resolveLink,
                new CloseModalButtonLink()
            )
        );
    }
}

/*
 * Shows one project issue in a modal and lets the user delete or resolve it. The issue is looked
 * up by ProjectId and IssueSequence, and a missing issue ends the request with 404. Resolve is
 * offered only for unresolved issues. When a ProjectBuildId is supplied, Resolve first records a
 * comment on that build and then marks the issue resolved. Both actions close the modal
 * afterwards.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[ModalPage]
[CanonicalUrl("/projects/issues/resolve")]
[SecuredTaskRequired(SecuredTasks.ManageFeedBuilds)]
internal sealed class ResolveProjectIssuePage : ProjectPageBase
{
    [QueryStringArgument]
    public override int? ProjectId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? ProjectBuildId { get; set; }
    [QueryStringArgument]
    public int IssueSequence { get; set; }

    /// <summary>
    /// ProjectBuildId may be omitted. Without it the page offers no comment field and Resolve
    /// writes no build comment.
    /// </summary>
    public static string BuildUrl(int projectId, int issueSequence, int? projectBuildId = null) => HttpArgumentProvider.BuildUrl<ResolveProjectIssuePage>(
        Arg(nameof(ProjectId), projectId),
        Arg(nameof(ProjectBuildId), projectBuildId),
        Arg(nameof(IssueSequence), issueSequence)
    );

    protected override void CreateChildControls()
    {
        Title = $"Resolve Issue #{IssueSequence}";
        // An unknown project and sequence pair yields a 404 instead of an empty form.
        var issue = DB.Projects_GetIssue(this.ProjectId, this.IssueSequence) ?? throw new HttpException(404, "Issue not found.");
        var projectBuild = this.ProjectBuildId != null ? DB.Projects_GetBuildInfo(this.ProjectBuildId) : null;

        var txtComment = new AhTextArea();
        // Prefixes the group when there is one, so group "acme" with package "lib" shows
        // "acme/lib", while an empty group shows just "lib".
        var packageName = issue.Package_Name;
        if (!string.IsNullOrEmpty(issue.PackageGroup_Name))
            packageName = issue.PackageGroup_Name + "/" + packageName;

        // The comment box appears only when it can be used, meaning the issue is unresolved and a
        // build was given.
        this.MainContent.Add(
            new SlimFormField("Details:", issue.Detail_Text),
            new SlimFormField("Created On:", issue.CreatedOn_Date),
            new SlimFormField("Package:", packageName),
            new SlimFormField("Package Version:", issue.Package_Version),
            new SlimFormField("Comment:", txtComment) { Visible = issue.ResolvedOn_Date == null && this.ProjectBuildId != null },
            new SlimFormField("Resolved On:", issue.ResolvedOn_Date) { Visible = issue.ResolvedOn_Date != null },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new PostBackButtonLink("Delete", async () =>
                    {
                        // Delete is shown whether or not the issue is resolved.
                        await DB.Projects_DeleteIssueAsync(this.ProjectId, this.IssueSequence);
                        CloseModalWindow(true);
                    }) { Color = ButtonColor.SpecialAlt }
                ),
                new PostBackButtonLink("Resolve", async () =>
                {
                    if (this.ProjectBuildId != null)
                    {
                        // The text is "Resolved issues (#5)" followed by ": " and the comment. An
                        // empty or null comment leaves just ": ", which NullIf turns to null, so
                        // the message stays "Resolved issues (#5)".
                        await DB.Projects_CreateOrUpdateBuildCommentAsync(this.ProjectBuildId, $"Resolved issues (#{this.IssueSequence})" + (": " + txtComment.Value).NullIf(": "));
                    }

                    // Runs after the optional build comment, so the comment is written before the
                    // issue is marked resolved.
                    await DB.Projects_ResolveIssueAsync(this.ProjectId, this.IssueSequence);
                    CloseModalWindow(true);
                }) { Visible = issue.ResolvedOn_Date == null },
                new CloseModalButtonLink()
            )
        );
    }
}

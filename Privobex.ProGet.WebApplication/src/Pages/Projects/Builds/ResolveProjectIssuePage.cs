/*
 * Shows one project issue in a modal and lets the user delete or resolve it. The issue is found by
 * project ID and issue sequence, with a 404 if it is absent. An optional build ID decides whether
 * a comment can be entered and recorded on that build when resolving. Both actions write through
 * DB and then close the modal.
 */
using System;
using Privobex.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables=Privobex.ProGet.Data.Tables;
using DB = Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[ModalPage]
[CanonicalUrl("/projects/issues/resolve")]
[SecuredTaskRequired(ProGetSecuredTask.ProjectsBuildsResolveIssues)]
internal sealed class ResolveProjectIssuePage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ProjectId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int? ProjectBuildId { get; set; }

    [QueryStringArgument]
    public int IssueSequence { get; set; }

    /// <summary>
    /// projectBuildId defaults to null, which opens the page at project level without the comment
    /// field.
    /// </summary>
    public static string BuildUrl(int projectId, int issueSequence, int? projectBuildId = null) => HttpArgumentProvider.BuildUrl<ResolveProjectIssuePage>(
        Arg(nameof(ProjectId), projectId),
        Arg(nameof(ProjectBuildId), projectBuildId),
        Arg(nameof(IssueSequence), issueSequence)
    );

    protected override void CreateChildControls()
    {
        this.Title = $"Resolve Issue #{this.IssueSequence}";
        var issue = DB.Projects_GetIssue(this.ProjectId, this.IssueSequence)
            ?? throw new HttpException(404, "Issue not found.");

        var build = this.ProjectBuildId != null ? DB.Projects_GetBuildInfo(this.ProjectBuildId) : null;

        var txtComment = new AhTextArea();

        var packageName = issue.Package_Name;
        // A package group, when present, is prefixed with a slash, e.g. group "tools" and package
        // "parser" show as "tools/parser".
        if (!string.IsNullOrEmpty(issue.PackageGroup_Name))
            packageName = issue.PackageGroup_Name + "/" + packageName;

        // The comment box appears only for an unresolved issue reached through a build, because
        // the text is saved as that build's comment.
        this.MainContent.AhAdd(
            new SlimFormField("Details:", issue.Detail_Text),
            new SlimFormField("Created On:", issue.CreatedOn_Date),
            new SlimFormField("Package:", packageName),
            new SlimFormField("Package Version:", issue.Package_Version),
            new SlimFormField("Comment:", txtComment)
            {
                Visible = issue.ResolvedOn_Date == null && this.ProjectBuildId != null
            },
            new SlimFormField("Resolved On:", issue.ResolvedOn_Date)
            {
                Visible = issue.ResolvedOn_Date != null
            },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new PostBackButtonLink(
                        "Delete",
                        async () =>
                        {
                            // Deletion is offered even for resolved issues, since the Delete
                            // button has no visibility condition.
                            await DB.Projects_DeleteIssueAsync(this.ProjectId, this.IssueSequence);
                            this.CloseModalWindow();
                        }
                    )
                    {
                        Color = ButtonColor.Red
                    }
                ),
                new PostBackButtonLink(
                    "Resolve",
                    async () =>
                    {
                        // With a build, its comment records the resolution first. For example,
                        // issue 7 gives "Resolved issues (#7)" followed by ": " and the entered
                        // text, passed through AH.NullIf against a bare ": ".
                        if (this.ProjectBuildId != null)
                            await DB.Projects_CreateOrUpdateBuildCommentAsync(this.ProjectBuildId, "Resolved issues (#" + this.IssueSequence + ")" + AH.NullIf(": " + txtComment.Value, ": "));
                        await DB.Projects_ResolveIssueAsync(this.ProjectId, this.IssueSequence);
                        this.CloseModalWindow();
                    }
                )
                {
                    // Resolve is hidden once the issue has a resolution date, so an already
                    // resolved issue offers only Delete and Close.
                    Visible = issue.ResolvedOn_Date == null
                },
                new CloseModalButtonLink()
            )
        );
    }
}

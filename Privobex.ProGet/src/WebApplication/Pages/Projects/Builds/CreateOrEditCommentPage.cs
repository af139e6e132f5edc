/*
 * Renders a modal form that adds a comment to a project build or edits an existing one, chosen by
 * whether a comment sequence is in the query string. Save writes the text and closes the modal,
 * refreshing the parent page.
 */
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[ModalPage]
[PageTitle("Add Comment")]
[CanonicalUrl("/projects2/builds/comment")]
[SecuredTaskRequired(ProGetSecuredTask.BuildEdit)]
internal sealed class CreateOrEditCommentPage(
) : ProjectBuildPageBase
{
    [QueryStringArgument(IsOptional = true)]
    public int? CommentSequence{ get; set; }

    /// <summary>
    /// The build argument is named by a literal string, which must match the inherited
    /// ProjectBuildId property that the page reads.
    /// </summary>
    public static string BuildUrl(int projectBuildId, int? commentSequence = default)
    {
        return HttpArgumentProvider.BuildUrl<CreateOrEditCommentPage>(
            Arg("ProjectBuildId", projectBuildId),
            Arg(nameof(CommentSequence), commentSequence)
        );
    }

    protected override void CreateChildControls()
    {
        // A null CommentSequence means a new comment is being added, so nothing is loaded.
        var comment = this.CommentSequence != null ? DB.Projects_GetBuildComment(ProjectBuildId, CommentSequence.Value) : null;

        if (comment != null)
        {
            this.Title = "Edit Comment #" + CommentSequence.ToString();
        }

        var txtComment = new AhTextArea
        {
            Value = comment?.Comment_Text,
            Required = true,
        };

        var actionButtons = new ActionButtonContainer(
            new PostBackButtonLink(
                "Save",
                () =>
                {
                    // The sequence is passed through unchanged, so null creates a comment and a
                    // value updates that one.
                    DB.Projects_CreateOrUpdateBuildComment(ProjectBuildId, txtComment.Value, this.CommentSequence);
                    this.CloseModalWindow(refreshParent: true);
                }
            ),
            new CloseModalButtonLink()
        );

        this.MainContent.Add(
            new SlimFormField("Comment: ", txtComment),
            actionButtons
        );
    }
}

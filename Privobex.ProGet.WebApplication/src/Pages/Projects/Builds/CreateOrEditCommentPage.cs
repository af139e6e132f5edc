/*
 * Shows a modal with one required text area that adds a comment to a build or, when a comment
 * sequence is given, edits that comment. The existing text is loaded to fill the box, and Save
 * writes the text with the same build id and sequence, then closes the modal and refreshes the
 * page behind it.
 */
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[ModalPage]
[PageTitle("Add Comment")]
[CanonicalUrl("/projects2/builds/comment")]
[SecuredTaskRequired(ProGetSecuredTask.ProjectModify)]
internal sealed class CreateOrEditCommentPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ProjectBuildId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int? CommentSequence { get; set; }

    public static string BuildUrl(int projectBuildId, int? commentSequence = null) => HttpArgumentProvider.BuildUrl<CreateOrEditCommentPage>(Arg(nameof(ProjectBuildId), projectBuildId), Arg(nameof(CommentSequence), commentSequence));

    protected override void CreateChildControls()
    {
        // With no sequence, or one that matches no comment, the box starts empty and the title
        // stays "Add Comment".
        var comment = this.CommentSequence != null ? DB.Projects_GetBuildComment(this.ProjectBuildId, this.CommentSequence.Value) : null;
        if (comment != null) this.Title = "Edit Comment #" + this.CommentSequence;


        AhTextArea txtComment = new()
        {
            Value = comment?.Comment_Text,
            Required = true,
        };



        var saveLink = new PostBackButtonLink("Save", () =>
        {
            // A null sequence creates a new comment; otherwise the comment with that sequence is
            // updated.
            DB.Projects_CreateOrUpdateBuildComment(this.ProjectBuildId, txtComment.Value, this.CommentSequence);
            this.CloseModalWindow(refreshParent: true);
        });


        AhControls.Add(this.MainContent,
            new SlimFormField((LiteralHtml)"Comment: ", txtComment),
            new ActionButtonContainer(
                saveLink,
                new CloseModalButtonLink()
            )
            );
    }
}

/*
 * Creates a new comment on a release or edits an existing one. When the optional CommentSequence
 * argument is present, the page loads that comment to prefill the text box and retitle itself.
 * Save passes the same sequence to the create-or-update call; the sequence is null when adding.
 */
using Privobex.ProGet.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases
{
    [ModalPage]
    [PageTitle("Add Comment")]
    [CanonicalUrl("/projects/releases/comment")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedPackages)]
    internal sealed class CreateOrEditCommentPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int ProjectReleaseId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? CommentSequence { get; set; }


        public static string BuildUrl(int projectReleaseId, int? commentSequence = null) => HttpArgumentProvider.BuildUrl<CreateOrEditCommentPage>(Arg(nameof(ProjectReleaseId), projectReleaseId), Arg(nameof(CommentSequence), commentSequence));

        protected override void CreateChildControls()
        {
            // If a sequence is given but no comment is found, the title stays "Add Comment" and
            // the box starts empty, yet Save still sends that sequence.
            var comment = (CommentSequence != null)
                ? DB.Projects_GetReleaseComment(ProjectReleaseId, CommentSequence.Value)
                : null;
            if (comment != null)
                this.Title = "Edit Comment #" + this.CommentSequence.ToString();

            var txtComment = new AhTextArea
            {
                Value = comment?.Comment_Text,
                Required = true
            };
            

            var save = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // Unlike the other pages, this save lambda is synchronous and calls the
                    // non-async data method.
                    DB.Projects_CreateOrUpdateReleaseComment(ProjectReleaseId, txtComment.Value, CommentSequence);

                    CloseModalWindow(true);
                }
            );

            AhControls.Add(this.MainContent, 
                new SlimFormField("Comment: ", txtComment),
                new ActionButtonContainer(
                    save, 
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Modal confirmation that deletes the feed group given by FeedGroupId when the user posts back
 * with the Delete button, then closes the modal.
 */
using System.Linq;
using Privobex.ProGet.Data.DB;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Groups
{
    [ModalPage]
    [PageTitle("Delete Feed Group")]
    [CanonicalUrl("/administrations/feeds/feed-groups/delete")]
    [SecuredTaskRequired(ProGetSecuredTask.Inheritable)]
    internal sealed class DeleteFeedGroupPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int FeedGroupId { get; set; }

        public static string BuildUrl(int feedGroupId) => HttpArgumentProvider.BuildUrl<DeleteFeedGroupPage>(Arg(nameof(FeedGroupId), feedGroupId));

        protected override void CreateChildControls()
        {
            // If no group has that id, the method returns early and leaves the modal with no
            // title, warning or buttons.
            var group = DB.FeedGroups_GetGroups().FirstOrDefault(f => f.FeedGroup_Id == this.FeedGroupId);
            if (group == null)
                return;

            this.Title = "Delete " + group.FeedGroup_Name + " Feed Group";

            this.MainContent.Add(
                InfoBox.Warning("Any feeds which are members of this group will be reassigned to no group. This may affect configured permissions."),
                new ActionButtonContainer(
                    new PostBackButtonLink("Delete " + group.FeedGroup_Name, () =>
                    {
                        // Deletes by the query-string id; the loaded group only supplied the title
                        // and the button text.
                        DB.FeedGroups_DeleteGroup(this.FeedGroupId);
                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Asks for confirmation and then deletes the feed group given by the required FeedGroupId query
 * argument. The group is looked up only to title the page and label the button. The button's
 * handler deletes by id and closes the modal.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Microsoft.AspNetCore.Http;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Groups;

[ModalPage]
[PageTitle("Delete Feed Group")]
[CanonicalUrl("/administrations/feeds/feed-groups/delete")]
[SecuredTaskRequired(ProGetSecuredTask.AdminFeeds)]
internal sealed class DeleteFeedGroupPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int FeedGroupId { get; set; }

    public static string BuildUrl(int feedGroupId)
    {
        return HttpArgumentProvider.BuildUrl<DeleteFeedGroupPage>(Arg(nameof(FeedGroupId), feedGroupId));
    }

    protected override void CreateChildControls()
    {
        var group = DB.FeedGroups_GetGroups().FirstOrDefault(f => f.FeedGroup_Id == this.FeedGroupId);
        // An unknown id leaves the page without a warning or a delete button.
        if (group == null)
        {
            return;
        }

        this.Title = $"Delete {group.FeedGroup_Name} Feed Group";

        this.MainContent.Add(
            InfoBox.Warning("Any feeds which are members of this group will be reassigned to no group. This may affect configured permissions."),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    $"Delete {group.FeedGroup_Name}",
                    () =>
                    {
                        // Deletes by the query-string id, which the lookup above matched to an
                        // existing group.
                        DB.FeedGroups_DeleteGroup(this.FeedGroupId);
                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}

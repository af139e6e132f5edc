/*
 * Assigns a feed to a feed group by name, creating the group when the name is new. The feed and
 * every group are loaded once on render. The text box starts with the feed's current group name
 * and offers all group names for autocomplete. Validation and Save both trim the name and match it
 * case-insensitively against that same loaded list; a blank value clears the feed's group. A new
 * group needs System_ManageFeedGroups, which is checked both in validation and again in Save, and
 * the group creation and assignment share one transaction.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[PageTitle("Set Feed Group")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 200), CanonicalUrl("/administration/feeds/set-feed-group")]
[SecuredTaskRequired(ProGetSecuredTask.Feed_ManageProperties)]
internal sealed class SetFeedGroupPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetFeedGroupPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        var feed = DB.Feeds_GetFeed(this.FeedId);
        var groups = DB.FeedGroups_GetGroups();

        // When no loaded group has the feed's group id, the box starts empty and shows the "none"
        // placeholder.
        var txtFeedGroup = new AhTextInput()
        {
            Value = groups.FirstOrDefault(g => g.FeedGroup_Id == feed.FeedGroup_Id)?.FeedGroup_Name,
            Placeholder = "none",
            MaxLength = 50,
            AutoCompleteValues = groups.Select(g => g.FeedGroup_Name),
            ServerValidate = v =>
            {
                var value = v?.Trim();

                // trim the value so we don't accidentally try to create an empty group when the form was actually empty
                if (string.IsNullOrEmpty(value))
                    return true;

                // check if user typed in an existing group (case-insensitive)
                var group = groups.FirstOrDefault(g => g.FeedGroup_Name.Equals(value, StringComparison.OrdinalIgnoreCase));

                // if the group doesn't exist yet and the user doesn't have permission to create new groups, show an error
                if (group == null && !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.System_ManageFeedGroups))
                    return new ValidationResults(false, "You do not have permission to create new feed groups.");

                // Existing names pass without extra permission. For example, "  Build  " matches
                // an existing "build" group after trimming and case-insensitive comparison.
                return true;
            },
        };

        this.MainContent.Add(
            InfoBox.Info("Feed Groups are used to visually group related feeds in UI as well as define permissions that are shared across all feeds in the group."),
            new SlimFormField("Feed group:", txtFeedGroup),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", Save),
                new CloseModalButtonLink()
            )
        );

        // Save runs on postback and uses the groups list and text box captured from this render.
        void Save()
        {
            using var context = new DB.Context();
            context.BeginTransaction();

            // lookup or create group
            var groupName = txtFeedGroup.Value?.Trim();

            // There are three outcomes: a blank name gives no group, a known name reuses that
            // group's id, and a new name creates a group.
            int? groupId;
            if (string.IsNullOrEmpty(groupName))
            {
                groupId = null;
            }
            else if (groups.FirstOrDefault(g => g.FeedGroup_Name.Equals(groupName, StringComparison.OrdinalIgnoreCase)) is { } group)
            {
                groupId = group.FeedGroup_Id;
            }
            else
            {
                // The permission is checked again here, at save time, instead of relying only on
                // the validator's earlier check.
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.System_ManageFeedGroups);
                // The id returned for the new group is the one assigned to the feed below.
                groupId = context.FeedGroups_CreateOrUpdateGroup(
                    FeedGroup_Name: groupName
                );
            }

            // set it
            context.Feeds_SetFeedGroup(this.FeedId, groupId);

            // commit and send back
            context.CommitTransaction();
            // The modal closes only after the group change is committed.
            CloseModalWindow(false);
        }
    }
}

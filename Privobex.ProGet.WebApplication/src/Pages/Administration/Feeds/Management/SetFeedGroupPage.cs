/*
 * Lets an administrator put a feed into a group in one of three ways: pick an existing group, type
 * a new name to create one, or leave the box empty to clear it. The group list is read once when
 * the controls are built, and both the validator and Save use it. Both match names after trimming,
 * ignoring case. Validation rejects a new name when the user lacks the AddFeedGroup task. Save
 * checks that privilege again before it creates the group, inside the same transaction that
 * assigns the group to the feed.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[PageTitle("Set Feed Group")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
[CanonicalUrl("/administration/feeds/set-feed-group")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class SetFeedGroupPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<SetFeedGroupPage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        var feed = DB.Feeds_GetFeed(this.FeedId);
        var groups = DB.FeedGroups_GetGroups();
        var txtFeedGroup = new AhTextInput()
        {
            Value = groups.FirstOrDefault(g => g.FeedGroup_Id == feed.FeedGroup_Id)?.FeedGroup_Name,
            Placeholder = "none",
            MaxLength = 50,
            AutoCompleteValues = groups.Select(g => g.FeedGroup_Name),
            ServerValidate = v =>
            {
                var groupName = v?.Trim();
                if (string.IsNullOrEmpty(groupName))
                {
                    // removal of group doesn't require extra permissions
                    return true;
                }

                // A match here means an existing group is reused, so only an unmatched name needs
                // the extra right. For example, typing "build" matches a group named "Build" and
                // passes without that check.
                var group = groups.FirstOrDefault(g => g.FeedGroup_Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                {
                    // creating a group requires AddFeedGroups privileges
                    if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AddFeedGroup))
                        return new ValidationResults(false, "You do not have permission to create new feed groups.");
                }

                return true;
            }
        };

        AhControls.Add(this.MainContent,
            InfoBox.Info("Feed Groups are used to visually group related feeds in UI as well as define permissions that are "+
            "shared across all feeds in the group."),
            new SlimFormField("Feed group:", txtFeedGroup),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", Save),
                new CloseModalButtonLink()
            )
        );

        void Save()
        {
            // Creating the group and updating the feed both run on this one context and
            // transaction, which is committed only after both steps.
            using var ctx = new Context();

            ctx.BeginTransaction();

            var groupName = txtFeedGroup.Value?.Trim();
            int? groupId;
            if (string.IsNullOrEmpty(groupName))
            {
                groupId = null;
            }
            else
            {
                var group = groups.FirstOrDefault(g => g.FeedGroup_Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                {
                    // create new one
                    WebUserContext.ValidatePrivileges(ProGetSecuredTask.AddFeedGroup);
                    groupId = ctx.FeedGroups_CreateOrUpdateGroup(groupName);
                }
                else
                {
                    groupId = group.FeedGroup_Id;
                }
            }

            // groupId is null when the box was left empty or held only spaces, which is the
            // removal case that the validator lets through without extra rights.
            ctx.Feeds_SetFeedGroup(this.FeedId, groupId);

            ctx.CommitTransaction();

            this.CloseModalWindow();
        }
    }
}

/*
 * Provides a modal page that either creates a new group or edits the members of an existing one,
 * depending on whether the GroupName query argument is empty. In create mode the name box is
 * required and checked on the server against reserved group names, reserved user names and
 * existing users. In edit mode the name box is filled in and disabled, and the current members are
 * preselected. On save, a new group is created first. Then every offered user whose membership
 * differs from the selection has their whole group list rewritten, after which the user cache is
 * cleared and the modal closes with a parent refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Users
{
    [CanonicalUrl("/administration/security/users/group")]
    [ModalPage(Width = 640, Height = 450)]
    [PageTitle("Create Group")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageUsersAndGroups)]
    internal sealed class CreateOrEditGroupPage : ProGetSimplePage
    {
        /// <summary>
        /// Null or empty selects create mode; otherwise it names the group being edited and takes
        /// precedence over the textbox value on save.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string GroupName { get; set; }

        public static string BuildUrl(string groupName = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditGroupPage>(
                Arg(nameof(GroupName), groupName)
            );
        }

        protected override void CreateChildControls()
        {
            // Required only in create mode, because edit mode disables the box and supplies the
            // name from the query string.
            var txtGroupName = new AhTextInput
            {
                Required = string.IsNullOrEmpty(this.GroupName)
            };

            // Starts empty so that in create mode the tag box opens with nothing selected.
            var groupMembers = (IEnumerable<string>)[];
            if (!string.IsNullOrEmpty(this.GroupName))
            {
                this.Title = "Edit " + this.GroupName + " Group";
                groupMembers = DB.Users_GetUsersInGroup(this.GroupName).OrderBy(u => u.User_Name).Select(u => u.User_Name);
                txtGroupName.Value = this.GroupName;
                // The name of an existing group cannot be changed here; save uses GroupName rather
                // than this value.
                txtGroupName.Disabled = true;
            }
            else
            {
                // Runs only in create mode, and all comparisons ignore case, so "admins" is
                // rejected if "Admins" is reserved or is an existing user name.
                txtGroupName.ServerValidate = value =>
                {
                    if (BuiltInUsersAndGroupsPage.ReservedGroupNames.Contains(value, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "This group name is reserved.");
                    var users = BuiltInUsersAndGroupsPage.ReservedUserNames.Concat(DB.Users_GetUsers(null).Select(u => u.User_Name));
                    if (users.Contains(value, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "A group cannot have the same name as a user.");
                    return true;
                };
            }

            // Every user is offered as a tag, sorted by name, so members can be added as well as
            // removed.
            var allUsers = DB.Users_GetUsers(null).OrderBy(u => u.User_Name).Select(u => u.User_Name);

            var ctlUsers = new TagTextBox(allUsers, groupMembers);
            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    // Stops the save when any server validation, such as the name check above, has
                    // failed.
                    if (!this.IsValid)
                        return;

                    // In edit mode the disabled textbox gives no name, so the query-string
                    // GroupName is used; in create mode it is empty and the typed name is used.
                    var groupName = AH.CoalesceString(this.GroupName, txtGroupName.Value);

                    if (string.IsNullOrEmpty(this.GroupName))
                    {
                        // The group must exist before memberships naming it are written below.
                        DB.Users_CreateGroup(groupName);
                    }

                    // All users and all memberships are loaded once and grouped per user, so the
                    // loop below issues no reads per user.
                    var users = DB.Users_GetUsers(null);
                    var userGroups = DB.Users_GetUserGroups(null);
                    var userInfos = users.ToDictionary(u => u.User_Name, u => new { User = u, Groups = userGroups.Where(ug => ug.User_Name == u.User_Name).Select(ug => ug.Group_Name) });

                    // Case-insensitive set of the names the admin left selected.
                    var selectedUsers = ctlUsers.SelectedTags.ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // Loops over every offered user, not only the selected ones, so that
                    // deselected members can be found and removed.
                    foreach (var userName in ctlUsers.Tags)
                    {
                        var info = userInfos[userName];
                        // Add case: e.g. alice is in [dev] and is selected for qa, so her list is
                        // rewritten as [dev, qa].
                        if (!info.Groups.Contains(groupName) && selectedUsers.Contains(userName))
                        {
                            var name = info.User.User_Name;
                            var display = info.User.Display_Name;
                            var email = info.User.Email_Address;
                            // The user's entire group list is sent, existing groups plus the new
                            // one.
                            var groupsXml = new XElement("groups", info.Groups.Concat([groupName]).Select(g => new XElement("group", g)).ToArray());
                            DB.Users_CreateOrUpdateUser(name, display, email, groupsXml.ToString());
                        }
                        else if (!selectedUsers.Contains(userName) && info.Groups.Contains(groupName))
                        {
                            var name = info.User.User_Name;
                            var display = info.User.Display_Name;
                            var email = info.User.Email_Address;
                            var groupsXml = new XElement("groups", info.Groups.Where(g => g != groupName).Select(g => new XElement("group", g)).ToArray());
                            DB.Users_CreateOrUpdateUser(name, display, email, groupsXml.ToString());
                        }
                    }

                    // Cleared so cached user and group data reflects the new memberships.
                    WebUserContext.ClearCache();

                    // Refreshes the parent page so its listing shows the change.
                    this.CloseModalWindow(refreshParent: true);
                }
            };

            AhControls.Add(
                this.MainContent,
                new SlimFormField("Group name:", txtGroupName),
                new SlimFormField("Group members:", ctlUsers),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}

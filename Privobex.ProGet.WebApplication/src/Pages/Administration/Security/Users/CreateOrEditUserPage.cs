/*
 * Provides a modal page that creates a user or edits an existing one, chosen by whether the
 * UserName query argument is empty. In create mode the user name and password are required. The
 * name is checked on the server against reserved user names, existing users, and reserved and
 * existing group names. In edit mode the user and their groups are loaded, the name is disabled,
 * and a blank password means the password is kept. Save writes the user record with the full
 * selected group list, sets the password only when one was typed, clears the user cache and closes
 * the modal.
 */
using System;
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
    [CanonicalUrl("/administration/security/users/user")]
    [ModalPage(Width = 640, Height = 450)]
    [PageTitle("Create User")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageUsersAndGroups)]
    internal sealed class CreateOrEditUserPage : ProGetSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public string UserName { get; set; }

        public static string BuildUrl(string userName = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditUserPage>(
                Arg(nameof(UserName), userName)
            );
        }

        protected override void CreateChildControls()
        {
            // Required only when creating; limited to 255 characters.
            var txtUserName = new AhTextInput
            {
                Required = string.IsNullOrEmpty(this.UserName),
                MaxLength = 255
            };

            var txtDisplayName = new AhTextInput { Required = true };
            var txtEmailAddress = new AhTextInput();

            // A password is required for a new user but optional when editing, where blank leaves
            // it as is.
            var txtPassword = new AhPasswordInput
            {
                ID = "txtPassword",
                Required = string.IsNullOrEmpty(this.UserName)
            };

            var memberOf = Enumerable.Empty<string>();

            if (!string.IsNullOrEmpty(this.UserName))
            {
                // Expects the named user to exist; First throws when the lookup returns nothing.
                var user = DB.Users_GetUsers(this.UserName).First();
                memberOf = DB.Users_GetUserGroups(this.UserName).Select(g => g.Group_Name);

                this.Title = "Edit User " + user.User_Name;
                txtUserName.Disabled = true;
                txtUserName.Value = user.User_Name;
                txtDisplayName.Value = user.Display_Name;
                txtEmailAddress.Value = user.Email_Address;
                // The placeholder tells the admin that leaving the field blank keeps the current
                // password.
                txtPassword.Placeholder = "unchanged";
            }
            else
            {
                // Case-insensitive checks, run only in create mode, so "Admin" clashes with a
                // reserved or existing "admin" user or group.
                txtUserName.ServerValidate = value =>
                {
                    if (BuiltInUsersAndGroupsPage.ReservedUserNames.Contains(value, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "This user name is reserved.");
                    var reservedUsers = DB.Users_GetUsers(null).Select(g => g.User_Name);
                    if (reservedUsers.Contains(value, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "This user name already exists.");
                    var groups = BuiltInUsersAndGroupsPage.ReservedGroupNames.Concat(DB.Users_GetGroups().Select(g => g.Group_Name));
                    if (groups.Contains(value, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "A user cannot have the same name as a group.");
                    return true;
                };
            }

            // All groups are offered sorted by name, with the user's current groups preselected.
            var ctlGroupMembers = new TagTextBox(DB.Users_GetGroups().OrderBy(g => g.Group_Name).Select(g => g.Group_Name), memberOf);
            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    if (!this.IsValid)
                        return;

                    // Builds the full membership list as <groups><group>name</group>...</groups>;
                    // with nothing selected it is an empty groups element.
                    var groupsXml = new XElement("groups", ctlGroupMembers.SelectedTags.Select(l => new XElement("group", l))).ToString(SaveOptions.DisableFormatting);
                    DB.Users_CreateOrUpdateUser(AH.CoalesceString(this.UserName, txtUserName.Value), txtDisplayName.Value, txtEmailAddress.Value, groupsXml);

                    // A blank password after unprotecting means no change is requested.
                    var password = AH.Unprotect(txtPassword.Password);
                    if (!string.IsNullOrEmpty(password))
                    {
                        // txtUserName is disabled in edit mode and not posted back, so the
                        // query string names the user being edited.
                        BuiltInUserDirectory.SetPassword(AH.CoalesceString(this.UserName, txtUserName.Value), password);
                    }

                    WebUserContext.ClearCache();

                    // Closes without asking the parent page to refresh.
                    this.CloseModalWindow();
                }
            };

            AhControls.Add(
                this.MainContent,
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Password:", txtPassword),
                new SlimFormField("Display name:", txtDisplayName),
                new SlimFormField("Email address:", txtEmailAddress),
                new SlimFormField("Group membership:", ctlGroupMembers),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}

/*
 * Creates or edits an external user in one user directory, covering display name, email address
 * and group membership. With a UserName in the query string, the user and their current groups are
 * loaded, and a missing user gives a 404. A tag box offers every group in the directory, each
 * labelled by the same CoalesceString of display name and group name, with the user's current
 * groups preselected. Save runs in one transaction: it upserts the user, deletes all their
 * memberships, then adds one membership for each selected tag that maps back to a group. It then
 * clears the web user cache and closes the modal; an exception is shown in the error box instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [PageTitle("Create External User")]
    [Privobex.Web.PageFree.ModalPage(Width = 640, Height = 450)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    [CanonicalUrl("/administration/security/external/user")]
    internal sealed class EditExternalUserPage : ProGetSimplePageBase
    {
        [QueryStringArgument]
        public int UserDirectoryId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string UserName { get; set; }

        public static string BuildUrl(int userDirectoryId, string userName = null)
        {
            return HttpArgumentProvider.BuildUrl<EditExternalUserPage>(
                SimplePageBase.Arg(nameof(UserDirectoryId), userDirectoryId),
                SimplePageBase.Arg(nameof(UserName), userName)
            );
        }

        protected override void CreateChildControls()
        {
            // Stays empty in create mode, so the tag box starts with no groups selected.
            var groups = new List<ExternalUserGroups_Extended>();

            var user = this.UserName == null
                ? null
                : DB.ExternalUsers_GetUser(this.UserDirectoryId, this.UserName);

            if (this.UserName != null)
            {
                if (user == null)
                    throw new HttpException(404, "User does not exist");

                // Loads the user's existing memberships so they appear as selected tags.
                groups.AddRange(DB.Context.Default.ExternalUserGroups_GetUserGroups(this.UserDirectoryId, this.UserName, null));

                this.Title = "Edit External User " + user.ExternalUser_Name;
            }

            // As on the group page, the name is required and editable only in create mode, and
            // locked in edit mode.
            var txtUserName = new AhTextInput { Value = user?.ExternalUser_Name, Required = this.UserName == null, ReadOnly = this.UserName != null, Disabled = this.UserName != null, MaxLength = 200 };
            var txtDisplayName = new AhTextInput { Value = user?.ExternalUser_Display_Name };
            var txtEmailAddress = new AhTextInput { Value = user?.ExternalUser_Email_Address };
            var ctlGroupMembers = new TagTextBox(
                        DB.ExternalGroups_GetGroups(this.UserDirectoryId).Select(g => Privobex.AH.CoalesceString(g.ExternalGroup_Display_Name, g.ExternalGroup_Name)),
                        groups.Select(g => Privobex.AH.CoalesceString(g.ExternalGroup_Display_Name, g.ExternalGroup_Name))
                    );

            var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

            var saveLink = new PostBackButtonLink { InnerText = "Save" };
            saveLink.Click = () =>
            {
                try
                {
                    using (var context = new DB.Context())
                    {
                        // All writes below share this transaction, and CommitTransaction is
                        // reached only if every step succeeds.
                        context.BeginTransaction();
                        // NullIf turns empty display name and email fields into null before they
                        // are stored; the name falls back to the typed value only in create mode.
                        context.ExternalUsers_CreateOrUpdateUser(this.UserDirectoryId, this.UserName ?? txtUserName.Value, Privobex.AH.NullIf(txtDisplayName.Value, string.Empty), Privobex.AH.NullIf(txtEmailAddress.Value, string.Empty));
                        // Removes every membership first, so tags the user deselected disappear;
                        // the set is then rebuilt from the current selection.
                        context.ExternalUserGroups_DeleteUserGroups(this.UserDirectoryId, this.UserName ?? txtUserName.Value, null);

                        // Groups are read once through the same context, and each selected tag is
                        // then matched in memory.
                        var directoryGroups = context.ExternalGroups_GetGroups(this.UserDirectoryId).ToList();
                        foreach (var tag in ctlGroupMembers.SelectedTags)
                        {
                            // A tag is matched by its label, not by the group name. For example, a
                            // group named "devs" with the display name "Developers" shows as
                            // "Developers" and maps back here. If two groups share a label, only
                            // the first one matches.
                            var directoryGroup = directoryGroups.FirstOrDefault(g => tag == Privobex.AH.CoalesceString(g.ExternalGroup_Display_Name, g.ExternalGroup_Name));
                            // A tag that matches no group in the directory is skipped and creates
                            // no membership.
                            if (directoryGroup != null)
                            {
                                // The membership is stored by the group's actual
                                // ExternalGroup_Name, not by the label shown in the tag box.
                                context.ExternalUserGroups_CreateUserGroup(this.UserDirectoryId, this.UserName ?? txtUserName.Value, directoryGroup.ExternalGroup_Name);
                            }
                        }

                        context.CommitTransaction();
                    }

                    // Runs only after the commit and after the context is disposed, so the cache
                    // is cleared only when the save succeeded.
                    WebUserContext.ClearCache();


                    this.CloseModalWindow(false);
                }
                catch (Exception ex)
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(
                        new P("There was an error saving the user: " + ex.Message)
                    );
                }
            };


            this.MainContent.Add(
                InfoBox.Info(
                    new P("Users in an external user directory are added automatically once they are authenticated for the first time.")
                ),
                ctlError,
                new SlimFormField("User name:", txtUserName)
                {
                    HelpText = "The user name as provided by the identity provider. This is commonly an email address, a GUID, or a specific format chosen by an organization's \"Identity\" or Ops team. SAML authentication returns this value under the Subject/NameID element."
                },
                new SlimFormField("Display name:", txtDisplayName),
                new SlimFormField("Email address:", txtEmailAddress),
                new SlimFormField("Group membership:", ctlGroupMembers),
                new ActionButtonContainer(saveLink, new CloseModalButtonLink())
            );
        }
    }
}

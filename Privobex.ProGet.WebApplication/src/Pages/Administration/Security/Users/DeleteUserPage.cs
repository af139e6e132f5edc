/*
 * Provides a confirmation modal that deletes the user named by a required query argument. One
 * guard applies: when built-in security is active and that name matches the signed-in user,
 * ignoring case, only a warning and a close button are shown. Otherwise the confirm button posts
 * back, deletes the user, clears the user cache and closes the modal.
 */
using System;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Users
{
    [CanonicalUrl("/administration/security/users/delete-user")]
    [ModalPage(Width = 600, Height = 450)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageUsersAndGroups)]
    internal sealed class DeleteUserPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public string UserName { get; set; }

        public static string BuildUrl(string userName)
        {
            return HttpArgumentProvider.BuildUrl<DeleteUserPage>(
                Arg(nameof(UserName), userName)
            );
        }

        protected override void CreateChildControls()
        {
            this.Title = "Delete User " + this.UserName;

            // Case-insensitive, so signing in as "Admin" blocks deleting "admin"; the check
            // applies only while built-in security is active.
            if (WebSecurity.BuiltInActive && StringComparer.OrdinalIgnoreCase.Equals(WebUserContext.UserInfo.Name, this.UserName))
            {
                AhControls.Add(
                    this.MainContent,
                    new InfoBox(
                        InfoBoxType.Warning,
                        new P("You cannot delete the user that you are currently logged in as.")
                    ),

                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );

                // Returning here means no delete button is ever built for the current user.
                return;
            }

            // The delete runs only on the postback from this button.
            var btnDelete = new PostBackButtonLink("Yes, Delete User", () =>
            {
                DB.Users_DeleteUser(this.UserName);
                WebUserContext.ClearCache();
                CloseModalWindow();
            });

            AhControls.Add(
                this.MainContent,
                new InfoBox(
                    InfoBoxType.Question,
                    new P($"Are you sure you want to delete the {this.UserName} user?")
                ),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

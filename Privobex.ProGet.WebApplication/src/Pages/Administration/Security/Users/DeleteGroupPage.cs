/*
 * Provides a confirmation modal that deletes the group named by a required query argument. The
 * delete runs only when the confirm button posts back. It then clears the user cache and closes
 * the modal. The prompt states that the group's members stay in place as users.
 */
using Privobex.ProGet.Data;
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
    [CanonicalUrl("/administration/security/users/delete-group")]
    [ModalPage(Width = 600, Height = 450)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageUsersAndGroups)]
    internal sealed class DeleteGroupPage : ProGetSimplePage
    {
        /// <summary>
        /// Required argument; the page has no create mode.
        /// </summary>
        [QueryStringArgument]
        public string GroupName { get; set; }

        public static string BuildUrl(string groupName)
        {
            return HttpArgumentProvider.BuildUrl<DeleteGroupPage>(
                Arg(nameof(GroupName), groupName)
            );
        }

        protected override void CreateChildControls()
        {
            // Set at run time because the page has no fixed title attribute and the title names
            // the group.
            this.Title = "Delete Group " + this.GroupName;

            // The delete runs only on the postback from this button, never while the page is
            // simply shown.
            var btnDelete = new PostBackButtonLink("Yes, Delete Group", () =>
            {
                DB.Users_DeleteGroup(this.GroupName);
                WebUserContext.ClearCache();
                CloseModalWindow();
            });

            AhControls.Add(
                this.MainContent,
                new InfoBox(
                    InfoBoxType.Question,
                    new P($"Are you sure you want to delete the {this.GroupName} group? This will not delete the users which are members of this group.")
                ),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );

        }
    }
}

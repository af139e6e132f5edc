/*
 * Shows a modal confirmation for deleting one external user, named by a user directory id and a
 * user name taken from the query string. BuildUrl produces the link that carries both values.
 * CreateChildControls shows a warning and a red delete button; its postback removes the user from
 * the database, clears the web user cache and closes the modal.
 */
using System.Web;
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [Privobex.Web.PageFree.ModalPage(Width = 600, Height = 450)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    [CanonicalUrl("/administration/security/external/delete-user")]
    internal sealed class DeleteExternalUserPage : ProGetSimplePageBase
    {
        [QueryStringArgument]
        public int UserDirectoryId { get; set; }
        [QueryStringArgument]
        public string UserName { get; set; }

        /// <summary>
        /// Builds the page URL with both query-string arguments, so callers never write the
        /// argument names by hand.
        /// </summary>
        public static string BuildUrl(int userDirectoryId, string userName)
        {
            return HttpArgumentProvider.BuildUrl<DeleteExternalUserPage>(
                SimplePageBase.Arg(nameof(UserDirectoryId), userDirectoryId),
                SimplePageBase.Arg(nameof(UserName), userName)
            );
        }

        protected override void CreateChildControls()
        {
            this.Title = "Delete External User " + this.UserName;

            var deleteLink = new PostBackButtonLink("Yes, Delete User", () =>
            {
                // The user is found by the pair of directory id and user name, since the same name
                // can exist in different directories.
                DB.ExternalUsers_DeleteUser(this.UserDirectoryId, this.UserName);
                // Cleared after the delete so later requests do not reuse cached user data from
                // before the row was removed.
                WebUserContext.ClearCache();

                // Reached only if the delete and the cache clear both return without throwing;
                // this page has no error box.
                this.CloseModalWindow(false);
            });
            deleteLink.Classes.Add("red");

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new P("Are you sure you want to delete the " + UserName + " user? Note, if they are still permitted to authenticate via the identity provider, they may be automatically added in the future.")
                ),
                new ActionButtonContainer(deleteLink, new CloseModalButtonLink())
            );
        }
    }
}

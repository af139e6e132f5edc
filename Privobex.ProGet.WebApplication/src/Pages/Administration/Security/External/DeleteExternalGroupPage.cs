/*
 * Shows a confirmation modal for removing one external group, identified by a user directory id
 * and group name from the query string. Confirming passes both values to the delete call, clears
 * the web user context cache so later requests reflect the change, and closes the modal;
 * cancelling just closes it.
 */
using Privobex.ProGet.Data;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [Privobex.Web.PageFree.ModalPageAttribute(Width = 600, Height = 450)]
    [Privobex.Security.SecuredTaskRequiredAttribute(Privobex.Security.ProGetSecuredTask.ManageSecurity)]
    [Privobex.Web.PageFree.CanonicalUrlAttribute("/administration/security/external/delete-group")]
    internal sealed class DeleteExternalGroupPage : ProGetSimplePageBase
    {
        /// <summary>
        /// Neither argument is marked optional, so both belong in every URL, which BuildUrl always
        /// supplies.
        /// </summary>
        [QueryStringArgument]
        public int UserDirectoryId { get; set; }
        [QueryStringArgument]
        public string GroupName { get; set; }

        public static string BuildUrl(int userDirectoryId, string groupName) => HttpArgumentProvider.BuildUrl<DeleteExternalGroupPage>(SimplePageBase.Arg(nameof(UserDirectoryId), userDirectoryId), SimplePageBase.Arg(nameof(GroupName), groupName));

        protected override void CreateChildControls()
        {
            // The title is set here, at control creation, because it includes the group name from
            // the query string.
            this.Title = "Delete External Group " + this.GroupName;

            var okCommand = new PostBackButtonLink(
                "Yes, Delete Group",
                () =>
                {
                    DB.ExternalGroups_DeleteGroup(this.UserDirectoryId, this.GroupName);

                    // Runs only after the delete call returns, so the cache is cleared once the
                    // group is gone.
                    WebApplication.Security.WebUserContext.ClearCache();

                    this.CloseModalWindow(false);
                }
            );
            // The red class marks the confirm button as destructive.
            okCommand.Classes.Add("red");

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new P("Are you sure you want to delete the " + this.GroupName + " group?")
                ),
                new ActionButtonContainer(
                    okCommand,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Creates an external group or changes an existing group's display name within one user directory.
 * With no GroupName in the query string the page is in create mode and the name field is required.
 * With a GroupName, the group is loaded, a missing group gives a 404, the title changes and the
 * name field is locked. Save calls a single create-or-update, clears the web user cache and closes
 * the modal; an exception is shown in the error box instead.
 */
using System;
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
    [PageTitle("Create External Group")]
    [Privobex.Web.PageFree.ModalPage(Width = 640, Height = 450)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    [CanonicalUrl("/administration/security/external/group")]
    internal sealed class EditExternalGroupPage : ProGetSimplePageBase
    {
        [QueryStringArgument]
        public int UserDirectoryId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string GroupName { get; set; }

        /// <summary>
        /// Passing no group name gives the create-mode URL; a name gives the edit URL for that
        /// group.
        /// </summary>
        public static string BuildUrl(int userDirectoryId, string groupName = null)
        {
            return HttpArgumentProvider.BuildUrl<EditExternalGroupPage>(
                SimplePageBase.Arg(nameof(UserDirectoryId), userDirectoryId),
                SimplePageBase.Arg(nameof(GroupName), groupName)
            );
        }

        protected override void CreateChildControls()
        {
            // The lookup runs only in edit mode; in create mode group stays null, and the
            // null-conditional reads below leave the inputs blank.
            var group = this.GroupName == null
                ? null
                : DB.ExternalGroups_GetGroup(this.UserDirectoryId, this.GroupName);

            if (this.GroupName != null)
            {
                // Edit mode with a name that matches no group in this directory fails with 404
                // before any control is built.
                if (group == null)
                    throw new HttpException(404, "Group does not exist");

                this.Title = "Edit External Group " + group.ExternalGroup_Name;
            }

            // Every flag comes from the mode: in create mode the name is required and editable,
            // and in edit mode it is read-only and disabled.
            var txtGroupName = new AhTextInput { Value = group?.ExternalGroup_Name, Required = this.GroupName == null, ReadOnly = this.GroupName != null, Disabled = this.GroupName != null, MaxLength = 200 };
            var txtDisplayName = new AhTextInput { Value = group?.ExternalGroup_Display_Name };

            var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

            var saveLink = new PostBackButtonLink { InnerText = "Save" };
            saveLink.Click = () =>
            {
                try
                {
                    // In edit mode the query-string name is used, because a disabled HTML input is
                    // not submitted with the form. The display name is passed as typed, with no
                    // conversion of empty text to null.
                    DB.ExternalGroups_CreateOrUpdateGroup(this.UserDirectoryId, this.GroupName ?? txtGroupName.Value, txtDisplayName.Value);
                    // Cleared after the write so cached user data does not keep the old group
                    // details.
                    WebUserContext.ClearCache();

                    this.CloseModalWindow(false);
                }
                catch (Exception ex)
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(
                        new P("There was an error saving the group: " + ex.Message)
                    );
                }
            };

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Group name:", txtGroupName),
                new SlimFormField("Display name:", txtDisplayName),
                new ActionButtonContainer(saveLink, new CloseModalButtonLink())
            );
        }
    }
}

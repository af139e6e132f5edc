/*
 * Shows a modal confirmation for deleting the role given by the RoleId query-string argument, and
 * only users with admin page access can reach it. Building the controls reads the role's name for
 * the title and the warning text. The delete itself runs only when the Delete Task button posts
 * back. After that the user cache is cleared and the modal closes with its parent refreshed.
 */
#nullable enable
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Privileges
{
    [ModalPage(MinimumHeight = 200, MinimumWidth = 640)]
    [CanonicalUrl("/administration/security/roles/delete")]
    [SecuredTaskRequired(ProGetSecuredTask.AccessAdminPages)]
    internal sealed class DeleteRolePage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int RoleId { get; set; }

        /// <summary>
        /// Builds this page's URL with RoleId as a query argument, which is the value the property
        /// above is bound from.
        /// </summary>
        public static string BuildUrl(int roleId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteRolePage>(Arg(nameof(RoleId), roleId));
        }

        protected override void CreateChildControls()
        {
            var ctlOK = new PostBackButtonLink(
                "Delete Task",
                () =>
                {
                    // Counts every role, not only the one being deleted, so deletion is refused
                    // while just one role exists; with two roles the check passes and one is
                    // removed.
                    if (DB.Security_GetRoles().Count == 1)
                        throw new InvalidOperationException("Cannot delete the last task.");

                    DB.Security_DeleteRole(RoleId);
                    // Runs only after the delete call returns, so a delete that throws leaves the
                    // cache as it was.
                    WebUserContext.ClearCache();

                    this.CloseModalWindow(refreshParent: true);
                }
            );

            // First throws on an empty sequence, so building the page fails when no role matches
            // RoleId.
            string roleName = DB.Security_GetRoles(RoleId).First().Role_Name;

            this.Title = "Delete " + roleName + " Task";
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning)
                    .Add(new SimpleHtml.P("Are you sure you want to delete the " + roleName + " task? Deleting a task may result in users becoming locked out of ProGet."))
                    .Add(
                        new ActionButtonContainer(
                            ctlOK,
                            new CloseModalButtonLink()
                        )
                    )
            );
        }
    }
}

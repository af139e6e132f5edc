/*
 * Shows a modal warning and a delete button for the privilege whose id comes from the PrivilegeId
 * query-string argument. Clicking posts back, runs the removal procedure for that id and then
 * closes the modal. The privilege is never loaded first, so the same confirmation appears for any
 * id, including one that does not exist.
 */
#pragma warning disable 1591

using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Privileges
{
    [CanonicalUrl("/administration/security/privileges/delete-privilege")]
    [PageTitle("Delete Privilege")]
    [ModalPage]
    [Privobex.ProGet.WebApplication.Security.SecuredTaskRequired(Privobex.ProGet.WebApplication.Security.SecuredTask.Admin_Configure)]
    internal sealed class DeletePrivilegePage : ProGetPageBase
    {
        public override ResourceVersion TargetClientResourceVersion => Web.ClientResources.PrivobexLibCR.Versions.jq171;

        /// <summary>
        /// The argument name matches the PrivilegeId property, which is how the opened page reads
        /// it.
        /// </summary>
        public static string BuildUrl(int privilegeId)
        {
            return ProGetPageBase.BuildBaseUrl<DeletePrivilegePage>(Arg("PrivilegeId", privilegeId));
        }

        [QueryStringArgument]
        public int PrivilegeId { get; set; }

        protected override void CreateChildControls()
        {
            var deleteButton = new PostBackButtonLink { InnerText = "Yes, delete privilege" };
            deleteButton.Click += delegate
            {
                // If the procedure throws, CloseModalWindow is not reached and the modal stays
                // open.
                StoredProcs.Security_RemovePrivilege(this.PrivilegeId).ExecuteNonQuery();
                CloseModalWindow();
            };

            // The warning cannot name the privilege because nothing about it is loaded, and the
            // two buttons are added directly after it.
            this.MainContent.Add(new InfoBox { BoxType = InfoBox.InfoBoxTypes.Warning, Controls = { new P("Are you sure you want to delete this privilege? This cannot be undone.") } },
                deleteButton,
                new CloseModalButtonLink()
            );
        }
    }
}

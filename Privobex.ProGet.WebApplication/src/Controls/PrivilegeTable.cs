/*
 * Lists the security privileges of one directory as a table with type, principal, role and scope
 * columns and a delete link per row. Rows come from Security_GetPrivileges for DirectoryId. The
 * nested GrantDenyControl and PrincipalControl draw the icons, and deleting calls RemovePrivilege
 * and refreshes this table.
 */
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class PrivilegeTable : StyledTable
    {
        public PrivilegeTable()
        {
            // DirectoryId is 1 unless it is set before child controls are created.
            this.DirectoryId = 1;
            // Ensures the table has an ID before it renders; each delete link names this table as
            // its UpdateOnClose target.
            this.PreRender += (s, e) => this.EnsureID();
        }

        public int DirectoryId { get; set; }

        protected override void CreateChildControls()
        {
            // The fifth, unlabeled header column is fixed at 35 wide and holds the delete links.
            var table = this.AddHeaderRow()
                .AddHeaderCell("Type")
                .AddHeaderCell("Principal")
                .AddHeaderCell("Role")
                .AddHeaderCell("Scope")
                .AddHeaderCell().EditLastCell(c => c.Width = 35);

            // Materialized with ToList so the rows are read once and the count check below needs
            // no second query.
            var items = StoredProcs.Security_GetPrivileges(this.DirectoryId, null).Enumerate().ToList();
            foreach (var item in items)
            {
                // A privilege with no feed name is shown with "(system)" as its scope.
                table.AddRow().AddCell(
                    new GrantDenyControl { PrivilegeTypeCode = item.PrivilegeType_Code }
                ).AddCell(
                    new PrincipalControl { PrincipalName = item.Principal_Name, PrincipalTypeCode = item.PrincipalType_Code }
                ).AddCell(item.Role_Name)
                .AddCell(item.Feed_Name ?? "(system)")
                .AddCell(
                    new ActionHyperLink { ActionHandler = ActionHandlerDirective.Create<int>(RemovePrivilege, item.Privilege_Id), UpdateOnClose = this, ConfirmationMessage = "Are you sure you want to delete this privilege? This cannot be undone.", CssClass = "small-delete-button" }
                );

            }

            // An empty result gets a single message row.
            if (items.Count == 0)
                table.AddRow().AddCell("There are no privileges to display.");
        }

        /// <summary>
        /// Only users allowed Admin_Configure may remove a privilege.
        /// </summary>
        [AjaxMethod]
        [Security.SecuredTaskRequired(SecuredTask.Admin_Configure)]
        private static void RemovePrivilege(int pid)
        {
            StoredProcs.Security_RemovePrivilege(pid).Execute();
        }

        private sealed class GrantDenyControl : Control
        {
            public string PrivilegeTypeCode { get; set; }

            protected override void CreateChildControls()
            {
                // Only the code "G" shows Grant; any other code, including null, shows Deny.
                if (this.PrivilegeTypeCode == "G")
                    this.Controls.Add(
                        new StatusImg { Status = StatusType.Success, Alt = "Grant" },
                        new LiteralControl(" Grant")
                    );
                else
                    this.Controls.Add(
                        new StatusImg { Status = StatusType.Failed, Alt = "Deny" },
                        new LiteralControl(" Deny")
                    );
            }
        }
        private sealed class PrincipalControl : Control
        {
            public string PrincipalName { get; set; }
            public string PrincipalTypeCode { get; set; }

            protected override void CreateChildControls()
            {
                Control img;
                // Only "U" is drawn as a user and any other type as a group; the name is
                // HTML-encoded.
                if (this.PrincipalTypeCode == "U")
                    img = new Img { Src = "/Resources/Images/Icons/principal-U.svg", Alt = "User" };
                else
                    img = new Img { Src = "/Resources/Images/Icons/principal-G.svg", Alt = "Group" };

                this.Controls.Add(
                    img,
                    new HtmlEncodedLiteral(" " + this.PrincipalName)
                );
            }
        }
    }
}

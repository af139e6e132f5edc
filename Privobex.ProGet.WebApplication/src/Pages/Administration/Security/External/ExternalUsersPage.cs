/*
 * Renders an admin page that lists the external users of one user directory, along with the groups
 * each user belongs to. CreateUsersTable loads the directory's users and its user-to-group
 * membership rows, group-joins them by user name, and sorts the result. It then builds one row per
 * user with a modal edit link, a button for each group, and a delete button. AddMainContent places
 * that table above buttons for testing privileges and creating a user, all keyed by the page's
 * UserDirectoryId.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [CanonicalUrl("/administration/security/external/users")]
    [PageTitle("External Users - Security")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    internal sealed class ExternalUsersPage : SecurityPageBase
    {
        public static string BuildUrl(int? userDirectoryId = null) => BuildUrlBase<ExternalUsersPage>(userDirectoryId);

        /// <summary>
        /// Each modal link and delete button in the table receives the table itself as
        /// UpdateOnClose, so the table object is created before any rows are added.
        /// </summary>
        private static StyledTable CreateUsersTable(int userDirectoryId)
        {
            var users = DB.ExternalUsers_GetUsers(userDirectoryId);
            var userGroups = DB.ExternalUserGroups_GetUserGroups(userDirectoryId, null, null);
            // The group join matches memberships by exact, case-sensitive user name, and a user
            // with no matching rows gets an empty group sequence rather than being dropped. The
            // sort key falls back from display name to name, while the shown DisplayName falls
            // back to email first. For example, a user with a null display name and email "a@x"
            // sorts by its name but displays "a@x".
            var usersWithGroups = 
                from u in users
                join ug in userGroups on u.ExternalUser_Name equals ug.ExternalUser_Name into ug2
                orderby u.ExternalUser_Display_Name ?? u.ExternalUser_Name
                select new
                {
                    // The query is deferred and runs when the foreach below enumerates it, while
                    // each user's group list is materialized by ToList so that Count can be read
                    // later.
                    Name = u.ExternalUser_Name,
                    DisplayName = u.ExternalUser_Display_Name ?? u.ExternalUser_Email_Address ?? u.ExternalUser_Name,
                    Groups = ug2
                        .OrderBy(g => g.ExternalGroup_Display_Name ?? g.ExternalGroup_Name)
                        .Select(g => new { Name = g.ExternalGroup_Name, DisplayName = g.ExternalGroup_Display_Name ?? g.ExternalGroup_Name })
                        .ToList()
                };
            // The four header columns line up with the four cells that each row passes to
            // StyledTableRow below, in the same order.
            var table = new StyledTable(
                new StyledTableHeaderRow(
                    "Name",
                    "Display Name",
                    new StyledTableHeaderCell("Member Of") { Width = 350 },
                    new StyledTableHeaderCell() { Width = 50 }
                )
            )
            {
                ID = "tblUsers"
            };
            foreach (var user in usersWithGroups)
            {
                var nameCell = new StyledTableCell(
                    new ModalHyperLink(
                        EditExternalUserPage.BuildUrl(userDirectoryId, user.Name),
                        user.Name
                    )
                    {
                        UpdateOnClose = table
                    }
                );

                // Both reserved-name checks ignore case, so "ADMIN" matches "admin". The checks
                // are independent, so a name found in both lists gets both a warning and an error
                // box.
                if (UsersPage.ReservedUserNames.Contains(user.Name, StringComparer.OrdinalIgnoreCase))
                    nameCell.Controls.Add(InfoBox.Warning("This user name is reserved for an internal pseudo-user. The hard-coded behavior of the internal user will take precedence."));
                if (ExternalGroupsPage.ReservedGroupNames.Contains(user.Name, StringComparer.OrdinalIgnoreCase))
                    nameCell.Controls.Add(InfoBox.Error("This is a reserved group name. A user with this name may cause hard-to-diagnose issues."));

                table.Rows.Add(new StyledTableRow(
                    nameCell,
                    user.DisplayName,
                    new InlineButtonContainer(
                        (user.Groups.Count > 0) ? (object)user.Groups.Select(
                            g => new OpenModalButtonLink(EditExternalGroupPage.BuildUrl(userDirectoryId, g.Name), g.DisplayName)
                            {
                                Class = "button solid purple default-hovered",
                            }
                        ) : new I("none")
                    )
                    {
                        Small = true
                    },
                    new ActionButtonContainer(
                        new SmallDeleteButton(null)
                        {
                            Href = DeleteExternalUserPage.BuildUrl(userDirectoryId, user.Name),
                            UpdateOnClose = table,
                            ModalWidth = 350,
                            ModalHeight = 200
                        }
                    )
                ));
            }

            return table;
        }

        protected override void AddMainContent(ContentContainer mainContent)
        {
            // The table is built first so that the Create User link below can be given it as
            // UpdateOnClose.
            var users = CreateUsersTable(this.UserDirectoryId);

            mainContent.Controls.Add(
                users,
                new ActionButtonContainer(
                    this.CreateTestPrivilegesButton(),
                    new OpenModalButtonLink(EditExternalUserPage.BuildUrl(this.UserDirectoryId, null), "Create User")
                    {
                        UpdateOnClose = users,
                    }
                )
            );
        }
    }
}

/*
 * Renders the users page for the directory the security page is showing. AddMainContent checks
 * whether that directory is the built-in one. If it is, it calls CreateUsersTable, which loads
 * users and memberships in one query, joins them by user name and builds one table row per user.
 * It then adds buttons for testing privileges, export, import and user creation. The create, edit
 * and delete links all name this same table as their UpdateOnClose target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.UI;
using Privobex.ProGet.UI.BreadcrumbTrees;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    using Web = Privobex.Web;

    /// <summary>
    /// Lists the built-in directory's users with their groups and flags reserved names and an
    /// unchanged default Admin password; other directories get only a notice and the privilege test
    /// button.
    /// </summary>
    [CanonicalUrl(urlTemplate: "/administration/security/users")]
    [PageTitle("Users - Security")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    internal sealed class UsersPage : SecurityPageBase
    {
        /// <summary>
        /// Names of internal pseudo-users; a stored user with one of these names is shadowed by the
        /// pseudo-user's hard-coded behavior.
        /// </summary>
        internal static IEnumerable<string> ReservedUserNames { get; } = [Extensibility.UserDirectories.UserDirectory.AnonymousUser.Name, Extensibility.UserDirectories.UserDirectory.ApiKeyUser.Name];

        /// <summary>
        /// A null directory id is passed through unchanged to the shared security-page URL builder.
        /// </summary>
        public static string BuildUrl(int? userDirectoryId = null) => SecurityPageBase.BuildUrlBase<UsersPage>(userDirectoryId);
        private static StyledTable CreateUsersTable()
        {
            // One database call returns both the user rows and the user-to-group membership rows,
            // so the join below needs no second query.
            var data = Data.DB.Users_GetUsers();
            var users = data.Users;
            var userGroups = data.UserGroups;

            // GroupJoin keeps users that belong to no group, giving them an empty group list that
            // renders as "none".
            var selected = users
                .GroupJoin(
                    userGroups,
                    u => u.User_Name,
                    g => g.User_Name,
                    (u, userGroups) => new { u, userGroups }
                )
                .OrderBy(a => a.u.User_Name)
                .Select(a => new
                {
                    User_Name = a.u.User_Name,
                    Display_Name = a.u.Display_Name,
                    isDefaultAdmin = a.u.User_Name == "Admin" && BuiltInUserDirectory.CheckPassword("Admin", a.u.Password_Bytes, a.u.Salt_Bytes),
                    Groups = a.userGroups
                        .OrderBy(g => g.Group_Name)
                        .Select(g => g.Group_Name)
                        .ToList()
                });

            // The header has four columns matching each row below: name, display name, groups at
            // 350 wide, and an untitled 50-wide column for the delete button.
            var table = new StyledTable(
                new StyledTableHeaderRow(
                    "Name",
                    "Display Name",
                    new StyledTableHeaderCell("Member Of")
                    {
                        Width = 350
                    },
                    new StyledTableHeaderCell
                    {
                        Width = 50
                    }
                )
            )
            {
                // Gives the table the fixed id "tblUsers".
                ID = "tblUsers"
            };

            // The query above is lazy, so the join, the sort and the password check for "Admin"
            // all run here, once per user as the loop advances.
            foreach (var user in selected)
            {
                // The name cell opens the edit page for that user in a modal, and any warning
                // badge is appended inside this same cell.
                var idCell = new StyledTableCell(new ModalHyperLink(Users.CreateOrEditUserPage.BuildUrl(user.User_Name), user.User_Name)
                {
                    UpdateOnClose = table
                });

                // Only one warning is shown per user, in this order: pseudo-user name, then group
                // name, then default password. A reserved-name user whose password is still
                // "Admin" gets only the reserved-name warning.
                if (ReservedUserNames.Contains(user.User_Name, StringComparer.OrdinalIgnoreCase))
                {
                    // The pseudo-user clash is only a warning, because the stored user is shadowed
                    // rather than broken. Matching ignores case, so any casing of a reserved name
                    // is flagged.
                    idCell.Controls.Add(
                        new InfoBlock("Reserved name")
                        {
                            BlockType = InfoBlockType.Warning,
                            Title = "This user name is reserved for an internal pseudo-user. The hard-coded behavior of the internal user will take precedence."
                        }
                    );
                }
                else if (GroupsPage.ReservedGroupNames.Contains(user.User_Name, StringComparer.OrdinalIgnoreCase))
                {
                    // A user named like a reserved group is flagged at error level, unlike the
                    // pseudo-user case. The match also ignores case.
                    idCell.Controls.Add(
                        new InfoBlock("Reserved name")
                        {
                            BlockType = InfoBlockType.Error,
                            Title = "This is a reserved group name. A user with this name may cause hard-to-diagnose issues."
                        }
                    );
                }
                else if (user.isDefaultAdmin)
                {
                    // isDefaultAdmin is true only for a user named exactly "Admin", compared with
                    // case, whose stored hash and salt check out against the password "Admin". So
                    // a user named "admin" is never flagged here.
                    idCell.Controls.Add(
                        new InfoBlock("Password is \"Admin\"")
                        {
                            BlockType = InfoBlockType.Error,
                            Title = "This is the default Admin account, and isn't secure at all."
                        }
                    );
                }

                // The groups cell needs the object cast because its two branches have different
                // types. An empty list renders as italic "none", and a null display name renders
                // as an empty cell.
                table.Rows.Add(
                    new StyledTableRow(
                        idCell,
                        user.Display_Name ?? "",
                        new InlineButtonContainer(user.Groups.Count > 0 ? (object)user.Groups.Select(g => new Controls.UserGroupButtonLink(g)) : new I("none")) { Small = true },
                        new Controls.Layout.ActionButtonContainer(
                            new Controls.SmallDeleteButton()
                            {
                                Href = Users.DeleteUserPage.BuildUrl(user.User_Name),
                                UpdateOnClose = table,
                                ModalWidth = 350,
                                ModalHeight = 200,
                            }
                        )
                    )
                );
            }

            return table;
        }

        /// <summary>
        /// The branch depends on the runtime type of the page's current directory, not on its id.
        /// </summary>
        protected override void AddMainContent(Controls.Layout.ContentContainer mainContent)
        {
            // Users can be created, imported and exported only for the built-in directory.
            if (this.UserDirectory is BuiltInUserDirectory)
            {
                var table = CreateUsersTable();

                mainContent.Controls.Add(
                    table,
                    new Controls.Layout.ActionButtonContainer(
                        this.CreateTestPrivilegesButton(),
                        new Web.Controls.ButtonLinks.OpenModalButtonLink(Users.ExportUsersAndGroupsPage.BuildUrl(), "Export") { Color = Web.Controls.ButtonLinks.ButtonColor.Primary },
                        new Web.Controls.ButtonLinks.OpenModalButtonLink(Users.ImportUsersAndGroupsPage.BuildUrl(), "Import") { Color = Web.Controls.ButtonLinks.ButtonColor.Primary },
                        new Web.Controls.ButtonLinks.OpenModalButtonLink(Users.CreateOrEditUserPage.BuildUrl(null), "Create User") { Color = Web.Controls.ButtonLinks.ButtonColor.Primary, Solid = true, UpdateOnClose = table }
                    )
                );
            }
            else
            {
                // For other directories the notice is built from the directory's runtime type, and
                // privilege testing is the only action offered.
                mainContent.Controls.Add(
                    this.CreateDirectoryNotice(this.UserDirectory.GetType()),
                    new Controls.Layout.ActionButtonContainer(this.CreateTestPrivilegesButton())
                );
            }
        }
        /// <summary>
        /// Adds this page's own stylesheet to the page's client resources.
        /// </summary>
        protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/administration/security/userspage.cs.css"));
    }
}

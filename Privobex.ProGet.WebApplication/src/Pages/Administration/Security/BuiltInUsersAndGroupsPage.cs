/*
 * Renders the administration page that lists built-in users and groups side by side, each in an
 * AhTable with modal links for editing and deleting. AddMainContent loads the user rows and the
 * user-to-group membership rows once and passes the same lists to both table builders. The users
 * table groups memberships by user, and the groups table joins them onto the group list from
 * DB.Users_GetGroups. Both builders flag names that collide with the reserved pseudo-user or
 * pseudo-group names. The top-right menu offers modal links for exporting and importing users and
 * groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.Users;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    /// <summary>
    /// Only callers holding the ManageUsers secured task can open this page, at the canonical URL
    /// given here.
    /// </summary>
    [CanonicalUrl("/administration/security/users")]
    [PageTitle(PageTitle)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageUsers)]
    internal sealed class BuiltInUsersAndGroupsPage : SecurityPageBase
    {
        public const string PageTitle = "Built-In Users & Groups";

        /// <summary>
        /// These name sets are always checked with OrdinalIgnoreCase in both tables, so a user or
        /// group whose name matches a pseudo-user or pseudo-group name in any letter casing gets
        /// flagged.
        /// </summary>
        internal static IEnumerable<string> ReservedUserNames { get; } = [UserDirectory.AnonymousUser.Name, UserDirectory.ApiKeyUser.Name];
        internal static IEnumerable<string> ReservedGroupNames { get; } = [UserDirectory.EveryoneGroup.Name, UserDirectory.AuthenticatedGroup.Name];

        public static string BuildUrl() => HttpArgs.HttpArgumentProvider.BuildUrl<BuiltInUsersAndGroupsPage>();

        private static AhTable CreateUsersTable(IList<Privobex.ProGet.Data.Tables.Users> usersList, IList<UserGroups> groupsList)
        {
            // A group join, so every user yields exactly one row even with no memberships; such a
            // user simply gets an empty Groups list.
            var items = from u in usersList
                        join g in groupsList on u.User_Name equals g.User_Name into userGroups
                        orderby u.User_Name
                        select new
                        {
                            u.User_Name,
                            u.Display_Name,
                            isDefaultAdmin = u.User_Name == "Admin" && BuiltInUserDirectory.CheckPassword("Admin", u.Password_Bytes, u.Salt_Bytes),
                            Groups = userGroups.OrderBy(g => g.Group_Name).Select(g => g.Group_Name).ToList()
                        };

            // The third, unlabeled 50-pixel column holds the delete button, and its modal
            // refreshes this same table on close through UpdateOnClose.
            var usersTable = new AhTable(new AhTableHeaderRow("Name", "Display Name", new AhTableHeaderCell { Width = 50 }))
            { ID = "tblUsers" };

            foreach (var u in items)
            {
                // The name opens the create/edit user page as a modal bound to this table, so
                // edits are reflected in the table.
                Element userLink = new A(CreateOrEditUserPage.BuildUrl(u.User_Name), u.User_Name).ToModalLink(usersTable);

                // The checks are ordered and mutually exclusive, so a row shows at most one
                // notice: a reserved pseudo-user name (error) wins over a reserved group name
                // (warning), which wins over the default-admin password warning. For example, a
                // user named "Admin" with password "Admin" gets only the password warning.
                if (ReservedUserNames.Contains(u.User_Name, StringComparer.OrdinalIgnoreCase))
                {
                    userLink = new InfoBlock(userLink)
                    {
                        BlockType = InfoBlockType.Error,
                        Title = "This user name is reserved for an internal pseudo-user. The hard-coded behavior of the internal user will take precedence."
                    };
                }
                else if (ReservedGroupNames.Contains(u.User_Name, StringComparer.OrdinalIgnoreCase))
                {
                    userLink = new InfoBlock(userLink)
                    {
                        BlockType = InfoBlockType.Warning,
                        Title = "This is a reserved group name. A user with this name may cause hard-to-diagnose issues."
                    };
                }
                else if (u.isDefaultAdmin)
                {
                    userLink = new InfoBlock(userLink)
                    {
                        BlockType = InfoBlockType.Warning,
                        Title = "Password is \"Admin\" - this is the default Admin account, and isn't secure at all."
                    };
                }
                else
                {
                    // Only an unflagged link gets the grey button styling; a flagged link keeps
                    // its plain look inside the InfoBlock.
                    userLink.Classes.AddRange(["button", "solid", "grey", "default-hovered", "user"]);
                }

                usersTable.AddRow(
                    new AhTableRow(
                        userLink,
                        u.Display_Name ?? "",
                        new ActionButtonContainer(
                            new SmallDeleteButton
                            {
                                Href = DeleteUserPage.BuildUrl(u.User_Name),
                                UpdateOnClose = usersTable,
                                ModalWidth = 350,
                                ModalHeight = 200,
                            }
                        )
                    )
                );
            }

            return usersTable;
        }

        private static AhTable CreateGroupsTable(IList<Privobex.ProGet.Data.Tables.Users> usersList, IList<UserGroups> groupsList)
        {
            // Groups come from DB.Users_GetGroups instead of the membership rows, so a group with
            // no members still gets a row, just with an empty Users list.
            var items = from g in DB.Users_GetGroups()
                        join u in groupsList on g.Group_Name equals u.Group_Name into groupUsers
                        orderby g.Group_Name
                        select new
                        {
                            g.Group_Name,
                            Users = groupUsers.OrderBy(u => u.User_Name).Select(u => u.User_Name).ToList()
                        };

            var groupsTable = new AhTable(
                new AhTableHeaderRow(
                    "Name",
                    new AhTableHeaderCell("Members") { Width = 350 },
                    new AhTableHeaderCell { Width = 50 }
                )
            )
            { ID = "tblGroups" };

            foreach (var g in items)
            {
                var nameCell = new AhTableCell(new InlineButtonContainer(new UserGroupButtonLink(g.Group_Name)) { Small = true });

                // These two checks are independent ifs, unlike the user table's else-if chain;
                // each adds its own info box under the group button in the same cell.
                if (ReservedGroupNames.Contains(g.Group_Name, StringComparer.OrdinalIgnoreCase))
                {
                    nameCell.Controls.Add(
                        InfoBox.Warning("This group name is reserved for an internal pseudo-group. The hard-coded behavior of the internal group will take precedence.")
                    );
                }

                if (ReservedUserNames.Contains(g.Group_Name, StringComparer.OrdinalIgnoreCase))
                {
                    nameCell.Controls.Add(
                        InfoBox.Error("This is a reserved user name. A group with this name may cause hard-to-diagnose issues.")
                    );
                }

                groupsTable.AddRow(
                    new AhTableRow(
                        nameCell,
                        new AhTableCell(
                            g.Users.Select(u =>
                            {
                                var link = new A(CreateOrEditUserPage.BuildUrl(u), u);
                                link.Classes.Add("button");
                                link.Classes.Add("solid");
                                link.Classes.Add("grey");
                                link.Classes.Add("default-hovered");
                                link.Classes.Add("user");
                                link.Style = "margin-right: 8px;";
                                return link.ToModalLink();
                            })
                        ),
                        new ActionButtonContainer(
                            new SmallDeleteButton
                            {
                                Href = DeleteGroupPage.BuildUrl(g.Group_Name),
                                UpdateOnClose = groupsTable,
                                ModalWidth = 350,
                                ModalHeight = 200,
                            }
                        )
                    )
                );
            }

            return groupsTable;
        }

        /// <summary>
        /// Users and memberships are fetched once here and shared by both tables, so the two
        /// columns are built from the same data.
        /// </summary>
        protected override void AddMainContent(IList<ISimpleControl> mainContent)
        {
            var users = DB.Users_GetUsers();
            var groups = DB.Users_GetUserGroups();

            mainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new P(
                        "Built-in User Sign-On disabled, which means users won't be able to log-in with these username/passwords. ",
                        "You can re-enable the Built-in Users Directory these on the ",
                        new A(ManageUserDirectoriesPage.BuildUrl(), "user directories page"),
                        "."
                    )
                )
                { Visible = !WebSecurity.BuiltInActive },
                new TwoColumnContainer(
                    new TitledContainer(
                        new TitledContainerHeading("Users", new ModalHyperLink(CreateOrEditUserPage.BuildUrl(), "create user") { RefreshOnClose = true }),
                        CreateUsersTable(users, groups)
                    ),
                    new TitledContainer(
                        new TitledContainerHeading("Groups", new ModalHyperLink(CreateOrEditGroupPage.BuildUrl(), "create group") { RefreshOnClose = true }),
                        CreateGroupsTable(users, groups)
                    )
                )
            );
        }

        /// <summary>
        /// Export and import open as modals from the page's top-right multi-button menu.
        /// </summary>
        protected override MultiButtonLink GetTopRightMultiButtonLink()
        {
            return new MultiButtonLink(
                new ModalHyperLink(ExportUsersAndGroupsPage.BuildUrl(false), "Export Users & Groups"),
                new ModalHyperLink(ImportUsersAndGroupsPage.BuildUrl(), "Import Users & Groups")
            );
        }
    }
}

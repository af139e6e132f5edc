/*
 * Lists the groups of one external user directory in a table, each with its members, warnings for
 * reserved names and a delete button, plus buttons to test privileges and create a group.
 * CreateGroupsTable reads the groups and the user–group links for the given directory id, joins
 * them by group name and renders one row per group. AddMainContent places that table on the page
 * using the UserDirectoryId from the base page. The edit, delete and create modals all name the
 * same table as their UpdateOnClose target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [CanonicalUrl("/administration/security/external/groups")]
    [PageTitle("External Groups - Security")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    internal sealed class ExternalGroupsPage : SecurityPageBase
    {
        /// <summary>
        /// Holds the names of the built-in Everyone and Authenticated groups; a stored group whose
        /// name matches one, ignoring case, gets an error box in its row.
        /// </summary>
        internal static IEnumerable<string> ReservedGroupNames { get; } = new[]
        {
            UserDirectory.EveryoneGroup.Name,
            UserDirectory.AuthenticatedGroup.Name
        };

        public static string BuildUrl(int? userDirectoryId) => BuildUrlBase<ExternalGroupsPage>(userDirectoryId);

        private static StyledTable CreateGroupsTable(int userDirectoryId)
        {
            var groups = DB.ExternalGroups_GetGroups(userDirectoryId);
            var userGroups = DB.ExternalUserGroups_GetUserGroups(userDirectoryId, null, null);

            // A group join, so a group with no members still appears with an empty Users list.
            // Groups sort by display name, falling back to the group name. Members sort by display
            // name, then email address, then user name, and that same value is what the link
            // shows, so a member with no display name but an email address is listed by that
            // address.
            var groupsWithUsers =
                from g in groups
                join ug in userGroups on g.ExternalGroup_Name equals ug.ExternalGroup_Name into userGroupsByGroupName
                orderby (g.ExternalGroup_Display_Name ?? g.ExternalGroup_Name)
                select new
                {
                    Group = g.ExternalGroup_Name,
                    Users = (from u in userGroupsByGroupName
                             let displayName = u.ExternalUser_Display_Name ?? u.ExternalUser_Email_Address ?? u.ExternalUser_Name
                             orderby displayName
                             select new { Name = u.ExternalUser_Name, DisplayName = displayName }).ToList()
                };

            var tblGroups = new StyledTable(
                new StyledTableHeaderRow("Name", new StyledTableHeaderCell("Members") { Width = 350 }, new StyledTableHeaderCell() { Width = 50 })
            )
            {
                // The fixed ID lets the modal links and delete buttons below name this table as
                // their UpdateOnClose target.
                ID = "tblGroups"
            };

            foreach (var g in groupsWithUsers)
            {
                var groupCell = new StyledTableCell(
                    new InlineButtonContainer(
                        new UserGroupButtonLink(g.Group)
                    )
                    {
                        Small = true
                    }
                );

                // Checks against UsersPage.ReservedUserNames ignoring case, so a group named in
                // any letter case gets the warning.
                if (UsersPage.ReservedUserNames.Contains(g.Group, StringComparer.OrdinalIgnoreCase))
                {
                    groupCell.Controls.Add(
                        InfoBox.Warning("This group name is reserved for an internal pseudo-group. The hard-coded behavior of the internal group will take precedence.")
                    );
                }

                if (ReservedGroupNames.Contains(g.Group, StringComparer.OrdinalIgnoreCase))
                {
                    groupCell.Controls.Add(
                        InfoBox.Error("This is a reserved user name. A group with this name may cause hard-to-diagnose issues.")
                    );
                }

                tblGroups.Rows.Add(
                    new StyledTableRow(
                        groupCell,
                        new InlineButtonContainer(g.Users.Count > 0 ? (ISimpleControl)AhControls.Interleave(
                            g.Users.Select(un => new ModalHyperLink(EditExternalUserPage.BuildUrl(userDirectoryId, un.Name), un.DisplayName) { UpdateOnClose = tblGroups }),
                            () => new LiteralHtml(", ")
                        ) : new I("none")) { Small = true },
                        new ActionButtonContainer(
                            new SmallDeleteButton { Href = DeleteExternalGroupPage.BuildUrl(userDirectoryId, g.Group), UpdateOnClose = tblGroups, ModalWidth = 350, ModalHeight = 200 }
                        )
                    )
                );
            }

            return tblGroups;
        }

        protected override void AddMainContent(ContentContainer mainContent)
        {
            var tblGroups = CreateGroupsTable(this.UserDirectoryId);

            // The Create Group button opens the group editor with a null group name, for a new
            // group.
            mainContent.Controls.Add(
                tblGroups,
                new ActionButtonContainer(
                    CreateTestPrivilegesButton(),
                    new OpenModalButtonLink(EditExternalGroupPage.BuildUrl(this.UserDirectoryId, null), "Create Group") { UpdateOnClose = tblGroups }
                )
            );
        }
    }
}

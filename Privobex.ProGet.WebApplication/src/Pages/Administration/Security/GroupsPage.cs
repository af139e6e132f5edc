/*
 * Lists security groups with their members when the page's user directory is the built-in one. For
 * any other directory it shows only a directory notice. CreateGroupsTable loads all users with
 * their group-membership rows and all groups, then group-joins them by name so groups without
 * members still get a row. Each row holds a group button with any reserved-name warnings, linked
 * member names, and a delete button. Every modal opened from the table, and the Create Group
 * modal, sets UpdateOnClose to tblGroups so the table refreshes after edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Security;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.Users;
using Privobex.ProGet.WebApplication.UI;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    [CanonicalUrl("/administration/security/groups")]
    [PageTitle("Users - Security")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    internal sealed class GroupsPage : SecurityPageBase
    {
        /// <summary>
        /// These are the names of the Everyone and Authenticated pseudo-groups, and they are
        /// compared case-insensitively below.
        /// </summary>
        internal static IEnumerable<string> ReservedGroupNames { get; } = 
            new[] { UserDirectory.EveryoneGroup.Name, UserDirectory.AuthenticatedGroup.Name };

        public static string BuildUrl(int? userDirectoryId)
        {
            return BuildUrlBase<GroupsPage>(userDirectoryId);
        }

        private static StyledTable CreateGroupsTable()
        {
            // Only users.UserGroups, the membership rows pairing user names with group names, is
            // used from this result.
            var users = DB.Users_GetUsers();
            var userGroups = users.UserGroups;

            // The join ... into is a group join, so a group with no membership rows still appears
            // with an empty groupUsers sequence.
            var allGroups =
                from g in DB.Users_GetGroups()
                join u in userGroups on g.Group_Name equals u.Group_Name into groupUsers
                orderby g.Group_Name
                select new { g, groupUsers };

            var tblGroups = new StyledTable(
                new StyledTableHeaderRow(
                    "Name",
                    new StyledTableHeaderCell("Members") { Width = 350 },
                    new StyledTableHeaderCell() { Width = 50 }
                )
            )
            {
                ID = "tblGroups"
            };

            // Member names are sorted and materialized with ToList so Count can be checked without
            // enumerating again.
            var rows =
                from a in allGroups
                orderby a.g.Group_Name
                select new { a.g.Group_Name, users = a.groupUsers.OrderBy(u => u.User_Name).Select(u => u.User_Name).ToList() };

            foreach (var group in rows)
            {
                var warnings = new StyledTableCell(
                    new InlineButtonContainer(
                        new UserGroupButtonLink(group.Group_Name)
                    )
                    { 
                        Small = true 
                    }
                );

                // A group name matching UsersPage.ReservedUserNames adds a warning box under the
                // group's button.
                if (UsersPage.ReservedUserNames.Contains(group.Group_Name, StringComparer.OrdinalIgnoreCase))
                    warnings.Controls.Add(InfoBox.Warning("This group name is reserved for an internal pseudo-group. The hard-coded behavior of the internal group will take precedence."));

                // A group name matching ReservedGroupNames adds an error box. A name in both lists
                // gets both boxes.
                if (ReservedGroupNames.Contains(group.Group_Name, StringComparer.OrdinalIgnoreCase))
                    warnings.Controls.Add(InfoBox.Error("This is a reserved user name. A group with this name may cause hard-to-diagnose issues."));

                // Members become modal links separated by ", ", or an italic "none" when there are
                // no members. The cast to object gives both branches of the conditional one type.
                tblGroups.Rows.Add(
                    new StyledTableRow(
                        warnings,
                        new InlineButtonContainer(
                            group.users.Count > 0
                                ? AhControls.Interleave(
                                    group.users.Select(un => new ModalHyperLink(ProGet.WebApplication.Pages.Administration.Security.Users.CreateOrEditUserPage.BuildUrl(un), un) { UpdateOnClose = tblGroups }),
                                    () => new LiteralHtml(", ")
                                )
                                : (object)new I("none")
                        )
                        { 
                            Small = true 
                        },
                        new ActionButtonContainer(
                            new SmallDeleteButton(null)
                            {
                                Href = ProGet.WebApplication.Pages.Administration.Security.Users.DeleteGroupPage.BuildUrl(group.Group_Name),
                                UpdateOnClose = tblGroups,
                                ModalWidth = 350,
                                ModalHeight = 200
                            }
                        )
                    )
                );
            }

            return tblGroups;
        }

        protected override void AddMainContent(ContentContainer mainContent)
        {
            // Groups are listed and editable here only for BuiltInUserDirectory.
            if (this.UserDirectory is BuiltInUserDirectory)
            {
                var tblGroups = CreateGroupsTable();
                mainContent.Controls.Add(
                    tblGroups,
                    new ActionButtonContainer(
                        this.CreateTestPrivilegesButton(),
                        new ButtonLinks.OpenModalButtonLink(CreateOrEditGroupPage.BuildUrl(null), "Create Group") { UpdateOnClose = tblGroups }
                    )
                );
            }
            else
            {
                // Other directories get a notice built from the directory's runtime type, plus the
                // test-privileges button.
                mainContent.Controls.Add(
                    this.CreateDirectoryNotice(this.UserDirectory.GetType()),
                    new ActionButtonContainer(
                        this.CreateTestPrivilegesButton()
                    )
                );
            }
        }

        protected override void AddSideBySideResources()
        {
            // Adds the stylesheet for this page.
            this.IncludeClientResource(new StylesheetResource("/pages/administration/security/groupspage.cs.css"));
        }
    }
}

/*
 * Renders an administration page that lists each security role (task) with the principals granted
 * or denied it, split by feed or feed-group scope. AddMainContent loads all roles and all
 * privileges once, groups each role's privileges by scope, and builds a table with one row per
 * scope; the role name cell spans those rows. Each principal appears as a styled badge whose
 * delete button calls RemovePrivilege, which removes the privilege, clears the web security cache
 * and reloads the table. A warning box appears when the Anonymous principal holds an Administer
 * privilege; otherwise an informational box is shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.Privileges;
using Privobex.ProGet.Web.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    [CanonicalUrl("/administration/security/tasks")]
    [PageTitle(PageTitle)]
    [SecuredTaskRequired(ProGetSecuredTask.Operations_ManageSecurity)]
    internal sealed class TasksPage : SecurityPageBase
    {
        public const string PageTitle = "Tasks / Permissions";
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<TasksPage>();
        protected override void AddMainContent(IList<ISimpleControl> mainContent)
        {
            var roles = DB.Security_GetRoles();

            // Every privilege is fetched in one call and filtered per role in memory, so the
            // database is queried twice in total rather than once per role.
            var allPrivileges = DB.Security_GetPrivileges();
            var rolesWithPrivileges = roles.Select(role =>
            {
                // The grouping key is the feed name, or the feed group name when no feed is set.
                // When both are null the key is null, which the table renders as "all feeds". For
                // example, privileges on feed A, feed B and no feed form three groups.
                var groupedPrivs = allPrivileges
                    .Where(p => p.Role_Id == role.Role_Id)
                    .GroupBy(p => p.Feed_Name ?? p.FeedGroup_Name)
                    .Select(scopedPrivs => scopedPrivs);

                return (
                    role,
                    rolePrivs: groupedPrivs
                );
            }).Select(a => (
                roleId: a.role.Role_Id,
                allowFeedScopes: a.role.FeedScopable_Indicator,
                roleName: a.role.Role_Name ?? $"(ID={a.role.Role_Id})",
                a.rolePrivs
            ));

            // The first privilege pairing the Administer role with the Anonymous principal is
            // taken. Its id is null when there is none, and that null decides which of the two
            // info boxes is visible.
            var openPrivilegeId = allPrivileges
                .FirstOrDefault(p => p.Role_Name == "Administer" && p.Principal_Name == "Anonymous")?.Privilege_Id;

            // The table is passed as updateOnClose, so deleting one badge reloads only the table
            // and not the whole page.
            static Element createPrivilegeControl(Element updateOnClose, Privileges_Extended privilege)
            {
                var group = new Span(privilege.Principal_Name, new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int>(RemovePrivilege, privilege.Privilege_Id))
                {
                    UpdateOnClose = updateOnClose
                });

                // Principals with type code "U" get the grey "user" style; every other type code
                // gets the purple "group" style.
                if (privilege.PrincipalType_Code == "U")
                {
                    group.Classes.AddRange("button", "solid", "grey", "default-hovered", "user");
                }
                else
                {
                    group.Classes.AddRange("button", "solid", "purple", "default-hovered", "group");
                }

                // Type code "D" marks a restriction, matching the "D" used for the add restriction
                // link below. The extra "deny" class distinguishes it from a grant.
                if (privilege.PrivilegeType_Code == "D")
                {
                    group.Classes.Add("deny");
                }

                return group;
            }


            var table = new AhTable(new AhTableHeaderRow("Name", "Scope", "Users & Groups")) { Classes = { "tasks-table" } };
            foreach (var role in rolesWithPrivileges)
            {
                var scopes = role.rolePrivs.ToList();
                // A role that cannot be feed-scoped but has more than one scope group is flattened
                // into a single group keyed "n/a", so it renders as one row. For example, three
                // groups become one group, and its scope cell reads "n/a". A single group keeps
                // its own key.
                if (!role.allowFeedScopes && scopes.Count > 1)
                    scopes = scopes.SelectMany(s => s).GroupBy(s => "n/a").ToList();

                var roleNameCell = new AhTableCell(role.roleName);
                // A role with no privileges gets one row whose message cell spans the Scope and
                // Users & Groups columns, and no scope rows are built for it.
                if (scopes.Count == 0)
                {
                    table.AddRow(new AhTableRow(
                        roleNameCell,
                        new AhTableCell(new I("No principals have permissions or restrictions for this task.")) { ColumnSpan = 2, Class = "sep" }
                    ));
                    continue;
                }
                else if (scopes.Count > 1)
                {
                    // The rowspan lets the role name cell, which is added only to the first scope
                    // row, cover all of that role's scope rows.
                    roleNameCell.Attributes.Add("rowspan", scopes.Count.ToString());
                }

                var first = true;
                foreach (var scopedPrivs in scopes)
                {
                    var row = new AhTableRow();
                    table.AddRow(row);

                    if (first)
                    {
                        row.Controls.Add(roleNameCell);
                        first = false;
                    }


                    
                    if (string.IsNullOrEmpty(scopedPrivs.Key))
                    {
                        row.Controls.Add(new AhTableCell(new I("all feeds")));
                    }
                    else
                    {
                        row.Controls.Add(new AhTableCell(scopedPrivs.Key));
                    }
                    var controlsContainerCell = new InlineButtonContainer() { Small = true };
                    row.Controls.Add(new AhTableCell(controlsContainerCell));
                   
                    // Badges are sorted by principal type code and then by name, so users and
                    // groups are listed in separate blocks.
                    var groups = scopedPrivs
                        .OrderBy(p => p.PrincipalType_Code)
                        .ThenBy(p => p.Principal_Name);

                    foreach (var group in groups)
                    {
                        controlsContainerCell.Controls.Add(createPrivilegeControl(table, group));
                    }

                }
            }
                 
            // When no anonymous Administer privilege exists, the remove button's id falls back to
            // 0, but the box holding it is hidden. RefreshOnClose reloads the whole page because
            // both info boxes depend on openPrivilegeId. The add links pass "G" for a grant and
            // "D" for a restriction, and they reload the table when closed.
            mainContent.Add(
                new InfoBox(
                    new P(
                        new B("The Anonymous user has been granted Administer access."), "  While this is the default, \"out of the box\" configuration for on-premise installations of ProGet, this is intended for demonstration purposes only", " and you should adjust the below configuration to properly secure your instance." ),
                    new ActionButtonContainer(
                        new ActionButtonLink(
                            ActionHandlerDirective.CreateAsync<int>(RemovePrivilege, openPrivilegeId.GetValueOrDefault()),
                            "Remove Anonymous Access"
                        ) { RefreshOnClose = true }
                    )
                ) { Visible = openPrivilegeId.HasValue, BoxType = InfoBoxType.Error },

                new InfoBox(
                    new H2("Need More Granular Tasks/Permissions?"),
                    new P("The built-in security tasks are a good starting point, but as you expand ProGet within your organization, you can customize these by hovering over the \"Test Privileges\" drop-down button then clicking \"Customize Tasks\". ")
                ) { Visible = !openPrivilegeId.HasValue, BoxType = InfoBoxType.Information },

                new TitledContainer(
                    new TitledContainerHeading(
                        PageTitle,
                        new ModalHyperLink(AddPrivilegePage.BuildUrl("G"), "add permission") { UpdateOnClose = table },
                        " | ",
                        new ModalHyperLink(AddPrivilegePage.BuildUrl("D"), "add restriction") { UpdateOnClose = table }
                    ),
                    table
                )
            );
        }
        protected override MultiButtonLink GetTopRightMultiButtonLink()
        {
            return new MultiButtonLink(

                new A(EffectivePrivilegesPage.BuildUrl(null), "Test Privileges").ToModalLink(),
                new ActionHyperLink(ActionHandlerDirective.Create(ClearUserCache), "Clear Cache") { RefreshOnClose = true },

                new A(RolesOverviewPage.BuildUrl(), "Customize Tasks"),

                new ModalHyperLink(ExportPrivilegesPage.BuildUrl(null), "Export Tasks"),
                new ModalHyperLink(ImportPrivilegesPage.BuildUrl(), "Import Tasks")
            );
        }

        /// <summary>
        /// Clears the cached security data so that privilege changes take effect. The Clear Cache
        /// link refreshes the page afterward.
        /// </summary>
        [AjaxMethod]
        public static void ClearUserCache() => WebSecurity.ClearCache();
        /// <summary>
        /// The cache is cleared only after the removal has been awaited, so cached permissions
        /// cannot keep the removed privilege.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.Operations_ManageSecurity)]
        private static async Task RemovePrivilege(int privilegeId)
        {
            await DB.Security_RemovePrivilegeAsync(privilegeId);
            WebSecurity.ClearCache();
        }

        /// <summary>
        /// Loads the stylesheet for the tasks table and the principal badge classes used above.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/administration/security/taskspage.cs.css"));
        }
     
    }
}

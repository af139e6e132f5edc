/*
 * Renders a security page that lists every role (task) with the principals granted or denied it,
 * split by feed scope. AddMainContent loads all roles and all privileges once, then groups each
 * role's privileges in memory by feed name, falling back to feed group name. It emits one table
 * row per scope, with the role's name cell spanning those rows. Each principal is a button whose
 * delete action calls RemovePrivilege, which removes the privilege, clears the security cache and
 * then refreshes the table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.Privileges;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    [Privobex.Web.PageFree.CanonicalUrl("/administration/security/tasks61")]
    [Privobex.Web.PageFree.PageTitle("Tasks / Permissions")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    internal sealed class TasksPage61 : SecurityPageBase61
    {
        public const string PageTitle = "Tasks / Permissions";
        public static string BuildUrl()
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<TasksPage61>();
        }
        protected override void AddMainContent(IList<Privobex.Web.Controls.ISimpleControl> mainContent)
        {
            var roles = DB.Security_GetRoles().Roles;
            var allPrivileges = DB.Security_GetPrivileges();

            // Deferred query that is enumerated once in the loop below. A null group key means the
            // privilege has neither a feed nor a feed group, and it is later shown as "all feeds".
            var rolePrivsList =
                from role in roles
                let rolePrivs =
                    from p in allPrivileges
                    where p.Role_Id == role.Role_Id
                    group p by p.Feed_Name ?? p.FeedGroup_Name into scopedPrivs
                    select scopedPrivs
                select new
                {
                    Id = role.Role_Id,
                    Scopable = role.FeedScopable_Indicator,
                    Name = role.Role_Name ?? "(ID=" + role.Role_Id + ")",
                    Scopes = rolePrivs
                };
            // Holds the id of the first Administer privilege held by the principal named
            // Anonymous, or null when there is none. Null hides the warning box below.
            var anonymousAdminPrivileges = allPrivileges.FirstOrDefault(p => p.Role_Name == "Administer" && p.Principal_Name == "Anonymous")?.Privilege_Id;

            // Passing the table as updateOnClose means deleting a principal refreshes only the
            // table, not the whole page.
            Element createPrivilegeControl(Element updateOnClose, Privileges_Extended privilege)
            {
                var privLink = new Span(privilege.Principal_Name, new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int>(RemovePrivilege, privilege.Privilege_Id)) { UpdateOnClose = updateOnClose });
                // Code "U" gets the grey user styling, and every other principal type code gets
                // the purple group styling.
                if (privilege.PrincipalType_Code == "U")
                    privLink.Classes.AddRange(new[] { "button", "solid", "grey", "default-hovered", "user" });
                else
                    privLink.Classes.AddRange(new[] { "button", "solid", "purple", "default-hovered", "group" });

                // "D" marks a restriction rather than a grant. It matches the "D" passed to the
                // "add restriction" link.
                if (privilege.PrivilegeType_Code == "D")
                    privLink.Classes.Add("deny");

                return privLink;
            }

            var table =
                new AhTable(
                    new AhTableHeaderRow("Name", "Scope", "Users & Groups")
                );
            table.Classes.Add("tasks-table");
            foreach (var role in rolePrivsList)
            {
                var scopeGroups = role.Scopes.ToList();
                // For example, a non-scopable role with one unscoped privilege and one privilege
                // on feed A collapses into a single group. Its key "n/a" is non-empty, so it is
                // labelled "n/a" rather than "all feeds".
                if (!role.Scopable && scopeGroups.Count > 1)
                {
                    // Group no feed restrictions into the same scope, if there are feed restrictions on one feed, grouping them under n/a scope without this step could result in fully accessible tasks
                    scopeGroups = scopeGroups.SelectMany(s => s).GroupBy(s => "n/a")
                        .ToList();
                }
                var nameCell = new AhTableCell(role.Name);
                // A role with no privileges still gets exactly one row, with the message spanning
                // the Scope and Users & Groups columns.
                if (scopeGroups.Count == 0)
                {
                    table.AddRow(
                        new AhTableRow(
                            nameCell,
                            new AhTableCell(new I("No principals have permissions or restrictions for this task.")) { ColumnSpan = 2, Class = "sep" }
                        )
                    );
                    continue;
                }

                // The name cell is added only to the first scope row, so later rows carry just two
                // cells and rely on this rowspan to stay aligned.
                if (scopeGroups.Count > 1) nameCell.Attributes.Add("rowspan", scopeGroups.Count.ToString());

                var firstScope = true;
                foreach (var scopedPrivs in scopeGroups)
                {
                    var tr = new AhTableRow();
                    table.AddRow(tr);

                    if (firstScope)
                    {
                        tr.Controls.Add(nameCell);
                        firstScope = false;
                    }

                    // An empty or null key comes from privileges with neither feed nor feed group.
                    if (string.IsNullOrEmpty(scopedPrivs.Key))
                        tr.Controls.Add(new AhTableCell(new I("all feeds")));
                    else
                        tr.Controls.Add(new AhTableCell(scopedPrivs.Key));

                    var buttonContainer = new InlineButtonContainer { Small = true };
                    tr.Controls.Add(
                        new AhTableCell(buttonContainer)
                    );
                    // Sorting by type code before name lists group principals ("G") ahead of users
                    // ("U"), each group sorted alphabetically.
                    foreach (var privilege in scopedPrivs.OrderBy(p => p.PrincipalType_Code).ThenBy(p => p.Principal_Name))
                    {
                        buttonContainer.Controls.Add(createPrivilegeControl(table, privilege));
                    }
                }
            }

            // The warning box's remove button uses the id found earlier. It is only visible when
            // that id is non-null, and RefreshOnClose reloads the page so the box disappears after
            // removal.
            mainContent.Add(
                new InfoBox(
                    new P(new B("The Anonymous user has been granted Administer access."), "  While this is the default, \"out of the box\" configuration for on-premise installations of ProGet, this is intended for demonstration purposes only", " and you should adjust the below configuration to properly secure your instance."),
                    new ActionButtonContainer(
                        new ActionButtonLink(ActionHandlerDirective.CreateAsync<int>(RemovePrivilege, anonymousAdminPrivileges.GetValueOrDefault()), "Remove Anonymous Access") { RefreshOnClose = true }
                    )
                )
                {
                    Visible = anonymousAdminPrivileges != null,
                    BoxType = InfoBoxType.Warning
                },
                new TitledContainer(
                    new TitledContainerHeading(
                        PageTitle,
                        new ModalHyperLink(AddPrivilegePage61.BuildUrl("G"), "add permission")
                        {
                            UpdateOnClose = table
                        },
                        " | ",
                        new ModalHyperLink(AddPrivilegePage61.BuildUrl("D"), "add restriction")
                        {
                            UpdateOnClose = table
                        }
                    ),
                    table
                )
            );
        }

        protected override MultiButtonLink GetTopRightMultiButtonLink()
        {
            // Top-right menu linking to the privilege tester, cache clearing, role customization,
            // and privilege export and import.
            return new MultiButtonLink(
                AhControls.ToModalLink(new A(EffectivePrivilegesPage61.BuildUrl(), "Test Privileges")),
                new ActionHyperLink(ActionHandlerDirective.Create(ClearUserCache), "Clear Cache") { RefreshOnClose = true },
                new A(RolesOverviewPage.BuildUrl(), "Customize Tasks"),
                new ModalHyperLink(ExportPrivilegesPage.BuildUrl(null), "Export Tasks"),
                new ModalHyperLink(ImportPrivilegesPage.BuildUrl(null), "Import Tasks")
            );
        }
        /// <summary>
        /// Drops cached security data so that privilege changes made elsewhere take effect. The
        /// "Clear Cache" link reloads the page afterwards.
        /// </summary>
        [AjaxMethod]
        public static void ClearUserCache()
        {
            WebSecurity.ClearCache();
        }

        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
        private static async Task RemovePrivilege(int privilegeId)
        {
            // The cache is cleared only after the removal completes. Clearing it earlier could let
            // a cached privilege check keep the removed entry.
            await DB.Security_RemovePrivilegeAsync(privilegeId);
            WebSecurity.ClearCache();
        }

        protected override void AddSideBySideResources()
        {
            // Attaches this page's stylesheet, which is loaded as a client resource next to the
            // page.
            IncludeClientResource(new StylesheetResource("/pages/administration/security/taskspage61.cs.css"));
        }
    }
}

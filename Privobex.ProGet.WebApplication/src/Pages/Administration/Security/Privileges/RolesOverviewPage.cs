/*
 * Builds an admin page that lists every role as a "Task" row with an edit link, a summary and a
 * delete icon, followed by a row holding an Add button. Roles and their role tasks are grouped per
 * role, with rows sorted by role name and each role's task names sorted alphabetically. The edit
 * and delete links open modal pages keyed by Role_Id, while the Add button passes null to the same
 * edit page instead of an id. Access requires the admin-pages secured task.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Privileges
{
    [PageTitle("Customize Tasks")]
    [SecuredTaskRequired(ProGetSecuredTask.AccessAdminPages)]
    [CanonicalUrl("/administration/security/customize-tasks")]
    internal sealed class RolesOverviewPage : ProGetSimplePage
    {
        /// <summary>
        /// The page takes no query-string arguments, so the URL carries nothing beyond the page
        /// itself.
        /// </summary>
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<RolesOverviewPage>();
        }

        protected override void CreateChildControls()
        {
            // The third header column is a narrow 75-pixel cell with no title, which holds the
            // right-aligned delete icon of each row.
            var table = new StyledTable(
                new StyledTableHeaderRow(
                    "Task",
                    "Authorized Tasks",
                    new StyledTableHeaderCell { Width = CssUnit.Pixels(75) }
                )
            );

            // Roles and role tasks are loaded with two queries and matched in memory by Role_Id.
            var roles = DB.Security_GetRoles();
            var allRoleTasks = DB.Security_GetRoleTasks();

            // The group join keeps roles with no tasks, giving them an empty Tasks list rather
            // than dropping them from the table.
            var items =
                from r in roles
                join t in allRoleTasks on r.Role_Id equals t.Role_Id into roleTasks
                let Tasks =
                (
                    from t in roleTasks
                    orderby t.Task_Name
                    select t.Task_Name
                ).ToList()
                orderby r.Role_Name
                select new
                {
                    // Role_Id is carried only to build the edit and delete URLs for the row.
                    r.Role_Id,
                    r.Role_Name,
                    r.Role_Description,
                    Tasks
                };

            foreach (var role in items)
            {
                // The second cell prefers the description and otherwise falls back to the joined
                // task names, for example tasks "Add" and "View" show as "Add, View"; a role with
                // neither shows an empty join.
                table.Rows.Add(
                    new StyledTableRow(
                        new ModalHyperLink(CreateOrEditRolePage.BuildUrl(role.Role_Id), role.Role_Name),
                        AH.CoalesceString(role.Role_Description, string.Join(", ", role.Tasks)),
                        new SimpleHtml.Div(new ModalHyperLink { Href = DeleteRolePage.BuildUrl(role.Role_Id), Class = "icon delete" }) { Style = "text-align: right;" }
                    )
                );
            }

            // The Add row is appended after the loop, so it stays last and still appears when
            // there are no roles.
            table.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new ButtonLinks.OpenModalButtonLink
                            {
                                InnerText = "Add Task",
                                Href = CreateOrEditRolePage.BuildUrl(null)
                            }
                        )
                    )
                    {
                        // Spans all three header columns so the Add button fills the full table
                        // width.
                        ColumnSpan = 3
                    }
                )
            );

            // The breadcrumb leads back to the administration overview and the tasks page, and the
            // advisory info box sits above the table.
            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb
                        {
                            { "Administration", AdministrationOverviewPage.BuildUrl() },
                            { "Security Tasks / Permissions", TasksPage.BuildUrl() }
                        },
                        new H1(Title)
                    )
                ),
                new ContentContainer(
                    InfoBox.Info(
                        new H2("Custom Tasks are an Advanced Feature"),
                        new P(["To learn more, see the ", PrivobexDocsLink.SecurityCustomTasks("Creating and Customizing Tasks", null), " documentation"])
                    ),
                    table
                )
            );
        }
    }
}

/*
 * Lists every user directory with counts of its user-level and group-level privileges, and links
 * each one to its edit modal and its task page. A delete button appears only for directories that
 * CanDeleteDirectory allows, and DeleteDirectory repeats that check before deleting. Privilege
 * counts come from one privilege query per directory, grouped by principal type code.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using CreateOrEditUserDirectoryPage = Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories.CreateOrEditUserDirectoryPage;
using System.Collections.Generic;
using Privobex.Web.Handlers;
using Privobex.ProGet.Extensibility.UserDirectories;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(SecuredTask.ManageSecurity)]
    [PageTitle("Manage User Directories")]
    [CanonicalUrl("/administration/security/manage-directories")]
    internal sealed class ManageUserDirectoriesPage : ProGetSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManageUserDirectoriesPage>();

        protected override void CreateChildControls()
        {
            var summaryTable = new StyledTable(new StyledTableHeaderRow("Directory", "Privileges Defined", ""))
            {
                ID = "tblUserDirectories"
            };

            // One table row is built per directory returned, so an empty result leaves only the
            // header row.
            var directories = DB.UserDirectories_GetDirectories();

            foreach (var directory in directories)
            {
                // Whatever Create throws is swallowed and its result is discarded, so the row for
                // this directory is still added either way.
                try
                {
                    UserDirectoryBase.Create(directory);
                }
                catch
                {
                }

                // Counts privileges per principal type code. For example, codes U, U, G give {U:
                // 2, G: 1} and the link text "2 user-level / 1 group-level".
                var privCounts = DB.Security_GetPrivileges(directory.UserDirectory_Id, null)
                    .GroupBy(p => p.PrincipalType_Code)
                    .ToDictionary(g => g.Key, g => g.Count());
                // GetValueOrDefault yields 0 when a directory has no privileges of that type.
                var usersCount = privCounts.GetValueOrDefault("U");
                var groupsCount = privCounts.GetValueOrDefault("G");
                // RefreshOnClose on the delete button reloads the list after a deletion, and
                // UpdateOnClose on the add button does the same after adding.
                summaryTable.Rows.Add(
                    new StyledTableRow(
                        new ModalHyperLink(CreateOrEditUserDirectoryPage.BuildUrl(directory.UserDirectory_Id), directory.UserDirectory_Name),
                        new A(TasksPage.BuildUrl(directory.UserDirectory_Id), $"{usersCount} user-level / {groupsCount} group-level"),
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteDirectory, directory.UserDirectory_Id))
                        {
                            Visible = CanDeleteDirectory(directory.UserDirectory_Id),
                            ConfirmationMessage = "Are you sure you want to delete this directory? It cannot be undone.",
                            RefreshOnClose = true
                        }
                    )
                );
            }

            this.MainContent.Add(
                new SimpleAdministrationBanner("Manage User Directories"),
                new ContentContainer(
                    InfoBox.Warning(
                        new B("This page is intended for advanced users only. "),
                        "Configuring a user directory incorrectly may result in users (including you) being unable to log-in or use the software."
                    ),
                    summaryTable,
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(Credentials.CredentialsOverviewPage.BuildUrl("UsernamePassword"), "AD Credentials")
                            {
                                Class = "button solid grey"
                            }
                        ),
                        new OpenModalButtonLink(SelectNewUserDirectoryTypePage.BuildUrl(), "Add User Directory")
                        {
                            UpdateOnClose = summaryTable,
                        }
                    )
                )
            );
        }

        /// <summary>
        /// Blocks deletion of ids 1, 2 and 3 and of whatever ProGetConfig.Web.UserDirectoryId holds
        /// at call time. With that setting at 5, ids 1, 2, 3 and 5 are refused and 4 is allowed.
        /// </summary>
        private static bool CanDeleteDirectory(int id)
        {
            var builtInProviders = new[]
            {
                1,
                2,
                3,
                ProGetConfig.Web.UserDirectoryId
            };

            return !builtInProviders.Contains(id);
        }

        /// <summary>
        /// The check is repeated here, not left to the hidden button, so a request for a protected
        /// id does nothing.
        /// </summary>
        [AjaxMethod]
        private static void DeleteDirectory(int id)
        {
            if (CanDeleteDirectory(id))
                DB.UserDirectories_DeleteDirectory(id);
        }
    }
}

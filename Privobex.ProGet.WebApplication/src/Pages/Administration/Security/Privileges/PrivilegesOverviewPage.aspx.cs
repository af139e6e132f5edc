/*
 * Renders the admin page that lists privileges for one user directory and lets an administrator
 * delete them. CreateChildControls builds a breadcrumb, a heading and a Knockout container. That
 * container's script receives the first data set, the URLs for reloading data and for adding and
 * deleting privileges, and the directory list. GetData joins privileges to roles and groups them
 * for display. DeletePrivilege guards the configured directory's last global privilege, removes
 * the privilege, clears the cached user context and returns fresh data for the client to redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources.PrivobexLibCR;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Privileges
{
    [CanonicalUrl("/administration/security/privileges")]
    [SecuredTaskRequired(SecuredTask.Admin_Configure)]
    [PageTitle("Manage Privileges")]
    internal sealed class PrivilegesOverviewPage : ProGetPageBase
    {
        /// <summary>
        /// When this is absent from the query string, the page uses WebAppConfig.UserDirectoryId
        /// both for the initial data and as the directory the client script works with.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? DirectoryId { get; set; }

        /// <summary>
        /// The pair is named like the optional DirectoryId query-string property, so the built link
        /// opens the page on that directory.
        /// </summary>
        public static string BuildUrl(int? directoryId = null)
        {
            return BuildBaseUrl<PrivilegesOverviewPage>(
                new KeyValuePair<string, object>("DirectoryId", directoryId)
            );
        }

        protected override void CreateChildControls()
        {
            // The results are materialized once here, and the Directories argument below then
            // orders them by id for the client's directory choice.
            var directories = StoredProcs.UserDirectories_GetDirectories().Enumerate().ToList();

            MainContent.Add(
                new Breadcrumb(
                    new Tuple<string, string>("Administration", AdministrationOverviewPage.BuildUrl()),
                    new Tuple<string, string>("Manage Privileges", string.Empty)
                ),
                new PageHeading
                {
                    Title = this.Title,
                    Description = "Assign privileges to groups or specific users of this instance of ProGet."
                },
                new KnockoutContainer<PrivilegesOverviewPage>
                {
                    EntryPoint = "PgPrivilegesOverviewPage.Init",
                    InputArguments = new
                    {
                        InitialData = GetData(this.DirectoryId ?? WebAppConfig.UserDirectoryId),
                        DirectoryId = this.DirectoryId ?? WebAppConfig.UserDirectoryId,
                        UrlGetData = DynamicHttpHandling.GetJavascriptDataUrl<int, object>(GetData),
                        UrlAddPrivilege = typeof(AddPrivilegePage).GetCustomAttribute<CanonicalUrlAttribute>().CanonicalUrl,
                        UrlDeletePrivilege = DynamicHttpHandling.GetJavascriptDataUrl<int, int, object>(DeletePrivilege),
                        Directories = from r in directories orderby r.UserDirectory_Id select new { id = r.UserDirectory_Id, name = r.UserDirectory_Name }
                    },
                    AdditionalDependencies =
                    {
                        inedojq.inedojq_frameddialog,
                        ClientResources.dp_util_js
                    }
                }
            );
        }

        [SecuredTaskRequired(SecuredTask.Admin_Configure)]
        [AjaxMethod]
        private static object GetData(int directoryId)
        {
            var privileges = StoredProcs.Security_GetPrivileges(directoryId, null).Enumerate().ToList();
            var roles = StoredProcs.Security_GetRoles().Execute();

            // The inner join drops privileges whose Role_Id is not in the roles result. Privileges
            // that share a principal and role label become one row, so two feed grants to the same
            // user under one role show as one entry with two items.
            var grouped =
                from p in privileges
                join r in roles.Roles on p.Role_Id equals r.Role_Id
                join t in roles.RoleTasks_Extended on r.Role_Id equals t.Role_Id into roleTasks
                let roleName = r.Role_Name ?? string.Join(", ", roleTasks.Select(t => t.Task_Name))
                group p by new { p.Principal_Name, roleName } into g
                orderby g.Key.Principal_Name, g.Key.roleName
                select new
                {
                    // Items in each row sort by type code, then feed-specific privileges before
                    // ones with no feed, then by feed name.
                    principalName = g.Key.Principal_Name,
                    roleName = g.Key.roleName,
                    privileges =
                        from s in g
                        orderby s.PrivilegeType_Code, s.Feed_Id != null descending, s.Feed_Name
                        select new
                        {
                            id = s.Privilege_Id,
                            name = s.Feed_Name,
                            type = s.PrivilegeType_Code
                        }
                };

            return grouped;
        }

        [SecuredTaskRequired(SecuredTask.Admin_Configure)]
        [AjaxMethod]
        private static object DeletePrivilege(int privilegeId, int directoryId)
        {
            // Only the configured directory is guarded. If no other privilege with type code G
            // remains, the call throws before anything is removed.
            if (WebAppConfig.UserDirectoryId == directoryId)
            {
                var hasMoreGlobalPrivileges = StoredProcs.Security_GetPrivileges(directoryId, null)
                    .Enumerate()
                    .Any(p => p.Privilege_Id != privilegeId && p.PrivilegeType_Code == "G");

                if (!hasMoreGlobalPrivileges)
                    throw new InvalidOperationException("Cannot delete only privilege of current directory.");
            }

            StoredProcs.Security_RemovePrivilege(privilegeId).Execute();
            // The cached user context is cleared so the removal takes effect, and the refreshed
            // list for the same directory is returned.
            WebUserContext.ClearCache();
            return GetData(directoryId);
        }
    }
}

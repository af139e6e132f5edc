/*
 * Shows users and groups side by side, each listing its memberships, with edit and delete links.
 * GetData builds both lists from one database context: a user query that also returns user-group
 * links, and a group query. The page embeds one GetData result as initial Data and also passes its
 * data URL, so the client can fetch the same shape again later.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Users
{
    [SecuredTaskRequired(SecuredTask.ManageSecurity)]
    [CanonicalUrl("/administration/security/users-old")]
    [PageTitle("Manage Users & Groups")]
    internal sealed class UsersOverviewPage : ProGetSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UsersOverviewPage>();

        protected override void CreateChildControls()
        {
            // Data is computed while the page renders, so the first view needs no extra request;
            // GetUsersUrl serves the same object on later calls.
            this.MainContent.Add(
                new SimpleAdministrationBanner("Manage Users & Groups"),
                new ContentContainer(
                    new KnockoutContainer(this)
                    {
                        EntryPoint = "UsersOverviewPage.Init",
                        InputArguments = new
                        {
                            GetUsersUrl = DynamicHttpHandling.GetJavascriptDataUrl((Func<object>)GetData),
                            EditUserUrl = CreateOrEditUserPage.BuildUrl(),
                            EditGroupUrl = CreateOrEditGroupPage.BuildUrl(),
                            Data = GetData()
                        },
                        AdditionalDependencies =
                        {
                            ClientResources.dp_util_js
                        }
                    }
                )
            );
        }

        /// <summary>
        /// The attribute repeats the page's ManageSecurity requirement on the data endpoint as
        /// well.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(SecuredTask.ManageSecurity)]
        private static object GetData()
        {
            using (var db = new ProGet.Data.DB.Context())
            {
                // The user-group links come from the user query and are reused to fill both the
                // user list and the group list.
                var result        = db.Users_GetUsers();
                var users         = result.Users;
                var relationships = result.UserGroups;
                var groups        = db.Users_GetGroups();

                // GroupJoin keeps users and groups that have no links, giving them empty lists.
                // Example: links (alice, dev), (alice, ops), (bob, dev) give alice [dev, ops], bob
                // [dev] and a linkless carol [], and give dev [alice, bob]. Linked names are
                // HTML-encoded before being sent.
                return new
                {
                    users = users
                        .GroupJoin(
                            relationships,
                            u => u.User_Name,
                            g => g.User_Name,
                            (u, g) => new { u, g })
                        .OrderBy(a => a.u.User_Name)
                        .Select(
                            a => new
                            {
                                name         = a.u.User_Name,
                                displayName  = a.u.Display_Name,
                                groups       = a.g.OrderBy(g => g.Group_Name).Select(g => HttpUtility.HtmlEncode(g.Group_Name)),
                                editUrl      = CreateOrEditUserPage.BuildUrl(a.u.User_Name),
                                deleteUrl    = DeleteUserPage.BuildUrl(a.u.User_Name)
                            }
                        ),
                    groups = groups
                        .GroupJoin(
                            relationships,
                            g => g.Group_Name,
                            u => u.Group_Name,
                            (g, u) => new { g, u })
                        .OrderBy(a => a.g.Group_Name)
                        .Select(
                            a => new
                            {
                                name      = a.g.Group_Name,
                                users     = a.u.OrderBy(u => u.User_Name).Select(u => HttpUtility.HtmlEncode(u.User_Name)),
                                editUrl   = CreateOrEditGroupPage.BuildUrl(a.g.Group_Name),
                                deleteUrl = DeleteGroupPage.BuildUrl(a.g.Group_Name)
                            }
                        )
                };
            }
        }
    }
}

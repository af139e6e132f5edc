/*
 * Shows a modal where an administrator picks a principal (a specific user, a specific group,
 * Everyone, Authenticated or Anonymous) and optionally a feed, then lists the privileges that
 * TaskChecker reports as effective for that choice. The selectors are built first. The View
 * Privileges postback handler reads their selected values and turns the choice into a user object.
 * It calls GetEffectivePrivileges with the parsed feed value and writes either a sorted list or a
 * no-privileges message into ctlContainer. Only callers holding the ManageSecurity task reach the
 * page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    [CanonicalUrl("/administration/security/privileges/view-effective")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [PageTitle("View Effective Privileges")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    internal sealed class EffectivePrivilegesPage : ProGetSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public string? UserName { get; set; }

        /// <summary>
        /// Builds this page's URL with userName as the UserName query-string argument; the null
        /// default fits the argument being optional.
        /// </summary>
        public static string BuildUrl(string? userName = null) => HttpArgumentProvider.BuildUrl<EffectivePrivilegesPage>(
            SimplePageBase.Arg(nameof(UserName), userName)
        );

        protected override void CreateChildControls()
        {
            // One TaskChecker instance serves every branch of the postback handler below.
            var taskChecker = new TaskChecker();
            // "U" and "G" mean "look up a name from the matching picker"; the other three options
            // carry the built-in principal's own name as their value, so the handler can use
            // SelectedValue directly as that name.
            var ddlUserGroup = new Select(
                new Option("Specific User...", "U"),
                new Option("Specific Group...", "G"),
                new Option("All Users (Everyone)", UserDirectory.EveryoneGroup.Name),
                new Option("Logged-in Users (Authenticated)", UserDirectory.AuthenticatedGroup.Name),
                new Option("Anonymous", UserDirectory.AnonymousUser.Name)
            );
            var ddlUser = new Select2
            {
                GetOptionsAsync = (searchTerm, context) =>
                {
                    // Drops everything from the first @ onward, so typing abc@x searches for abc;
                    // a term without @ is searched unchanged.
                    if (searchTerm.Contains("@"))
                        searchTerm = searchTerm[..searchTerm.IndexOf("@")];
                    // ToList runs the lookup once before the results are wrapped as an async
                    // sequence; each option uses the user name as both text and value, so
                    // SelectedValue is the name later given to GetUser.
                    var results = WebSecurity.FindUsers(searchTerm)
                        .ToList();

                    return results.Select(u => new Option(u.Name, u.Name)).ToAsyncEnumerable();
                }
            };
            var ddlGroup = new Select2
            {
                GetOptionsAsync = (searchTerm, context) =>
                {
                    // Same @ trimming as the user picker; the option value is the group name later
                    // given to GetGroup.
                    if (searchTerm.Contains("@"))
                        searchTerm = searchTerm[..searchTerm.IndexOf("@")];
                    var results = WebSecurity.FindGroups(searchTerm)
                        .ToList();

                    return results.Select(g => new Option(g.Name, g.Name)).ToAsyncEnumerable();
                }
            };

            // Feeds are listed by name, with the feed id as a string value that the handler parses
            // with AH.ParseInt.
            var ddlFeed = new Select2(
                from f in DB.Feeds_GetFeeds(null).OrderBy(a => a.Feed_Name)
                select new Option(f.Feed_Name, f.Feed_Id.ToString()))
            {
                ID = "ddlFeed"
            };

            // Inserted at index 0 so the global choice, whose value is an empty string, is listed
            // first.
            ddlFeed.Items.Insert(0, new Option("«no feed (global access)»", ""));

            // Placeholder that the View Privileges handler fills with the result list or a
            // message.
            var ctlContainer = new Div { ID = "ctlContainer", Style = "margin-top: 10px;" };

            // The User field shows only while Type is "U" and the Group field only while it is
            // "G"; Type and Feed are always shown.
            this.MainContent.Add(
                new SlimFormField("Type:", ddlUserGroup),
                new Hideable(new SlimFormField("User:", ddlUser))
                {
                    Hideable.ShowIf(ddlUserGroup, "U")
                },
                new Hideable(new SlimFormField("Group:", ddlGroup))
                {
                    Hideable.ShowIf(ddlUserGroup, "G")
                },
                new SlimFormField("Feed:", ddlFeed),
                ctlContainer,
                new ActionButtonContainer(
                    new PostBackButtonLink("View Privileges", () => 
                    {
                        IEnumerable<ProGetSecuredTask> tasks;
                        if (ddlUserGroup.SelectedValue == "U")
                        {
                            // A name that no longer resolves to a user gets the no-privileges
                            // message instead of a privilege query.
                            var user = WebSecurity.GetUser(ddlUser.SelectedValue);
                            if (user == null)
                            {
                                ctlContainer.Controls.Add(new P("No privileges for the specified context."));
                                return;
                            }

                            tasks = taskChecker.GetEffectivePrivileges(user, AH.ParseInt(ddlFeed.SelectedValue));
                        }
                        else if (ddlUserGroup.SelectedValue == "G")
                        {
                            var group = WebSecurity.GetGroup(ddlGroup.SelectedValue);
                            if (group == null)
                            {
                                ctlContainer.Controls.Add(new P("No privileges for the specified context."));
                                return;
                            }

                            tasks = taskChecker.GetEffectivePrivileges(
                                new BasicUserInfo(group.Name, group.DisplayName, null, new[] { group.Name }),
                                AH.ParseInt(ddlFeed.SelectedValue)
                            );
                        }
                        else if (ddlUserGroup.SelectedValue == UserDirectory.AnonymousUser.Name)
                        {
                            // Anonymous is passed as a user carrying the built-in anonymous name
                            // and no group list.
                            tasks = taskChecker.GetEffectivePrivileges(
                                new BasicUserInfo(ddlUserGroup.SelectedValue, ddlUserGroup.SelectedValue),
                                AH.ParseInt(ddlFeed.SelectedValue)
                            );
                        }
                        else
                        {
                            tasks = taskChecker.GetEffectivePrivileges(
                                new BasicUserInfo(ddlUserGroup.SelectedValue, ddlUserGroup.SelectedValue, null, new[] { ddlUserGroup.SelectedValue }),
                                AH.ParseInt(ddlFeed.SelectedValue)
                            );
                        }

                        // An empty result shows the same message used when the user or group
                        // cannot be found.
                        if (tasks.Count() <= 0)
                        {
                            ctlContainer.Controls.Add(new P("No privileges for the specified context."));
                            return;
                        }

                        // Tasks are shown by their ToString names in alphabetical order, one list
                        // item per task.
                        ctlContainer.Controls.Add(
                            new Ul(
                                from t in tasks
                                select new { t, name = t.ToString()} into a
                                orderby a.name
                                select new Li(a.name)
                            )
                            {
                                Classes = { "block-list" }
                            });
                    }),
                    new CloseModalButtonLink { InnerText = "Close" }
                )
            );
        }
    }
}

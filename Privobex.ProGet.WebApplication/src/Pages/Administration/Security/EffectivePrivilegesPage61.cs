/*
 * Renders a modal where a user holding the ManageSecurity task picks a principal and an optional
 * feed, then lists the secured tasks that principal effectively holds. The principal can be a
 * specific user, a specific group, or one of the built-in Everyone, Authenticated or Anonymous
 * principals. CreateChildControls builds the form controls, and the View Privileges postback
 * handler reads their selected values. The handler looks up or builds a user info, asks one
 * TaskChecker for the effective privileges, and appends either a sorted list or a "no privileges"
 * message to ctlContainer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Security;
using Privobex.ProGet.Web;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.UI;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    [PageTitle("View Effective Privileges")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [CanonicalUrl("/administration/security/privileges/view-effective61")]
    internal sealed class EffectivePrivilegesPage61 : ProGetSimplePageBase
    {
        /// <summary>
        /// Optional, so the page also opens when the query string carries no user name.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string UserName { get; set; }

        /// <summary>
        /// Builds this page's URL with the given user name as its UserName query-string argument.
        /// </summary>
        public static string BuildUrl(string userName = null)
        {
            return HttpArgumentProvider.BuildUrl<EffectivePrivilegesPage61>(
                Arg(nameof(UserName), userName)
            );
        }

        protected override void CreateChildControls()
        {
            // Created once per control build and captured by the postback lambda below.
            var taskChecker = new TaskChecker();

            // "U" and "G" only switch which search box is shown. The other three values are the
            // pseudo-principal names themselves, and the handler passes them straight through as
            // user or group names.
            var ddlUserGroup = new Select(
                new Option("Specific User...", "U"),
                new Option("Specific Group...", "G"),
                new Option("All Users (Everyone)", UserDirectory.EveryoneGroup.Name),
                new Option("Logged-in Users (Authenticated)", UserDirectory.AuthenticatedGroup.Name),
                new Option("Anonymous", UserDirectory.AnonymousUser.Name)
            );

            var ddlUser = new Select2()
            {
                GetOptions = (searchTerm, context) =>
                {
                    // Everything from the first "@" on is dropped, so an entry written like an
                    // e-mail address is searched on its part before the "@".
                    if (searchTerm.Contains("@"))
                        searchTerm = searchTerm.Substring(0, searchTerm.IndexOf("@"));

                    // Each option uses the user name as both its text and its value, so
                    // ddlUser.SelectedValue is later a name that WebSecurity.GetUser can resolve.
                    var users = WebSecurity.FindUsers(searchTerm).ToList();
                    return System.Threading.Tasks.Task.FromResult(
                        users.Select(
                            u => new Option(u.Name, u.Name)
                        )
                    );
                }
            };

            var ddlGroup = new Select2()
            {
                GetOptions = (searchTerm, context) =>
                {
                    // Same "@" trimming as the user search, applied to group names.
                    if (searchTerm.Contains("@"))
                        searchTerm = searchTerm.Substring(0, searchTerm.IndexOf("@"));

                    // Group names serve as option values so WebSecurity.GetGroup can resolve the
                    // selection.
                    var groups = WebSecurity.FindGroups(searchTerm).ToList();
                    return System.Threading.Tasks.Task.FromResult(
                        groups.Select(
                            g => new Option(g.Name, g.Name)
                        )
                    );

                }
            };

            // Feeds are listed by name, but each option's value is the feed id as a string, which
            // the handler passes through AH.ParseInt.
            var ddlFeed = new Select2(
                DB.Feeds_GetFeeds().OrderBy(a => a.Feed_Name).Select(a => new Option(a.Feed_Name, a.Feed_Id.ToString()))
            )
            {
                ID = "ddlFeed"
            };

            // The empty value at index 0 is what the handler hands to AH.ParseInt when no feed is
            // chosen.
            ddlFeed.Items.Insert(0, new Option("«no feed (global access)»", ""));

            // Results from each View Privileges click are appended here.
            var ctlContainer = new Div { ID = "ctlContainer", Style = "margin-top: 10px;" };

            // The Hideable wrappers show the user box only while the type is "U" and the group box
            // only while it is "G".
            this.MainContent.Add(
                new SlimFormField("Type:", ddlUserGroup) { },

                new Hideable (
                    new SlimFormField("User:", ddlUser)
                ).Add(
                    Hideable.ShowIf(ddlUserGroup, "U")
                ),

                new Hideable(
                    new SlimFormField("Group:", ddlGroup)
                ).Add(
                    Hideable.ShowIf(ddlUserGroup, "G")
                ),

                new SlimFormField("Feed:", ddlFeed),
                ctlContainer,


                new ActionButtonContainer(
                    new ButtonLinks.PostBackButtonLink(
                        "View Privileges",
                        () =>
                        {
                            IEnumerable<ProGetSecuredTask> effectivePrivileges;

                            if (ddlUserGroup.SelectedValue == "U")
                            {
                                var user = WebSecurity.GetUser(ddlUser.SelectedValue);
                                // An unknown or blank user name ends with the same message as an
                                // empty result.
                                if (user == null)
                                {
                                    ctlContainer.Controls.Add(new P("No privileges for the specified context."));
                                    return;
                                }

                                effectivePrivileges = taskChecker.GetEffectivePrivileges(user, AH.ParseInt(ddlFeed.SelectedValue));
                            }
                            else if (ddlUserGroup.SelectedValue == "G")
                            {
                                var group = WebSecurity.GetGroup(ddlGroup.SelectedValue);
                                if (group == null)
                                {
                                    ctlContainer.Controls.Add(new P("No privileges for the specified context."));
                                    return;
                                }

                                // A group is evaluated as a synthetic user named after the group
                                // whose only membership is that group, so privileges granted to
                                // the group are counted.
                                effectivePrivileges = taskChecker.GetEffectivePrivileges(new BasicUserInfo(group.Name, group.DisplayName, null, new[] { group.Name }), AH.ParseInt(ddlFeed.SelectedValue));
                            }
                            else if (ddlUserGroup.SelectedValue == UserDirectory.AnonymousUser.Name)
                            {
                                // Anonymous is passed as a user with a name but no group list.
                                effectivePrivileges = taskChecker.GetEffectivePrivileges(new BasicUserInfo(ddlUserGroup.SelectedValue, ddlUserGroup.SelectedValue), AH.ParseInt(ddlFeed.SelectedValue));
                            }
                            else
                            {
                                // Everyone and Authenticated are evaluated as a synthetic user
                                // named after the pseudo-group and belonging only to it.
                                effectivePrivileges = taskChecker.GetEffectivePrivileges(new BasicUserInfo(ddlUserGroup.SelectedValue, ddlUserGroup.SelectedValue,null, new[] { ddlUserGroup.SelectedValue }), AH.ParseInt(ddlFeed.SelectedValue));
                            }

                            // Count() enumerates the result, and the list below enumerates it
                            // again.
                            if (effectivePrivileges.Count() <= 0)
                            {
                                ctlContainer.Controls.Add(new P("No privileges for the specified context."));
                                return;
                            }


                            var taskContainer = ctlContainer.Controls;

                            
                            // Tasks are sorted by their ToString() text, not by their numeric enum
                            // value.
                            var ul = new Ul(
                                from t in effectivePrivileges
                                select new { t, name = t.ToString() } into a
                                orderby a.name
                                select new Li(a.name)
                            );
                            // The "block-list" class sets how the list is styled.
                            ul.Classes.Add("block-list");

                            taskContainer.Add(ul);
                        }
                    ),

                    new ButtonLinks.CloseModalButtonLink() { InnerText = "Close" }
                )
            );
        }
    }
}

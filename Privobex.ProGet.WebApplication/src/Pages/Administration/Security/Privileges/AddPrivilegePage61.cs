/*
 * Renders a modal form that grants one or more roles to chosen users, groups or built-in
 * principals, or records a restriction when GrantDeny is "D", optionally scoped to one feed or
 * feed group. Feed groups and feeds share one picker whose value is "" for all feeds, "g" plus the
 * id for a group, or the feed id. On save, each selected name is resolved through WebSecurity or
 * the built-in UserDirectory principals, and DB.Security_AddPrivilege is called once for every
 * principal and role pair. WebUserContext's cache is then cleared and the modal closes. A server
 * validator stops the save when a feed or group is chosen together with roles that cannot be
 * feed-scoped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Privileges
{
    [PageTitle("Add Privilege")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
    [CanonicalUrl("/administration/security/privileges/add61")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    internal sealed class AddPrivilegePage61 : ProGetSimplePageBase
    {
        /// <summary>
        /// "D" switches the title and button to restriction wording. The value is passed on to each
        /// Security_AddPrivilege call, with null becoming "G".
        /// </summary>
        [QueryStringArgument]
        public string GrantDeny { get; set; }

        public static string BuildUrl(string grantDeny)
        {
            return HttpArgumentProvider.BuildUrl<AddPrivilegePage61>(Arg(nameof(GrantDeny), grantDeny));
        }

        protected override void CreateChildControls()
        {
            if (this.GrantDeny == "D")
            {
                this.Title = "Add Restriction";
            }

            // ToDictionary throws if two groups share an id.
            var feedGroups = DB.FeedGroups_GetGroups().ToDictionary(g => g.FeedGroup_Id, g => g.FeedGroup_Name);
            // Key 0 stands for feeds with no group. It must exist, or the feedGroups lookup below
            // throws for ungrouped feeds. With no groups at all its name is null, so no group
            // heading is shown.
            feedGroups.Add(0, feedGroups.Count == 0 ? null : "«no group»");

            // Only decides whether the free-edition warning is added to the layout.
            var isFree = LicensingInformation.IsFreeEditionOrInvalid;

            // "U" and "G" reveal the user or group picker. The other values are the built-in
            // principals' names, which Save matches case-insensitively.
            var ddlUserGroup = new Select(
                new Option("Specific Users...", "U"),
                new Option("Specific Groups...", "G"),
                new Option("All Users (Everyone)", Privobex.Extensibility.UserDirectories.UserDirectory.EveryoneGroup.Name),
                new Option("Logged-in Users (Authenticated)", Privobex.Extensibility.UserDirectories.UserDirectory.AuthenticatedGroup.Name),
                new Option("Anonymous", Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser.Name)
            );

            var ddlUser = new Select2
            {
                GetOptions = (searchTerm, context) =>
                {
                    // Text from the first "@" onward is dropped before searching, so "name@domain"
                    // searches for "name".
                    if (searchTerm.Contains("@"))
                        searchTerm = searchTerm.Substring(0, searchTerm.IndexOf("@"));

                    // FindUsers runs synchronously; its result is wrapped in a completed task to
                    // fit the GetOptions delegate.
                    return Task.FromResult(
                        WebSecurity.FindUsers(searchTerm).ToList()
                        .Select(u => new Option(u.Name, u.Name))
                        as IEnumerable<Option>
                    );
                },
                AllowMultiple = true
            };

            var ddlGroup = new Select2
            {
                GetOptions = (searchTerm, context) =>
                {
                    // The same "@" trimming as the user search, applied to group names.
                    if (searchTerm.Contains("@"))
                        searchTerm = searchTerm.Substring(0, searchTerm.IndexOf("@"));

                    return Task.FromResult(
                            WebSecurity.FindGroups(searchTerm).ToList()
                            .Select(g => new Option(g.Name, g.Name))
                            as IEnumerable<Option>
                    );
                },
                AllowMultiple = true
            };

            // The empty value means unscoped. The free-edition warning and the Tasks validator
            // both test for "".
            var ddlFeedOrGroup = new Select2(new Option("«all feeds and groups»", "")
            );

            // Skips the ungrouped key 0. Each group's value is "g" plus its id, so group 5 becomes
            // "g5", listed under its own name as the OptGroup.
            ddlFeedOrGroup.Items.AddRange(
                feedGroups
                .Where(g => g.Key != 0)
                .Select(g => new Option("«" + g.Value + "»", "g" + g.Key) { OptGroup = g.Value })
            );

            // A feed with no group maps to key 0, so it falls under "«no group»", or under no
            // heading when no groups exist.
            ddlFeedOrGroup.Items.AddRange(
                DB.Feeds_GetFeeds(false)
                .Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString()) { OptGroup = feedGroups[f.FeedGroup_Id.GetValueOrDefault()] })
            );

            // Loaded once and shared by the tag box, the Save handler and the validator.
            var roles = DB.Security_GetRoles().Roles;
            var ctlRoles = new TagTextBox2(
                roles.Select(r => r.Role_Name).OrderBy(r => r)
            );

            var btnSave = new PostBackButtonLink(this.GrantDeny == "D" ? "Save Restriction" : "Save Privilege", () =>
            {
                // IsValid is false when the Tasks validator rejects the selection, and then
                // nothing is saved.
                if (!this.IsValid) return;

                // This is a deferred query, so it is re-evaluated for each principal in the loop
                // below. Tags that match no role name are dropped by the join.
                var roleIds =
                    from t in ctlRoles.SelectedTags
                    join r in roles on t equals r.Role_Name
                    select r.Role_Id;

                var feedId = AH.ParseInt(ddlFeedOrGroup.SelectedValue);
                // Only "g" values yield a group id, with the prefix stripped before parsing, so
                // "g5" gives "5". Both "" and plain feed ids leave it null.
                int? feedGroupId = ddlFeedOrGroup.SelectedValue.StartsWith("g") ? AH.ParseInt(ddlFeedOrGroup.SelectedValue.Substring(1)) : null;
                // "U" and "G" take the multi-selected names. Any other choice becomes a
                // one-element array holding the built-in principal's name.
                var userGroup = AH.Switch<string, string[]>(ddlUserGroup.SelectedValue)
                    .Case("U", ddlUser.SelectedValues)
                    .Case("G", ddlGroup.SelectedValues)
                    .Default(new[] { ddlUserGroup.SelectedValue })
                    .End();

                foreach (var selectedGroupOrUser in userGroup)
                {
                    Privobex.Extensibility.UserDirectories.IUserDirectoryPrincipal ugu = null;
                    if (ddlUserGroup.SelectedValue == "U")
                    {
                        ugu = WebSecurity.GetUser(selectedGroupOrUser);
                    }
                    else if (ddlUserGroup.SelectedValue == "G")
                    {
                        ugu = WebSecurity.GetGroup(selectedGroupOrUser);
                    }
                    else if (string.Equals(selectedGroupOrUser, Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        ugu = Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser;
                    }
                    else if (string.Equals(selectedGroupOrUser, Privobex.Extensibility.UserDirectories.UserDirectory.EveryoneGroup.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        ugu = Privobex.Extensibility.UserDirectories.UserDirectory.EveryoneGroup;
                    }
                    else if (string.Equals(selectedGroupOrUser, Privobex.Extensibility.UserDirectories.UserDirectory.AuthenticatedGroup.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        ugu = Privobex.Extensibility.UserDirectories.UserDirectory.AuthenticatedGroup;
                    }

                    // A name with no matching branch, or one for which GetUser or GetGroup finds
                    // nothing, is skipped without any error.
                    if (ugu == null) continue;

                    foreach (var roleId in roleIds)
                    {
                        // The principal kind is passed as "U" for IUserDirectoryUser instances and
                        // "G" for everything else.
                        DB.Security_AddPrivilege(null, null, ugu.Name, ugu is Privobex.Extensibility.UserDirectories.IUserDirectoryUser ? "U" : "G", roleId, feedId, feedGroupId, GrantDeny ?? "G");
                    }
                }

                // Cleared once, after every pair has been added.
                Privobex.ProGet.WebApplication.Security.WebUserContext.ClearCache();

                this.CloseModalWindow();
            }
            );

            // BEGIN LAYOUT
            if (isFree)
            {
                // Free edition only. The warning is hidden while "all feeds and groups" is chosen,
                // since it concerns feed scoping.
                MainContent.Add(
                    new Hideable(
                        Privobex.Web.Controls.InfoBox.Warning("Feed-scoped Privileges are not available in ProGet Free Edition. You can still add them, but they will apply to all feeds."))
                    {
                        Hideable.HideIf(ddlFeedOrGroup, "")
                    }
                );
            }

            // The user and group pickers appear only for the matching Type selection.
            MainContent.Add(
                new SlimFormField("Type:", ddlUserGroup),
                new Hideable(new SlimFormField("User:", ddlUser)) { Hideable.ShowIf(ddlUserGroup, "U") },
                new Hideable(new SlimFormField("Group:", ddlGroup)) { Hideable.ShowIf(ddlUserGroup, "G") },
                new SlimFormField("Feed or group:", ddlFeedOrGroup),
                new SlimFormField("Tasks:", ctlRoles, new SimpleServerValidator(() =>
                {
                    // Collects the selected roles whose FeedScopable_Indicator is false.
                    var roleNames = (from t in ctlRoles.SelectedTags
                                     join r in roles on t equals r.Role_Name
                                     where !r.FeedScopable_Indicator
                                     select r.Role_Name);

                    // For example, choosing feed "12" with one such role fails with "<role> cannot
                    // be scoped to a feed or group."; with "all feeds and groups" chosen, any role
                    // passes.
                    if (!string.IsNullOrEmpty(ddlFeedOrGroup.SelectedValue) && roleNames.Any())
                    {
                        return new ValidationResults(false, string.Join(", ", roleNames) + " cannot be scoped to a feed or group.");
                    }

                    return true;
                })),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink())
            );
        }
    }
}

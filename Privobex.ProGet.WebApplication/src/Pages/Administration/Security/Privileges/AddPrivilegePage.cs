/*
 * Renders a modal form for adding a privilege or, when GrantDeny is "D", a restriction, and saves
 * it when the save button is pressed. The form picks the principals (specific users, specific
 * groups, or one built-in principal), an optional feed or feed group, and one or more roles shown
 * as tasks. On save, each chosen name is resolved to a user or group, and one
 * Security_AddPrivilege call is made for every principal and role pair. A server validator blocks
 * roles that cannot be feed-scoped when a feed or group is chosen.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.Security;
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
    [CanonicalUrl("/administration/security/privileges/add")]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePrivileges)]
    internal sealed class AddPrivilegePage : ProGetSimplePage
    {
        /// <summary>
        /// "D" switches the title and button text to restriction wording; when this is null, the
        /// save passes "G".
        /// </summary>
        [QueryStringArgument]
        public string GrantDeny { get; set; }

        public static string BuildUrl(string grantDeny) => HttpArgumentProvider.BuildUrl<AddPrivilegePage>(Arg(nameof(AddPrivilegePage.GrantDeny), grantDeny));

        protected override void CreateChildControls()
        {
            if (this.GrantDeny == "D")
                this.Title = "Add Restriction";

            var feedGroups = DB.FeedGroups_GetGroups().ToDictionary(g => g.FeedGroup_Id, g => g.FeedGroup_Name);
            // Key 0 stands for feeds without a group, so the lookup at the feed query always finds
            // a key. When no groups exist, its label is null, so feeds get no option group
            // heading.
            feedGroups.Add(0, feedGroups.Count == 0 ? null : "«no group»");

            bool isFree = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;
            var ddlUserGroup = new Select(
                new Option("Specific Users...", "U"),
                new Option("Specific Groups...", "G"),
                new Option("All Users (Everyone)", Privobex.Extensibility.UserDirectories.UserDirectory.EveryoneGroup.Name),
                new Option("Logged-in Users (Authenticated)", Privobex.Extensibility.UserDirectories.UserDirectory.AuthenticatedGroup.Name),
                new Option("Anonymous", Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser.Name)
            );
            var ddlUser = new Select2
            {
                GetOptionsAsync = (searchTerm, _) =>
                {
                    // Only the part of the search text before the first "@" is searched, so a
                    // typed address-like value matches on the name before it.
                    if (searchTerm?.Contains("@") == true)
                        searchTerm = searchTerm[..searchTerm.IndexOf("@")];

                    var users = WebSecurity.FindUsers(searchTerm).ToList();
                    return users.Select(u => new Option(u.Name, u.Name)).ToAsyncEnumerable();
                },
                AllowMultiple = true
            };

            var ddlGroup = new Select2
            {
                GetOptionsAsync = (searchTerm, _) =>
                {
                    if (searchTerm?.Contains("@") == true)
                        searchTerm = searchTerm[..searchTerm.IndexOf("@")];

                    var groups = WebSecurity.FindGroups(searchTerm).ToList();
                    return groups.Select(u => new Option(u.Name, u.Name)).ToAsyncEnumerable();

                },
                AllowMultiple = true
            };
            var ddlFeedOrGroup = new Select2(
                new Option("«all feeds and groups»", "")
            );
            // Group options get values of the form "g" plus the group id, which keeps them apart
            // from feed options, whose value is the bare feed id.
            ddlFeedOrGroup.Items.AddRange(
                from g in feedGroups
                where g.Key != 0
                select new Option($"«{g.Value}»", "g" + g.Key) { OptGroup = g.Value }
            );
            ddlFeedOrGroup.Items.AddRange(
                from f in DB.Feeds_GetFeeds(YNIndicator.No)
                select new Option(f.Feed_Name, f.Feed_Id.ToString()) { OptGroup = feedGroups[f.FeedGroup_Id ?? 0] }
            );

            var roles = DB.Security_GetRoles();
            var ctlRoles = new TagTextBox2(roles.Select(r => r.Role_Name).OrderBy(r => r));
            // The button text follows GrantDeny, but the title was already set above, so both stay
            // in step.
            var addButton = new PostBackButtonLink(GrantDeny == "D" ? "Save Restriction" : "Save Privilege", () =>
            {
                // IsValid includes the Tasks validator below, so disallowed feed-scoped roles stop
                // the save here.
                if (!this.IsValid)
                    return;

                // This is a deferred query, so it is evaluated again for each principal in the
                // loop below, always against the tags selected at postback.
                var roleIds = from t in ctlRoles.SelectedTags
                              join r in roles on t equals r.Role_Name
                              select r.Role_Id;

                int? feedId = AH.ParseInt(ddlFeedOrGroup.SelectedValue);
                // For a group value such as "g12", the text after the prefix becomes feedGroupId.
                // The value "" for all feeds and groups does not start with "g", so feedGroupId
                // stays null there and for plain feed ids.
                int? feedGroupId = ddlFeedOrGroup.SelectedValue.StartsWith("g")
                    ? AH.ParseInt(ddlFeedOrGroup.SelectedValue[1..])
                    : null;

                // "U" and "G" use the multi-select lists. Any other choice is itself a built-in
                // principal name, wrapped as a one-element array.
                var principals = AH.Switch<string, string[]>(ddlUserGroup.SelectedValue)
                    .Case("U", ddlUser.SelectedValues)
                    .Case("G", ddlGroup.SelectedValues)
                    .Default(new string[] { ddlUserGroup.SelectedValue });

                foreach (var principalName in principals)
                {
                    var principal = default(Privobex.Extensibility.UserDirectories.IUserDirectoryPrincipal);
                    // The resolution branch depends on the type dropdown, not on the name, so a
                    // user and a group with the same name are never confused.
                    if (ddlUserGroup.SelectedValue == "U")
                    {
                        principal = WebSecurity.GetUser(principalName);
                    }
                    else if (ddlUserGroup.SelectedValue == "G")
                    {
                        principal = WebSecurity.GetGroup(principalName);
                    }
                    else if (string.Equals(principalName, Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser.Name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        principal = Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser;
                    }
                    else if (string.Equals(principalName, Privobex.Extensibility.UserDirectories.UserDirectory.EveryoneGroup.Name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        principal = Privobex.Extensibility.UserDirectories.UserDirectory.EveryoneGroup;
                    }
                    else if (string.Equals(principalName, Privobex.Extensibility.UserDirectories.UserDirectory.AuthenticatedGroup.Name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        principal = Privobex.Extensibility.UserDirectories.UserDirectory.AuthenticatedGroup;
                    }

                    // Names that resolve to nothing are skipped silently, so no row is written for
                    // them.
                    if (principal != null)
                    {
                        foreach (var roleId in roleIds)
                        {
                            // The principal type is "U" only when the object implements the user
                            // interface. Groups and the built-in Everyone and Authenticated
                            // principals are sent as "G".
                            DB.Security_AddPrivilege(null, principal.Name, principal is Privobex.Extensibility.UserDirectories.IUserDirectoryUser ? "U" : "G", roleId, feedId, feedGroupId, this.GrantDeny ?? "G");
                        }
                    }
                }

                // This runs after every insert has been made and before the modal closes with a
                // true result.
                WebApplication.Security.WebUserContext.ClearCache();
                this.CloseModalWindow(true);
            });

            if (isFree)
            {
                // The warning is hidden while "«all feeds and groups»" (value "") is selected, so
                // it appears only once a feed or group is picked.
                this.MainContent.Add(
                    new Hideable(InfoBox.Warning("Feed-scoped Privileges are not available in ProGet Free Edition. You can still add them, but they will apply to all feeds."))
                    {
                        Hideable.HideIf(ddlFeedOrGroup, "")
                    }
                );
            }

            this.MainContent.Add(
                new SlimFormField("Type:", ddlUserGroup),
                new Hideable(new SlimFormField("User:", ddlUser)) { Hideable.ShowIf(ddlUserGroup, "U") },
                new Hideable(new SlimFormField("Group:", ddlGroup)) { Hideable.ShowIf(ddlUserGroup, "G") },
                new SlimFormField("Feed or group:", ddlFeedOrGroup),
                new SlimFormField(
                    "Tasks:",
                    ctlRoles,
                    new SimpleServerValidator(() =>
                    {
                        // Selected tags are joined to the role list by name. For example, if one
                        // selected role has FeedScopable_Indicator false, its name appears in this
                        // list.
                        var nonFeedScopableTasks =
                            from t in ctlRoles.SelectedTags
                            join r in roles on t equals r.Role_Name
                            where !r.FeedScopable_Indicator
                            select r.Role_Name;

                        // An empty value means all feeds and groups, where every role is allowed.
                        // Any feed or group choice with at least one listed role fails validation
                        // and names those roles.
                        if (!string.IsNullOrEmpty(ddlFeedOrGroup.SelectedValue) && nonFeedScopableTasks.Any())
                        {
                            return new ValidationResults(false, string.Join(", ", nonFeedScopableTasks) + " cannot be scoped to a feed or group.");
                        }

                        return true;
                    })
                ),
                new ActionButtonContainer(addButton, new CloseModalButtonLink())
            );
        }
    }
}

/*
 * Serves the /api/security endpoints. The URL regex captures a scope and an operation, and Create
 * builds a handler from them. ProcessRequestAsync checks permission and licensing, then dispatches
 * by scope to a per-scope method that switches on the operation. Every operation first checks the
 * HTTP method. List operations stream DB rows as JSON through SecurityApiJsonContext, and every
 * write operation ends with WebUserContext.ClearCache. Group membership is stored on each user as
 * a groups XML string, so changing a group rewrites the records of the affected users inside one
 * transaction.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Security;

[CanonicalRegexUrl]
internal sealed partial class SecurityApiHandler : ProGetApiKeySecuredHandler, IPageFreeRegexHandler
{
    /// <summary>
    /// First and second path segments after /api/security, taken from regex groups 1 and 2; an
    /// absent segment arrives as an empty string and falls to a 404 default case.
    /// </summary>
    private readonly string scope;
    private readonly string operation;

    /// <summary>
    /// The API's "attributes" are the DB's tasks, while the API's "tasks" (see HandleTasksAsync)
    /// are the DB's roles; only listing is supported here.
    /// </summary>
    private Task HandleAttributesAsync(AhHttpContext context, Stream output)
    {
        switch (this.operation)
        {
            case "list":
                StandardApiHandler.EnsureMethod(context, "GET");
                context.Response.ContentType = "application/json";
                JsonSerializer.Serialize(output, DB.Context.Default.Security_GetTasks().Select(SecurityAttribute.FromDb), SecurityApiJsonContext.Default.IEnumerableSecurityAttribute);
                break;
            default:
                throw new HttpException(404, "API endpoint not found.");
        }

        return Task.CompletedTask;
    }

    public SecurityApiHandler(string scope, string operation)
    {
        this.scope = scope;
        this.operation = operation;
    }

    /// <summary>
    /// Whole-path match: "/api/security/users/list" gives group 1 = "users" and group 2 = "list",
    /// while "/api/security" leaves both groups unmatched; ExplicitCapture keeps the unnamed
    /// parentheses from capturing.
    /// </summary>
    [GeneratedRegex(@"\A/api/security(/((?<1>[^/]+)(/(?<2>[^/]+))?)?)?\z", RegexOptions.ExplicitCapture)]
    public static partial Regex UrlRegex();

    protected override Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        // The permission check runs before the licensing check, so a caller lacking settings
        // permission gets 403 even on a free edition.
        if (!apiContext.CanManageSettings())
            throw new HttpException(403, "You do not have permission to use this API.");
        // Free or invalid licenses are rejected unless the instance is an edge node.
        if (LicensingInformation.IsFreeEditionOrInvalid && !LicensingInformation.IsEdgeNode)
            throw new HttpException(400, "ProGet Free Edition does not support this API.");

        return this.scope switch
        {
            "permissions" => this.HandlePrivilegesAsync(context, output),
            "users" => this.HandleUsersAsync(context, output),
            "groups" => this.HandleGroupsAsync(context, output),
            "tasks" => this.HandleTasksAsync(context, output),
            "attributes" => this.HandleAttributesAsync(context, output),
            _ => throw new HttpException(404, "API endpoint not found."),
        };
    }

    /// <summary>
    /// Group.Value is an empty string for an unmatched group, so missing segments never yield null
    /// fields.
    /// </summary>
    static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) => new SecurityApiHandler(match.Groups[1].Value, match.Groups[2].Value);

    private Task HandleGroupsAsync(AhHttpContext context, Stream output)
    {
        switch (this.operation)
        {
            case "list":
                StandardApiHandler.EnsureMethod(context, "GET");

                // Group name to member user names, case-insensitive, so each group row can be
                // emitted with its members.
                var userGroups = DB.Context.Default.Users_GetUserGroups().ToLookup(g => g.Group_Name, g => g.User_Name, StringComparer.OrdinalIgnoreCase);

                context.Response.ContentType = "application/json";
                JsonSerializer.Serialize(output, DB.Context.Default.Users_GetGroups().Select(g => SecurityGroup.FromDb(g, userGroups)), SecurityApiJsonContext.Default.IEnumerableSecurityGroup);

                break;

            case "add":
                StandardApiHandler.EnsureMethod(context, "POST");

                var newGroup = JsonSerializer.Deserialize(context.Request.InputStream, SecurityApiJsonContext.Default.SecurityGroup) ?? throw new HttpException(400, "Expected group in request body.");
                // A missing users array means the new group starts empty.
                UpdateGroupMembership(newGroup.Name, newGroup.Users ?? [], false);

                break;

            case "update":
                StandardApiHandler.EnsureMethod(context, "POST");

                var existingGroup = JsonSerializer.Deserialize(context.Request.InputStream, SecurityApiJsonContext.Default.SecurityGroup) ?? throw new HttpException(400, "Expected group in request body.");
                // The users array is the complete desired membership: prior members not listed are
                // removed, and a missing array removes everyone.
                UpdateGroupMembership(existingGroup.Name!, existingGroup.Users ?? [], true);

                break;

            case "delete":
                // Delete accepts POST or DELETE and reads the group name from the query string
                // rather than the body.
                StandardApiHandler.EnsureMethod(context, "POST", "DELETE");

                var groupName = context.Request.QueryString["group"];
                if (string.IsNullOrEmpty(groupName))
                    throw new HttpException(400, "Expected group query argument.");

                DB.Users_DeleteGroup(groupName);
                // Cached per-user security state may hold the deleted group, so it is dropped
                // after every change.
                WebUserContext.ClearCache();

                break;

            default:
                throw new HttpException(404, "API endpoint not found.");
        }

        return Task.CompletedTask;
    }
    /// <summary>
    /// Computes a membership diff and rewrites only the users that change. Example: prior members
    /// {alice, bob} and requested {Bob, carol} give removals {alice} and additions {carol}; bob is
    /// untouched because every comparison ignores case.
    /// </summary>
    private static void UpdateGroupMembership(string group, string[] users, bool update)
    {
        var userSet = users.ToHashSet(StringComparer.OrdinalIgnoreCase);

        using var context = new DB.Context();
        // The not-found and already-exists checks throw before CommitTransaction, so a rejected
        // request commits nothing.
        context.BeginTransaction();

        var existingGroup = context.Users_GetGroups().Any(g => g.Group_Name.Equals(group, StringComparison.OrdinalIgnoreCase));
        if (update && !existingGroup)
            throw new HttpException(404, $"Group {group} was not found.");

        if (!update && existingGroup)
            throw new HttpException(400, $"Group {group} already exists.");

        if (!update)
            context.Users_CreateGroup(group);

        // One snapshot of all user-group rows serves both the prior-member set and the per-user
        // index, so both views are consistent within the transaction.
        var userGroups = context.Users_GetUserGroups(null).ToList();
        var priorUsers = userGroups
            .Where(g => g.Group_Name.Equals(group, StringComparison.OrdinalIgnoreCase))
            .Select(g => g.User_Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var updateUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var addUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var user in users)
        {
            if (!priorUsers.Contains(user))
                addUsers.Add(user);
        }
        foreach (var priorUser in priorUsers)
        {
            if (!userSet.Contains(priorUser))
                updateUsers.Add(priorUser);
        }

        // A lookup returns an empty sequence for a user with no groups, but the dictionary indexer
        // throws KeyNotFoundException for a requested name that has no user record.
        var userGroupIndex = userGroups.ToLookup(g => g.User_Name, g => g.Group_Name, StringComparer.OrdinalIgnoreCase);
        var userRecordsIndex = context.Users_GetUsers(null).ToDictionary(u => u.User_Name, StringComparer.OrdinalIgnoreCase);

        // update any users whose group membership is being removed
        foreach (var user in updateUsers)
        {
            // The user's whole group list is rebuilt from the snapshot minus this group, because
            // the stored value is a full XML list rather than a single row.
            var newUserGroups = userGroupIndex[user].ToHashSet(StringComparer.OrdinalIgnoreCase);
            newUserGroups.Remove(group);

            var userRecord = userRecordsIndex[user];
            context.Users_CreateOrUpdateUser(userRecord.User_Name, userRecord.Display_Name, userRecord.Email_Address, BuildGroupsXml(newUserGroups));
        }

        // update any users whose group membership is being added
        foreach (var user in addUsers)
        {
            // Same rebuild as above, adding this group; the hash set keeps it from appearing
            // twice.
            var newUserGroups = userGroupIndex[user].ToHashSet(StringComparer.OrdinalIgnoreCase);
            newUserGroups.Add(group);

            var userRecord = userRecordsIndex[user];
            context.Users_CreateOrUpdateUser(userRecord.User_Name, userRecord.Display_Name, userRecord.Email_Address, BuildGroupsXml(newUserGroups));
        }

        // The user cache is cleared only after the commit succeeds.
        context.CommitTransaction();
        WebUserContext.ClearCache();
    }
    /// <summary>
    /// For {"a","b"} this produces
    /// &lt;groups&gt;&lt;group&gt;a&lt;/group&gt;&lt;group&gt;b&lt;/group&gt;&lt;/groups&gt; on one
    /// line; an empty input gives &lt;groups /&gt;, and XElement escapes special characters in
    /// names.
    /// </summary>
    private static string BuildGroupsXml(IEnumerable<string> groupMembership) => new XElement("groups", groupMembership.Select(g => new XElement("group", g))).ToString(SaveOptions.DisableFormatting);

    private Task HandlePrivilegesAsync(AhHttpContext context, Stream output)
    {
        switch (this.operation)
        {
            case "list":
                StandardApiHandler.EnsureMethod(context, "GET");

                context.Response.ContentType = "application/json";
                System.Text.Json.JsonSerializer.Serialize(output, DB.Security_GetPrivileges().Select(SecurityPrivilege.FromDb), SecurityApiJsonContext.Default.IEnumerableSecurityPrivilege);

                break;

            case "add":
                StandardApiHandler.EnsureMethod(context, "POST");

                var newPriv = JsonSerializer.Deserialize(context.Request.InputStream, SecurityApiJsonContext.Default.SecurityPrivilege) ?? throw new HttpException(400, "Expected privilege in request body.");

                // Each of task, feed and feed group is optional: an empty name leaves its ID null,
                // and a name that does not resolve returns 400 before anything is written.
                int? roleId = null;
                if (!string.IsNullOrEmpty(newPriv.Task))
                    roleId = (DB.Context.Default.Security_GetRoles().FirstOrDefault(r => r.Role_Name.Equals(newPriv.Task, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(400, $"Role \"{newPriv.Task}\" was not found.")).Role_Id;

                int? feedId = null;
                if (!string.IsNullOrEmpty(newPriv.Feed))
                    feedId = (DB.Feeds_GetFeed(null, newPriv.Feed) ?? throw new HttpException(400, $"Feed \"{newPriv.Feed}\" was not found.")).Feed_Id;

                int? feedGroupId = null;
                if (!string.IsNullOrEmpty(newPriv.FeedGroup))
                    feedGroupId = (DB.Context.Default.FeedGroups_GetGroups().FirstOrDefault(g => g.FeedGroup_Name.Equals(newPriv.FeedGroup, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(400, $"Feed group \"{newPriv.FeedGroup}\" was not found.")).FeedGroup_Id;

                // The principal type is "U" when User is non-empty and "G" otherwise; Deny maps to
                // access level "D", and anything else to "G".
                DB.Security_AddPrivilege(
                    objectInstance: null,
                    principalName: AH.CoalesceString(newPriv.User, newPriv.Group),
                    principalType: !string.IsNullOrEmpty(newPriv.User) ? "U" : "G",
                    roleId: roleId,
                    feedId: feedId,
                    feedGroupId: feedGroupId,
                    accessLevel: newPriv.Deny ? "D" : "G"
                );
                WebUserContext.ClearCache();

                break;

            case "delete":
                StandardApiHandler.EnsureMethod(context, "POST", "DELETE");

                // A missing or unparsable permissionId, where AH.ParseInt yields null, becomes a
                // 400.
                var permissionId = AH.ParseInt(context.Request.QueryString["permissionId"]) ?? throw new HttpException(400, "Expected permissionId query argument.");
                DB.Security_RemovePrivilege(permissionId);
                WebUserContext.ClearCache();

                break;

            default:
                throw new HttpException(404, "API endpoint not found.");
        }

        return Task.CompletedTask;
    }

    private Task HandleTasksAsync(AhHttpContext context, Stream output)
    {
        switch (this.operation)
        {
            case "list":
                StandardApiHandler.EnsureMethod(context, "GET");

                // Role-to-task rows grouped by Role_Id, so each role can be listed with its
                // attributes without a query per role.
                var roleTasksByRoleId = DB.Security_GetRoleTasks().ToLookup(t => t.Role_Id);

                context.Response.ContentType = "application/json";
                System.Text.Json.JsonSerializer.Serialize(output, DB.Context.Default.Security_GetRoles().Select(r => SecurityTask.FromDb(r, roleTasksByRoleId)), SecurityApiJsonContext.Default.IEnumerableSecurityTask);

                break;

            case "add":
                StandardApiHandler.EnsureMethod(context, "POST");

                var newRole = JsonSerializer.Deserialize(context.Request.InputStream, SecurityApiJsonContext.Default.SecurityTask) ?? throw new HttpException(400, "Expected task in request body.");
                AddOrUpdateTask(newRole, false);

                break;

            case "update":
                StandardApiHandler.EnsureMethod(context, "POST");

                var existingRole = JsonSerializer.Deserialize(context.Request.InputStream, SecurityApiJsonContext.Default.SecurityTask) ?? throw new HttpException(400, "Expected task in request body.");
                AddOrUpdateTask(existingRole, true);

                break;

            case "delete":
                StandardApiHandler.EnsureMethod(context, "POST", "DELETE");

                var roleName = context.Request.QueryString["task"];
                if (string.IsNullOrEmpty(roleName))
                    throw new HttpException(400, "Expected task query argument.");

                // The role is resolved by name, ignoring case, to get the ID that deletion needs;
                // an unknown name gives 404.
                var role = DB.Security_GetRoles().FirstOrDefault(r => r.Role_Name.Equals(roleName, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(404, $"Task {roleName} not found.");
                DB.Security_DeleteRole(role.Role_Id);
                WebUserContext.ClearCache();

                break;

            default:
                throw new HttpException(404, "API endpoint not found.");
        }

        return Task.CompletedTask;
    }
    /// <summary>
    /// Runs without a transaction. Existence is checked by a case-insensitive name match against
    /// all roles, and attribute names are translated to task IDs. Example: if "A" and "B" map to
    /// IDs 3 and 7, Attributes ["A","B"] become the string "3,7".
    /// </summary>
    private static void AddOrUpdateTask(SecurityTask role, bool update)
    {
        var taskIdLookup = DB.Security_GetTasks().ToDictionary(t => t.Task_Name, t => t.Task_Id, StringComparer.OrdinalIgnoreCase);
        var existingRole = DB.Security_GetRoles().FirstOrDefault(r => r.Role_Name.Equals(role.Name, StringComparison.OrdinalIgnoreCase));

        if (update && existingRole == null)
            throw new HttpException(404, $"Task {role.Name} was not found.");

        if (!update && existingRole != null)
            throw new HttpException(400, $"Task {role.Name} already exists.");

        DB.Security_CreateOrUpdateRole(
            roleId: existingRole?.Role_Id,
            name: role.Name,
            description: role.Description ?? existingRole?.Role_Description,
            taskIds: string.Join(',', role.Attributes.Select(name =>
            {
                // string.Join runs while the arguments are evaluated, so an unknown attribute
                // throws 400 before Security_CreateOrUpdateRole is called.
                if (!taskIdLookup.TryGetValue(name, out var id))
                    throw new HttpException(400, "Invalid attribute: " + name);

                return id;
            }))
        );
        WebUserContext.ClearCache();
    }

    private Task HandleUsersAsync(AhHttpContext context, Stream output)
    {
        switch (this.operation)
        {
            case "list":
                StandardApiHandler.EnsureMethod(context, "GET");

                // User name to group names, case-insensitive, attached to each listed user.
                var userGroups = DB.Context.Default.Users_GetUserGroups().ToLookup(g => g.User_Name, g => g.Group_Name, StringComparer.OrdinalIgnoreCase);

                context.Response.ContentType = "application/json";
                JsonSerializer.Serialize(output, DB.Context.Default.Users_GetUsers().Select(u => SecurityUser.FromDb(u, userGroups)), SecurityApiJsonContext.Default.IEnumerableSecurityUser);

                break;

            case "add":
                StandardApiHandler.EnsureMethod(context, "POST");

                var newUser = JsonSerializer.Deserialize(context.Request.InputStream, SecurityApiJsonContext.Default.SecurityUser) ?? throw new HttpException(400, "Expected user in request body.");
                // Display name and password are required only on add; an update may omit them and
                // keep the stored values.
                if (string.IsNullOrWhiteSpace(newUser.DisplayName))
                    throw new HttpException(400, "Missing required property: displayName");
                if (string.IsNullOrEmpty(newUser.Password))
                    throw new HttpException(400, "Missing required property: password");

                AddOrUpdateUser(newUser, false);

                break;

            case "update":
                StandardApiHandler.EnsureMethod(context, "POST");

                var existingUser = JsonSerializer.Deserialize(context.Request.InputStream, SecurityApiJsonContext.Default.SecurityUser) ?? throw new HttpException(400, "Expected user in request body.");
                AddOrUpdateUser(existingUser, true);

                break;

            case "delete":
                StandardApiHandler.EnsureMethod(context, "POST", "DELETE");

                var userName = context.Request.QueryString["user"];
                if (string.IsNullOrEmpty(userName))
                    throw new HttpException(400, "Expected user query argument.");

                // The user name comes from the query string, and no existence check is made before
                // the delete call.
                DB.Users_DeleteUser(userName);
                WebUserContext.ClearCache();

                break;

            default:
                throw new HttpException(404, "API endpoint not found.");
        }

        return Task.CompletedTask;
    }
    /// <summary>
    /// Add or update in one transaction covering the user record, group XML and password.
    /// </summary>
    private static void AddOrUpdateUser(SecurityUser newUser, bool update)
    {
        using var context = new DB.Context();
        context.BeginTransaction();

        // The rows are filtered by name, and only the first match decides whether the user exists.
        var existingUser = context.Users_GetUsers(newUser.Name)?.FirstOrDefault();

        if (update && existingUser == null)
            throw new HttpException(404, $"User {newUser.Name} was not found.");

        if (!update && existingUser != null)
            throw new HttpException(400, $"User {newUser.Name} already exists.");

        // A supplied Groups array, including an empty one, replaces membership entirely; when it
        // is omitted, an existing user keeps current groups and a new user gets none.
        var groups = newUser.Groups
            ?? (existingUser != null ? context.Users_GetUserGroups(existingUser.User_Name).Select(u => u.Group_Name).ToArray() : [])
            ?? [];

        // Display name and email fall back to the stored values when the request leaves them out.
        context.Users_CreateOrUpdateUser(
            userName: newUser.Name!,
            displayName: AH.CoalesceString(newUser.DisplayName, existingUser?.Display_Name),
            emailAddress: AH.CoalesceString(newUser.Email, existingUser?.Email_Address),
            groupsXml: BuildGroupsXml(groups)
        );

        // The password is set only when one is supplied, through the same context so that it
        // shares the transaction.
        if (!string.IsNullOrEmpty(newUser.Password))
            BuiltInUserDirectory.SetPassword(newUser.Name!, newUser.Password!, context);

        // The cache is cleared after the commit, so readers never see state that was later rolled
        // back.
        context.CommitTransaction();
        WebUserContext.ClearCache();
    }
}

using System.Xml.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Security;
using Newtonsoft.Json;

namespace Privobex.ProGet.Executions.Security;

/// <summary>
/// Imports built-in users and groups from the JSON the import page writes (an <see cref="AllUsersJsonModel"/>).
/// Missing groups are created and each user is created or updated with its groups and, when given,
/// its password. With Mirror, users and groups the JSON lacks are deleted; with DryRun, every change
/// is only logged.
/// </summary>
internal sealed class ImportUsersAndGroupsExecution : ManualExecution
{
    [Persistent]
    public byte[] UsersJson { get; set; }
    [Persistent]
    public bool Mirror { get; set; }
    [Persistent]
    public bool DryRun { get; set; }

    public override async Task ExecuteAsync(IManualExecutionContext context)
    {
        var model = JsonConvert.DeserializeObject<AllUsersJsonModel>(Encoding.UTF8.GetString(this.UsersJson));
        model.ValidateForImport();

        var prefix = this.DryRun ? "[dry run] " : string.Empty;
        // Names are compared ignoring case throughout, so a JSON name that differs only in case
        // matches the existing entry.
        var groups = (await DB.Users_GetGroupsAsync()).Select(g => g.Group_Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var users = (await DB.Users_GetUsersAsync()).ToDictionary(u => u.User_Name, StringComparer.OrdinalIgnoreCase);
        var userGroups = (await DB.Users_GetUserGroupsAsync()).ToLookup(g => g.User_Name, StringComparer.OrdinalIgnoreCase);

        // Groups are created before users, so any group a user lists already exists when the user
        // is written.
        foreach (var group in model.Groups.Where(g => !groups.Contains(g)))
        {
            context.Log.LogInformation($"{prefix}Creating group {group}.");
            if (!this.DryRun)
                await DB.Users_CreateGroupAsync(group);
        }

        foreach (var user in model.Users)
        {
            users.TryGetValue(user.UserName, out var existing);
            // A user equal to its stored form is skipped. The last argument depends on whether the
            // JSON carries password bytes.
            if (existing != null && user.Equals(new UserJsonModel(existing, userGroups[existing.User_Name], user.PasswordBytes == null)))
                continue;

            context.Log.LogInformation($"{prefix}{(existing == null ? "Creating" : "Updating")} user {user.UserName}.");
            if (this.DryRun)
                continue;

            var groupsXml = new XElement("groups", user.Groups.Select(g => new XElement("group", g))).ToString(SaveOptions.DisableFormatting);
            await DB.Users_CreateOrUpdateUserAsync(user.UserName, user.DisplayName, user.EmailAddress, groupsXml);
            // The password is set only when the JSON supplies bytes, and only after the user row
            // is written.
            if (user.PasswordBytes != null)
                await DB.Users_SetPasswordAsync(user.UserName, user.PasswordBytes, user.SaltBytes);
        }

        if (this.Mirror)
        {
            // users and groups were read before any change, so only entries that existed before
            // the import can be deleted.
            foreach (var name in users.Keys.Where(u => !model.Users.Any(m => m.UserName.Equals(u, StringComparison.OrdinalIgnoreCase))))
            {
                context.Log.LogInformation($"{prefix}Deleting user {name}.");
                if (!this.DryRun)
                    await DB.Users_DeleteUserAsync(name);
            }

            foreach (var name in groups.Where(g => !model.Groups.Contains(g, StringComparer.OrdinalIgnoreCase)))
            {
                context.Log.LogInformation($"{prefix}Deleting group {name}.");
                if (!this.DryRun)
                    await DB.Users_DeleteGroupAsync(name);
            }
        }
    }
}

using System.Text;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Security;
using Privobex.Serialization;
using Newtonsoft.Json;

namespace Privobex.ProGet.Executions.Security;

/// <summary>
/// Imports tasks and their privileges from the JSON the privileges export page writes. A task is
/// matched to a role by name; each privilege not yet held is added. With Mirror, privileges of the
/// imported tasks that the JSON lacks are removed; with DryRun, every change is only logged.
/// </summary>
internal sealed class ImportPrivilegesExecution : ManualExecution
{
    [Persistent]
    public byte[] PrivilegesJson { get; set; }
    [Persistent]
    public bool Mirror { get; set; }
    [Persistent]
    public bool DryRun { get; set; }

    public override async Task ExecuteAsync(IManualExecutionContext context)
    {
        var model = JsonConvert.DeserializeObject<AllPrivilegesJsonModel>(Encoding.UTF8.GetString(this.PrivilegesJson));
        model.ValidateForImport();

        var prefix = this.DryRun ? "[dry run] " : string.Empty;
        // Task lookups ignore case, as the role match below does. ToDictionary throws if two task
        // names differ only by case.
        var taskIds = (await DB.Security_GetTasksAsync()).ToDictionary(t => t.Task_Name, t => t.Task_Id, StringComparer.OrdinalIgnoreCase);
        var roles = await DB.Security_GetRolesAsync();
        var roleTasks = (await DB.Security_GetRoleTasksAsync(null)).ToLookup(t => t.Role_Id);
        var privileges = (await DB.Security_GetPrivilegesAsync(null)).ToLookup(p => p.Role_Id);
        var feedGroups = DB.FeedGroups_GetGroups();

        foreach (var task in model.Tasks)
        {
            var role = roles.FirstOrDefault(r => r.Role_Name.Equals(task.Name, StringComparison.OrdinalIgnoreCase));
            var permissions = task.Permissions ?? [];
            // An unknown permission throws before this task is touched, but tasks earlier in the
            // JSON have already been written.
            var ids = permissions.Select(p => taskIds.TryGetValue(p, out var id) ? id : throw new InvalidOperationException($"Unknown permission \"{p}\" in task {task.Name}.")).ToList();

            var existing = role == null ? [] : roleTasks[role.Role_Id].Select(t => t.Task_Name).ToArray();
            if (role == null || role.Role_Description != task.Description || !AllPrivilegesJsonModel.AreEquivalent(existing, permissions))
            {
                LogSink.LogInformation(context.Log, $"{prefix}{(role == null ? "Creating" : "Updating")} task {task.Name}.");
                // The role is read back after the write, so that a newly created one has a Role_Id
                // for the privileges below.
                if (!this.DryRun)
                    role = (await DB.Security_GetRolesAsync(await DB.Security_CreateOrUpdateRoleAsync(role?.Role_Id, task.Name, task.Description, string.Join(',', ids)))).First();
            }

            // In a dry run a new task has no role, so every privilege it lists is logged as an
            // addition.
            var current = role == null ? [] : privileges[role.Role_Id].ToList();
            // Each stored privilege is put into the JSON form, so that Contains compares like with
            // like.
            var held = current.Select(p => new TaskJsonModel(task.Name, null, [p], []).Privileges[0]).ToList();

            foreach (var privilege in task.Privileges ?? [])
            {
                if (held.Contains(privilege))
                    continue;

                var principal = privilege.User ?? privilege.Group;
                LogSink.LogInformation(context.Log, $"{prefix}Adding {(privilege.Deny ? "deny" : "grant")} of task {task.Name} to {principal}.");
                if (this.DryRun)
                    continue;

                int? feedId = privilege.Feed == null ? null : (DB.Feeds_GetFeed(null, privilege.Feed) ?? throw new InvalidOperationException($"Feed \"{privilege.Feed}\" was not found.")).Feed_Id;
                int? feedGroupId = privilege.FeedGroup == null ? null : (feedGroups.FirstOrDefault(g => g.FeedGroup_Name.Equals(privilege.FeedGroup, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException($"Feed group \"{privilege.FeedGroup}\" was not found.")).FeedGroup_Id;
                // "U" or "G" marks a user or group principal; the last argument is "D" for a deny
                // and "G" for a grant.
                await DB.Security_AddPrivilegeAsync(null, principal, privilege.User != null ? "U" : "G", role.Role_Id, feedId, feedGroupId, privilege.Deny ? "D" : "G");
            }

            if (this.Mirror)
            {
                // held[i] is the JSON form of current[i]. Both were read before the additions
                // above, so privileges just added are never removed. Roles the JSON omits are left
                // alone.
                for (int i = 0; i < current.Count; i++)
                {
                    if ((task.Privileges ?? []).Contains(held[i]))
                        continue;

                    LogSink.LogInformation(context.Log, $"{prefix}Removing privilege of task {task.Name} from {current[i].Principal_Name}.");
                    if (!this.DryRun)
                        await DB.Security_RemovePrivilegeAsync(current[i].Privilege_Id);
                }
            }
        }
    }
}

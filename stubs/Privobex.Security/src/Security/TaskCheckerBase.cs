// Stand-in for the maker's security library (Privobex.Security): evaluation of privileges. The
// product supplies its privileges (LoadPrivileges); this class decides who may perform which task.
using Privobex.Extensibility.UserDirectories;

namespace Privobex.Security;

/// <summary>
/// A grant or deny of some tasks to a user or group, system-wide or for one feed or feed group.
/// </summary>
public sealed record Privilege(string PrincipalName, bool IsGroup, bool IsDeny, IReadOnlyCollection<int> TaskIds, int? FeedId = null, int? FeedGroupId = null);

/// <summary>
/// Decides whether a user may perform a task. A privilege applies to a user named by it, to members
/// of a group named by it, to everyone through the Everyone group and to every signed-in user
/// through the Authenticated group. Of the privileges that apply, those of the most specific scope
/// decide (feed, then feed group, then system-wide), and there a deny beats a grant.
/// </summary>
public abstract class TaskCheckerBase
{
    private IReadOnlyList<Privilege>? privileges;

    /// <summary>
    /// Every privilege of the product; read once and kept until <see cref="InvalidateCache"/>.
    /// </summary>
    protected abstract IEnumerable<Privilege> LoadPrivileges();
    /// <summary>
    /// The feed group a feed belongs to, so that privileges of the group apply to the feed.
    /// </summary>
    protected virtual int? GetFeedGroupId(int feedId) => null;

    protected IReadOnlyList<Privilege> Privileges => this.privileges ??= this.LoadPrivileges().ToList();

    public void InvalidateCache() => this.privileges = null;

    /// <summary>
    /// 1 when the user is granted the task, -1 when denied it, 0 when no privilege applies.
    /// </summary>
    public int FindPrivilege(IUserDirectoryUser user, ref ScopedTask task)
    {
        ArgumentNullException.ThrowIfNull(user);

        int taskId = task.TaskId;
        int? feedId = task.FeedId;
        int? feedGroupId = task.FeedGroupId ?? (feedId.HasValue ? this.GetFeedGroupId(feedId.Value) : null);

        int bestScope = 0;
        bool granted = false, denied = false;
        foreach (var p in this.Privileges)
        {
            if (!p.TaskIds.Contains(taskId) || !AppliesTo(p, user))
                continue;

            int scope;
            if (p.FeedId.HasValue)
                scope = p.FeedId == feedId ? 3 : 0;
            else if (p.FeedGroupId.HasValue)
                scope = p.FeedGroupId == feedGroupId ? 2 : 0;
            else
                scope = 1;

            if (scope == 0 || scope < bestScope)
                continue;

            if (scope > bestScope)
            {
                bestScope = scope;
                granted = denied = false;
            }

            if (p.IsDeny)
                denied = true;
            else
                granted = true;
        }

        return denied ? -1 : granted ? 1 : 0;
    }
    public int FindPrivilege(IUserDirectoryUser user, ScopedTask task) => this.FindPrivilege(user, ref task);

    public bool CanPerformTask(IUserDirectoryUser user, Enum task, int? feedId = null, int? feedGroupId = null)
    {
        var scopedTask = new ScopedTask(task, feedId, feedGroupId);
        return this.FindPrivilege(user, ref scopedTask) > 0;
    }
    /// <summary>
    /// True when some feed group grants the user the task.
    /// </summary>
    public bool CanPerformTaskInAnyFeedGroup(IUserDirectoryUser user, Enum task)
    {
        return this.Privileges
            .Where(p => p.FeedGroupId.HasValue)
            .Select(p => p.FeedGroupId)
            .Distinct()
            .Any(g => this.CanPerformTask(user, task, null, g));
    }
    /// <summary>
    /// True when any grant applies to the user, whatever its task and scope.
    /// </summary>
    public bool CanPerformAnyTask(IUserDirectoryUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        return this.Privileges.Any(p => !p.IsDeny && p.TaskIds.Count > 0 && AppliesTo(p, user));
    }

    private static bool AppliesTo(Privilege p, IUserDirectoryUser user)
    {
        if (!p.IsGroup)
            return string.Equals(p.PrincipalName, user.Name, StringComparison.OrdinalIgnoreCase);

        if (string.Equals(p.PrincipalName, UserDirectory.EveryoneGroup.Name, StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(p.PrincipalName, UserDirectory.AuthenticatedGroup.Name, StringComparison.OrdinalIgnoreCase))
            return !user.Equals(UserDirectory.AnonymousUser);

        return user.IsMemberOfGroup(p.PrincipalName);
    }
}

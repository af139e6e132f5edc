/*
 * Represents a user supplied from outside the built-in store, with name, display name, email and
 * groups fixed at construction. Membership checks combine group rows from the local user-group
 * table with the supplied group list. Equality and hashing depend only on the name, ignoring case.
 */
using System.Threading.Tasks;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
namespace Privobex.ProGet.Extensions.UserDirectories;

public sealed class ExternalUserInfo : IUserDirectoryUser
{
    public ExternalUserInfo(string name, string displayName, string email, string[] groups)
    {
        this.Name = name;
        this.DisplayName = displayName;
        this.EmailAddress = email;
        this.Groups = groups;
    }

    public string Name { get; }
    public string DisplayName { get; }
    public string EmailAddress { get; }
    public string[] Groups { get; }

    public bool IsMemberOfGroup(string groupName)
    {
        //Groups from the Users_GetUserGroups table.
        var groups = DB.Users_GetUserGroups(this.Name).Where(g => g.Group_Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
        // The database query runs on every call. The supplied array is checked only when no table
        // row matches, so "Ops" in the array makes IsMemberOfGroup("ops") true even with no row.
        return groups.Any() || this.Groups.Any(g => g.Equals(groupName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any principal that isn't an ExternalUserInfo becomes null in the cast and compares unequal.
    /// </summary>
    public bool Equals(IUserDirectoryPrincipal? other) => ExternalUserInfo.Equals(this, other as ExternalUserInfo);
    public bool Equals(IUserDirectoryUser? other) => ExternalUserInfo.Equals(this, other as ExternalUserInfo);
    public override bool Equals(object? obj) => ExternalUserInfo.Equals(this, obj as ExternalUserInfo);
    /// <summary>
    /// Uses the same case-insensitive rule as Equals, so "Alice" and "alice" hash alike. A null
    /// name hashes as the empty string.
    /// </summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);
    public static bool Equals(ExternalUserInfo? a, ExternalUserInfo? b)
    {
        // Reference check first: the same instance, or both null, counts as equal.
        if (a == b)
            return true;

        if (a is null || b is null)
            return false;

        return string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Verifies that this user is a member of the specified group.
    /// </summary>
    /// <param name="groupName">Name of the group to check.</param>
    /// <returns>True if the user is a member of the group; otherwise false.</returns>
    public ValueTask<bool> IsMemberOfGroupAsync(string groupName, CancellationToken cancellationToken = default) => ValueTask.FromResult(this.IsMemberOfGroup(groupName));
}

/*
 * Serves users and groups stored in ProGet's own tables through the UserDirectory contract.
 * Lookups read a user row, load that user's group rows with a second query, and wrap both in a
 * BuiltInUser. The password lookup first re-derives a PBKDF2 hash from the stored salt and
 * compares it with the stored hash. SetPassword writes a new salt and hash, optionally through a
 * caller's database context. The async overrides call the synchronous database methods and return
 * completed tasks or in-memory async sequences, so any database work happens before the caller
 * awaits.
 */
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

namespace Privobex.ProGet.Extensions.UserDirectories;

/// <summary>
/// Built-in ProGet User Directory used for managing internal ProGet Users and Groups
/// </summary>
[DisplayName("Built-In")]
[Description("This directory provides access to internally-stored users and groups, and is used by the default Admin account first installed.")]
public sealed class BuiltInUserDirectory : UserDirectory
{
    /// <summary>
    /// Only the first row from the name lookup is used. With no row the result is null, but a null
    /// or empty name throws before any database call. Groups are read here so the returned user
    /// answers membership checks without further queries.
    /// </summary>
    public static BuiltInUser? GetUser(string userName)
    {
        if (string.IsNullOrEmpty(userName))
            throw new ArgumentNullException(nameof(userName));

        var allUsers = DB.Users_GetUsers(userName);
        var user = allUsers.FirstOrDefault();
        if (user is null)
            return null;

        var allUserGroups = DB.Users_GetUserGroups(userName);

        return new BuiltInUser(user, allUserGroups);
    }
    /// <summary>
    /// An unknown user and a wrong password both give null, so callers can't tell them apart from
    /// the result. Group rows are read only after the password matches.
    /// </summary>
    public static BuiltInUser? GetUser(string userName, string password)
    {
        var allUsers = DB.Users_GetUsers(userName);
        var user = allUsers.FirstOrDefault();
        if (user is null)
            return null;

        if (!CheckPassword(password, user.Password_Bytes, user.Salt_Bytes))
            return null;

        var allUserGroups = DB.Users_GetUserGroups(userName);

        return new BuiltInUser(user, allUserGroups);
    }
    public static void SetPassword(string userName, string password, DB.Context? dbContext = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(userName, nameof(userName));

        // Each call draws a fresh 10-byte random salt, so setting the same password twice stores
        // different hashes.
        var salt = RandomNumberGenerator.GetBytes(10);
        // A null password is hashed as the empty string. The iteration count, SHA-1 and 20-byte
        // length must match those in CheckPassword, or stored hashes stop verifying.
        var passwordBytes = Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, 10000, HashAlgorithmName.SHA1, 20);

        // With a caller's context the write goes through that context; without one the static DB
        // method is used.
        if (dbContext is not null)
            dbContext.Users_SetPassword(userName, passwordBytes, salt);
        else
            DB.Users_SetPassword(userName, passwordBytes, salt);
    }
    /// <summary>
    /// Checks the password text against the password bytes.
    /// </summary>
    public static bool CheckPassword(string passwordText, byte[] passwordBytes, byte[] saltBytes)
    {
        // Re-derives with the stored salt and the same parameters SetPassword uses, then passes
        // the result and the stored bytes to AH.Equals.
        var bytes = Rfc2898DeriveBytes.Pbkdf2(passwordText, saltBytes, 10000, HashAlgorithmName.SHA1, 20);
        return AH.Equals(bytes, passwordBytes);
    }

    /// <summary>
    /// Delegates to the synchronous GetUser, so a null or empty name throws directly instead of
    /// returning a faulted task. The token is not consulted.
    /// </summary>
    public override Task<IUserDirectoryUser?> TryGetUserAsync(string userName, CancellationToken cancellationToken)
    {
        var user = GetUser(userName);
        return Task.FromResult<IUserDirectoryUser?>(user);
    }
    public override Task<IUserDirectoryGroup?> TryGetGroupAsync(string groupName, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(groupName))
            throw new ArgumentNullException(nameof(groupName));

        // Loads every group and matches ignoring case, so "Admins" finds a group stored as
        // "admins". The returned info carries the stored spelling, interned.
        var group = DB.Context.Default.Users_GetGroups().FirstOrDefault(g => string.Equals(g.Group_Name, groupName, StringComparison.OrdinalIgnoreCase));
        if (group is null)
            return Task.FromResult<IUserDirectoryGroup?>(null);

        return Task.FromResult<IUserDirectoryGroup?>(new BasicGroupInfo(string.Intern(group.Group_Name)));
    }
    public override Task<IUserDirectoryUser?> TryGetAndValidateUserAsync(string userName, string password, CancellationToken cancellationToken)
    {
        // Same synchronous path as GetUser(userName, password); null means either an unknown user
        // or a wrong password.
        var user = GetUser(userName, password);
        return Task.FromResult<IUserDirectoryUser?>(user);
    }

    public override IAsyncEnumerable<IUserDirectoryUser> FindUsersAsync(string? searchTerm, CancellationToken cancellationToken)
    {
        var allUsers = DB.Users_GetUsers(null);
        var allUserGroups = DB.Users_GetUserGroups(null);

        // A null or empty term keeps every user. Otherwise a case-insensitive substring of the
        // user name or display name matches, so "dev" matches "DevOps". GroupJoin matches user
        // names exactly, and users with no group rows get an empty group list.
        var users = allUsers
            .Where(u => string.IsNullOrEmpty(searchTerm) || u.User_Name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0 || u.Display_Name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
            .GroupJoin(allUserGroups, u => u.User_Name, g => g.User_Name, (u, groups) => new BasicUserInfo(string.Intern(u.User_Name), u.Display_Name, u.Email_Address, groups.Select(g => string.Intern(g.Group_Name))));

        // Both queries have already run; the filter and join run as the sequence is enumerated.
        return users.ToAsyncEnumerable();
    }
    public override IAsyncEnumerable<IUserDirectoryGroup> FindGroupsAsync(string? searchTerm, CancellationToken cancellationToken)
    {
        var groups = DB.Context.Default.Users_GetGroups()
            .Where(g => string.IsNullOrEmpty(searchTerm) || g.Group_Name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(g => new BasicGroupInfo(string.Intern(g.Group_Name)));

        return groups.ToAsyncEnumerable();
    }
    public override IAsyncEnumerable<IUserDirectoryPrincipal> FindPrincipalsAsync(string? searchTerm, CancellationToken cancellationToken)
    {
        // Users come first, then groups. Each half runs its own database query when it is called.
        return FindUsersAsync(searchTerm, cancellationToken).Cast<IUserDirectoryPrincipal>()
            .Concat(FindGroupsAsync(searchTerm, cancellationToken));
    }
    public override IAsyncEnumerable<IUserDirectoryUser> GetGroupMembersAsync(string groupName, CancellationToken cancellationToken)
    {
        var allUsers = DB.Users_GetUsers(null);
        var userGroups = DB.Users_GetUserGroups(null);

        // Each user is paired with its group rows, matched case-sensitively on user name. The user
        // is kept if any of those rows names groupName, ignoring case. Each member carries all of
        // its groups, not only the requested one.
        var members = allUsers
            .Select(user => new
            {
                user,
                groups = userGroups.Where(grup => user.User_Name == grup.User_Name)
            })
            .Where(a => a.groups.Any(g => string.Equals(g.Group_Name, groupName, StringComparison.OrdinalIgnoreCase)))
            .Select(a => new BuiltInUser(a.user, a.groups));

        return members.ToAsyncEnumerable();
    }

    /// <summary>
    /// Represents a user in the built-in directory.
    /// </summary>
    public sealed class BuiltInUser : BasicUserInfo
    {
        /// <summary>
        /// Null when the user is built from rows whose groups are already known. Only the
        /// name-based constructor sets it, deferring the database read until the first membership
        /// check.
        /// </summary>
        private readonly Lazy<HashSet<string>>? lazyGroups;

        public BuiltInUser(Users user, IEnumerable<UserGroups> groups)
            : base(string.Intern(user.User_Name), user.Display_Name, user.Email_Address, groups.Select(g => string.Intern(g.Group_Name)))
        {
        }
        public BuiltInUser(string name, string displayName, string emailAddress)
            : base(name, displayName, emailAddress)
        { 
            // Lazy's default mode runs GetGroups at most once, even when several threads make the
            // first call at the same time. Later checks reuse the cached set.
            this.lazyGroups = new(this.GetGroups);
        }

        public override bool IsMemberOfGroup(string groupName)
        {
            // With preloaded groups the base class answers. Otherwise the first call triggers one
            // query, and later calls look up the cached set.
            return this.lazyGroups is null
                ? base.IsMemberOfGroup(groupName)
                : this.lazyGroups.Value.Contains(groupName);
        }

        /// <summary>
        /// The set compares ignoring case, so group names differing only in case collapse to one
        /// entry and match either spelling.
        /// </summary>
        private HashSet<string> GetGroups() => DB.Users_GetUserGroups(this.Name).Select(g => string.Intern(g.Group_Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}

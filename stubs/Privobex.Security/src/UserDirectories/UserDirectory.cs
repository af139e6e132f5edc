// Stand-in for the maker's user-directory extensibility (Privobex.Extensibility.UserDirectories):
// the base of every user directory, and the built-in principals every directory shares.
using System.ComponentModel;
using System.Reflection;
using Privobex.Diagnostics;
using Privobex.Documentation;

namespace Privobex.Extensibility.UserDirectories;

/// <summary>
/// A source of users and groups. Each lookup has a synchronous and an asynchronous form; a
/// directory overrides one of them, and the other calls it.
/// </summary>
public abstract class UserDirectory
{
    /// <summary>
    /// The user of a request nobody signed in to.
    /// </summary>
    public static IUserDirectoryUser AnonymousUser { get; } = new BasicUserInfo("Anonymous");
    /// <summary>
    /// The user an API key acts as when it impersonates nobody.
    /// </summary>
    public static IUserDirectoryUser ApiKeyUser { get; } = new BasicUserInfo("API Key");
    /// <summary>
    /// The group every user, the anonymous user included, belongs to.
    /// </summary>
    public static IUserDirectoryGroup EveryoneGroup { get; } = new BasicGroupInfo("Everyone");
    /// <summary>
    /// The group every signed-in (not anonymous) user belongs to.
    /// </summary>
    public static IUserDirectoryGroup AuthenticatedGroup { get; } = new BasicGroupInfo("Authenticated");

    /// <summary>
    /// Messages the directory logs while it looks users and groups up (for testing a directory).
    /// </summary>
    public event EventHandler<LogMessageEventArgs>? MessageLogged;

    /// <summary>
    /// By default the directory's [DisplayName], or else its class name.
    /// </summary>
    public virtual RichDescription GetDescription() => new(this.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.GetType().Name);

    public virtual IUserDirectoryUser? TryGetUser(string userName) => Wait(this.TryGetUserAsync(userName, default));
    public virtual IUserDirectoryGroup? TryGetGroup(string groupName) => Wait(this.TryGetGroupAsync(groupName, default));
    public virtual IUserDirectoryUser? TryGetAndValidateUser(string userName, string password) => Wait(this.TryGetAndValidateUserAsync(userName, password, default));
    /// <summary>
    /// The user of an integrated (Windows) logon name, or null when this directory does not know
    /// it. By default the logon name is taken as a user name.
    /// </summary>
    public virtual IUserDirectoryUser? TryParseLogonUser(string logonUser) => this.TryGetUser(logonUser);
    /// <summary>
    /// The user of the given name, or else the group of that name, or null when neither exists.
    /// </summary>
    public virtual IUserDirectoryPrincipal? TryGetPrincipal(string principalName) => (IUserDirectoryPrincipal?)this.TryGetUser(principalName) ?? this.TryGetGroup(principalName);
    public virtual IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm) => ToList(this.FindUsersAsync(searchTerm, default));
    public virtual IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm) => ToList(this.FindGroupsAsync(searchTerm, default));
    public virtual IEnumerable<IUserDirectoryPrincipal> FindPrincipals(string searchTerm) => ToList(this.FindPrincipalsAsync(searchTerm, default));
    public virtual IEnumerable<IUserDirectoryUser>? GetGroupMembers(string groupName) => ToList(this.GetGroupMembersAsync(groupName, default));

    public virtual Task<IUserDirectoryUser?> TryGetUserAsync(string userName, CancellationToken cancellationToken = default) => Task.FromResult(this.TryGetUser(userName));
    public virtual Task<IUserDirectoryGroup?> TryGetGroupAsync(string groupName, CancellationToken cancellationToken) => Task.FromResult(this.TryGetGroup(groupName));
    public virtual Task<IUserDirectoryUser?> TryGetAndValidateUserAsync(string userName, string password, CancellationToken cancellationToken) => Task.FromResult(this.TryGetAndValidateUser(userName, password));
    public virtual Task<IUserDirectoryUser?> TryParseLogonUserAsync(string logonUser, CancellationToken cancellationToken = default) => Task.FromResult(this.TryParseLogonUser(logonUser));
    public virtual IAsyncEnumerable<IUserDirectoryUser> FindUsersAsync(string? searchTerm, CancellationToken cancellationToken) => this.FindUsers(searchTerm ?? string.Empty).ToAsyncEnumerable();
    public virtual IAsyncEnumerable<IUserDirectoryGroup> FindGroupsAsync(string? searchTerm, CancellationToken cancellationToken) => this.FindGroups(searchTerm ?? string.Empty).ToAsyncEnumerable();
    public virtual IAsyncEnumerable<IUserDirectoryPrincipal> FindPrincipalsAsync(string? searchTerm, CancellationToken cancellationToken) => this.FindPrincipals(searchTerm ?? string.Empty).ToAsyncEnumerable();
    public virtual IAsyncEnumerable<IUserDirectoryUser> GetGroupMembersAsync(string groupName, CancellationToken cancellationToken) => (this.GetGroupMembers(groupName) ?? []).ToAsyncEnumerable();

    protected void LogMessage(MessageLevel level, string message) => this.MessageLogged?.Invoke(this, new LogMessageEventArgs(level, message));

    private static T Wait<T>(Task<T> task) => task.GetAwaiter().GetResult();
    private static List<T> ToList<T>(IAsyncEnumerable<T> items) => items.ToListAsync().AsTask().GetAwaiter().GetResult();
}

/// <summary>
/// A user directory could not be loaded from its stored configuration.
/// </summary>
public sealed class UserDirectoryLoadException(int id, string name, Exception? innerException = null)
    : Exception($"The user directory \"{name}\" ({id}) could not be loaded.", innerException)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
}

/// <summary>
/// The signed-in user is not known to any active user directory.
/// </summary>
public sealed class UserNotFoundException(string userName) : Exception($"The user \"{userName}\" was not found.")
{
    public string UserName { get; } = userName;
}

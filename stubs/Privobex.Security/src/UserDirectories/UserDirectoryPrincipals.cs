// Stand-in for the maker's user-directory extensibility (Privobex.Extensibility.UserDirectories):
// the users and groups a directory returns.
namespace Privobex.Extensibility.UserDirectories;

/// <summary>
/// A user or group of a user directory.
/// </summary>
public interface IUserDirectoryPrincipal : IEquatable<IUserDirectoryPrincipal>
{
    string Name { get; }
    string DisplayName { get; }
}

public interface IUserDirectoryUser : IUserDirectoryPrincipal, IEquatable<IUserDirectoryUser>
{
    string EmailAddress { get; }

    bool IsMemberOfGroup(string groupName);
}

public interface IUserDirectoryGroup : IUserDirectoryPrincipal
{
}

/// <summary>
/// A user with a fixed set of groups. Names compare without regard to case.
/// </summary>
public class BasicUserInfo : IUserDirectoryUser
{
    private readonly HashSet<string> groups;

    /// <summary>
    /// A missing display name is the user name; missing groups are none.
    /// </summary>
    public BasicUserInfo(string name, string? displayName = null, string? emailAddress = null, IEnumerable<string>? groups = null)
    {
        this.Name = name ?? throw new ArgumentNullException(nameof(name));
        this.DisplayName = displayName ?? name;
        this.EmailAddress = emailAddress ?? string.Empty;
        this.groups = new HashSet<string>(groups ?? [], StringComparer.OrdinalIgnoreCase);
    }

    public string Name { get; }
    public string DisplayName { get; }
    public string EmailAddress { get; }

    public virtual bool IsMemberOfGroup(string groupName) => this.groups.Contains(groupName);

    public bool Equals(IUserDirectoryUser? other) => this.Equals((IUserDirectoryPrincipal?)other);
    public bool Equals(IUserDirectoryPrincipal? other) => other is IUserDirectoryUser && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object? obj) => this.Equals(obj as IUserDirectoryPrincipal);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name);
    public override string ToString() => this.Name;
}

/// <summary>
/// A group known by name only. Names compare without regard to case.
/// </summary>
public class BasicGroupInfo(string name) : IUserDirectoryGroup
{
    public string Name { get; } = name;
    public string DisplayName => this.Name;

    public bool Equals(IUserDirectoryPrincipal? other) => other is IUserDirectoryGroup && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object? obj) => this.Equals(obj as IUserDirectoryPrincipal);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name);
    public override string ToString() => this.Name;
}

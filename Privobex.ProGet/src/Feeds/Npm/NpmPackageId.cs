namespace Privobex.ProGet.Feeds.Npm;

/// <summary>
/// An npm package name, with its scope when it has one: "name" or "@scope/name". The scope keeps
/// its leading '@', as npm package groups are stored.
/// </summary>
public sealed class NpmPackageId : IEquatable<NpmPackageId>
{
    public NpmPackageId(string name, string? scope)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        this.Name = name;
        this.Scope = string.IsNullOrEmpty(scope) ? null : "@" + scope.TrimStart('@');
    }

    public string Name { get; }
    public string? Scope { get; }

    /// <summary>
    /// Parses "name" or "@scope/name".
    /// </summary>
    public static NpmPackageId Parse(string? s)
    {
        if (string.IsNullOrEmpty(s))
            throw new FormatException("Invalid npm package name.");

        if (s.StartsWith('@'))
        {
            int slash = s.IndexOf('/');
            if (slash <= 1 || slash == s.Length - 1)
                throw new FormatException($"Invalid scoped npm package name: {s}");

            return new NpmPackageId(s[(slash + 1)..], s[..slash]);
        }

        return new NpmPackageId(s, null);
    }

    public bool Equals(NpmPackageId? other) => other is not null && this.Name == other.Name && this.Scope == other.Scope;
    public override bool Equals(object? obj) => this.Equals(obj as NpmPackageId);
    public override int GetHashCode() => HashCode.Combine(this.Name, this.Scope);
    public override string ToString() => this.Scope == null ? this.Name : $"{this.Scope}/{this.Name}";
}

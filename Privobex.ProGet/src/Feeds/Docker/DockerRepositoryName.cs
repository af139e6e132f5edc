/*
 * Represents a repository name as an optional namespace plus a repository. Parse builds it from a
 * slash-separated string, ToString rebuilds that form, and equality and hashing ignore case.
 */
#nullable enable

namespace Privobex.ProGet.Feeds.Docker;

[Serializable]
public sealed class DockerRepositoryName : IEquatable<DockerRepositoryName>
{
    public DockerRepositoryName(string? namespaceName, string repositoryName)
    {
        if (string.IsNullOrEmpty(repositoryName))
            throw new ArgumentNullException(nameof(repositoryName));

        this.Namespace = AH.NullIf(namespaceName, string.Empty);
        this.Repository = repositoryName;
    }

    public string? Namespace { get; }
    public string Repository { get; }

    public override string ToString() => string.IsNullOrEmpty(this.Namespace) ? this.Repository : this.Namespace + "/" + this.Repository;

    public static DockerRepositoryName Parse(string s)
    {
        // Empty or whitespace-only input throws ArgumentNullException rather than giving an empty
        // name.
        if (string.IsNullOrWhiteSpace(s))
            throw new ArgumentNullException(nameof(s));

        // Splits at the first slash only. For example, "library/nginx/alpine" gives namespace
        // "library" and repository "nginx/alpine", while "nginx" gives a null namespace.
        var parts = s.Split(['/'], 2);
        if (parts.Length < 2)
            return new DockerRepositoryName(null, parts[0]);
        else
            return new DockerRepositoryName(parts[0], parts[1]);
    }

    public bool Equals(DockerRepositoryName? other)
    {
        return
            string.Equals(this.Namespace, other!.Namespace, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(this.Repository, other.Repository, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object? obj)
    {
        if (obj is DockerRepositoryName drn)
            return this.Equals(drn);
        else
            return false;
    }

    public override int GetHashCode()
    {
        // A null namespace is hashed as an empty string. Names that differ only in case get the
        // same hash, in line with the case-insensitive Equals.
        return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Namespace ?? string.Empty)
            ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.Repository);
    }
}

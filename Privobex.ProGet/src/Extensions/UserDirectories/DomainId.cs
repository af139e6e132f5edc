/*
 * Identifies a directory account by a domain plus an id, compared without regard to case.
 * GetFromSearchResult builds one from an LDAP search result: it prefers userPrincipalName split at
 * '@', and falls back to sAMAccountName or name for the id and to the entry path's DC= parts for
 * the domain. GetFromSearchResultEx always uses those fallbacks. Parse reads "id@domain" or
 * "domain\id" text. Equality and hashing both ignore case, so instances work as dictionary keys.
 */
using System.DirectoryServices;
using Privobex.ProGet.WebApplication.Security.UserDirectory;

namespace Privobex.ProGet.Extensions.UserDirectories;

public sealed class DomainId(string domain, string id) : IEquatable<DomainId>
{
    public string Domain { get; } = domain;
    /// <summary>
    /// A null or empty id throws ArgumentNullException, though a whitespace-only id passes; Domain
    /// gets no check.
    /// </summary>
    public string Id { get; } = string.IsNullOrEmpty(id) ? throw new ArgumentNullException(nameof(id)) : id;

    public static DomainId? GetFromSearchResult(SearchResult result)
    {
        string? id = null;
        string? domain = null;

        string? principalName = LdapDirectoryBase.GetSearchResultPropertyValue(result, "userPrincipalName");
        if (!string.IsNullOrWhiteSpace(principalName))
        {
            // Splits on the first '@' only; empty pieces are dropped, so "@corp" yields id "corp"
            // and no domain.
            var idDomain = (principalName).Split(['@'], 2, StringSplitOptions.RemoveEmptyEntries);
            if (idDomain.Length >= 1)
            {
                id = idDomain[0];

                if (idDomain.Length > 1)
                    domain = idDomain[1];
            }
        }

        // Falls back to sAMAccountName, then name, when the principal name gave no id.
        if (string.IsNullOrWhiteSpace(id))
        {
            id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "sAMAccountName");
            if (string.IsNullOrWhiteSpace(id))
                id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "name");
        }

        if (string.IsNullOrWhiteSpace(domain))
            domain = string.Join(".", [.. result.Path.Split(',').Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p["DC=".Length..])]);

        // Returns null here instead of letting the constructor throw, so callers can skip entries
        // that lack an id or domain.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(domain))
        {
            return null;
        }

        return new DomainId(domain, id);
    }
    /// <summary>
    /// Ignores userPrincipalName, so both id and domain always come from the account name and path.
    /// </summary>
    public static DomainId? GetFromSearchResultEx(SearchResult result)
    {
        string? id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "sAMAccountName");
        if (string.IsNullOrWhiteSpace(id))
            id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "name");
        string? domain = string.Join(".", [.. result.Path.Split(',').Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p["DC=".Length..])]);

        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(domain))
        {
            return null;
        }

        return new DomainId(domain, id);
    }
    /// <summary>
    /// The '@' form is tried first, so "a\b@c" gives domain "c" and id "a\b"; "user@" leaves one
    /// piece and falls through to the backslash form.
    /// </summary>
    public static DomainId? Parse(string principalName)
    {
        var result = principalName.Split(['@'], 2, StringSplitOptions.RemoveEmptyEntries);
        if (result.Length == 2)
            return new DomainId(result[1], result[0]);

        // Here the domain comes before the separator, the reverse of the '@' form.
        result = principalName.Split(['\\'], 2, StringSplitOptions.RemoveEmptyEntries);

        if (result.Length == 2)
            return new DomainId(result[0], result[1]);

        return null;
    }

    public bool Equals(DomainId? other)
    {
        // Reference equality via ==, since the type does not overload the operator.
        if (this == other)
            return true;

        if (other is null)
            return false;

        return string.Equals(this.Domain, other.Domain, StringComparison.OrdinalIgnoreCase)
            && string.Equals(this.Id, other.Id, StringComparison.OrdinalIgnoreCase);
    }
    public override bool Equals(object? obj)
    {
        return this.Equals(obj as DomainId);
    }
    public override int GetHashCode()
    {
        // Case-insensitive hashing to stay consistent with Equals.
        return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Domain) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.Id);
    }
    /// <summary>
    /// Always renders the '@' form, even for a value parsed from "domain\id".
    /// </summary>
    public override string ToString() => this.Id + "@" + this.Domain;
}

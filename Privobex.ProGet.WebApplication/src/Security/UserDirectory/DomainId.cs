/*
 * Represents a directory principal as an account id paired with a domain, compared without regard
 * to case. The static factories build a DomainId either from an LDAP SearchResult or from a typed
 * name in "id@domain" or "DOMAIN\id" form. From a SearchResult, attributes are read through
 * LdapDirectoryBase.GetSearchResultPropertyValue, and the domain can also come from the DC= parts
 * of the entry's path. Each factory returns null when it cannot find both an id and a domain.
 */
using System;
using System.DirectoryServices;
using System.Linq;

namespace Privobex.ProGet.WebApplication.Security.UserDirectory
{
    internal sealed class DomainId : IEquatable<DomainId>
    {
        /// <summary>
        /// The id must be non-empty, but the domain is not checked and may be null.
        /// </summary>
        public DomainId(string domain, string id)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException("id");

            this.Domain = domain;
            this.Id = id;
        }

        public string Domain { get; }
        public string Id { get; }

        public static DomainId GetFromSearchResult(SearchResult result)
        {
            var id = (string)null;
            var domain = (string)null;

            var upn = LdapDirectoryBase.GetSearchResultPropertyValue(result, "userPrincipalName");
            if (!string.IsNullOrWhiteSpace(upn))
            {
                // Splitting into at most two pieces keeps any further '@' characters inside the
                // domain part.
                var parts = upn.Split(new[] { '@' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0)
                {
                    id = parts[0];
                    if (parts.Length > 1)
                        domain = parts[1];
                }
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "sAMAccountName");
                if (string.IsNullOrWhiteSpace(id))
                    id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "name");
            }

            if (string.IsNullOrWhiteSpace(domain))
            {
                domain =
                    string.Join(
                        ".",
                        result.Path
                            .Split(',')
                            .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                            .Select(p => p.Substring("DC=".Length))
                    );
            }

            // A result missing either part yields null and not a partial DomainId.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(domain))
                return null;

            return new DomainId(domain, id);
        }
        /// <summary>
        /// Ignores userPrincipalName. The id comes from sAMAccountName or name, and the domain
        /// comes only from the path's DC= parts, so a UPN suffix that differs from the DC path
        /// never affects the result.
        /// </summary>
        public static DomainId GetFromSearchResultEx(SearchResult result)
        {
            string id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "sAMAccountName");
            if (string.IsNullOrWhiteSpace(id))
                id = LdapDirectoryBase.GetSearchResultPropertyValue(result, "name");

            string domain = string.Join(".", result.Path.Split(',').Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring("DC=".Length)));

            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(domain))
                return null;

            return new DomainId(domain, id);
        }
        /// <summary>
        /// Tries "id@domain" first, then "DOMAIN\id". A bare name, or one with an empty side such
        /// as "jdoe@", returns null, and a null input throws inside Split.
        /// </summary>
        public static DomainId Parse(string principalName)
        {
            var parts = principalName.Split(new[] { '@' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                return new DomainId(parts[1], parts[0]);
            }

            parts = principalName.Split(new[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                return new DomainId(parts[0], parts[1]);
            }

            return null;
        }

        public bool Equals(DomainId other)
        {
            if (object.ReferenceEquals(this, other))
                return true;
            if (other == null)
                return false;

            return string.Equals(this.Domain, other.Domain, StringComparison.OrdinalIgnoreCase) && string.Equals(this.Id, other.Id, StringComparison.OrdinalIgnoreCase);
        }
        public override bool Equals(object obj)
        {
            return this.Equals(obj as DomainId);
        }
        /// <summary>
        /// Uses the same ordinal case-insensitive comparison as Equals, so "JDOE@CORP" and
        /// "jdoe@corp" produce equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Domain) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.Id);
        }
        /// <summary>
        /// Always prints in the id@domain form, so the parsed name "CORP\jdoe" prints as
        /// "jdoe@CORP".
        /// </summary>
        public override string ToString()
        {
            return this.Id + "@" + this.Domain;
        }
    }
}

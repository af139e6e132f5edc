/*
 * Shared base for LDAP-backed user directories. Subclasses supply user and group lookup and
 * search, and this class combines them into principal lookup and search. It also holds LDAP
 * helpers: hex escaping of special characters, the matching unescape, extraction of group names
 * from the memberof attribute, and reading a single attribute value from a SearchResult, which
 * DomainId relies on.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.ProGet.WebApplication.Security.UserDirectory
{
    internal abstract class LdapDirectoryBase : Privobex.Extensibility.UserDirectories.UserDirectory
    {
        /// <summary>
        /// Escape replaces these characters: comma, backslash, #, +, &lt;, &gt;, semicolon, double
        /// quote, = and both parentheses.
        /// </summary>
        private static readonly LazyRegex LdapEscapeRegex = new LazyRegex(@"[,\\#+<>;""=()]", RegexOptions.Compiled);
        /// <summary>
        /// Matches a backslash followed by either two hex digits or any single character, the two
        /// escape forms that Unescape reverses.
        /// </summary>
        private static readonly LazyRegex LdapUnescapeRegex = new LazyRegex(@"\\([a-fA-F0-9]{2}|.)", RegexOptions.Compiled);
        /// <summary>
        /// Splits on commas that are not preceded by a backslash, so an escaped comma inside a name
        /// stays in one component.
        /// </summary>
        private static readonly LazyRegex LdapSplitRegex = new LazyRegex(@"(?<!\\),", RegexOptions.Compiled);

        public abstract override IUserDirectoryUser TryGetUser(string userName);
        public abstract override IUserDirectoryGroup TryGetGroup(string groupName);
        public abstract override IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm);
        public abstract override IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm);
        protected LdapDirectoryBase()
        {
        }

        /// <summary>
        /// Tries users before groups, so when a user and a group share a name, the user is
        /// returned. A null or empty name throws.
        /// </summary>
        public override IUserDirectoryPrincipal TryGetPrincipal(string principalName)
        {
            if (string.IsNullOrEmpty(principalName))
                throw new ArgumentNullException("principalName");

            var user = this.TryGetUser(principalName);
            if (user != null)
                return user;

            return this.TryGetGroup(principalName);
        }
        /// <summary>
        /// Lists users first, then groups. Both searches are called here, but their results are
        /// read only as the caller enumerates.
        /// </summary>
        public override IEnumerable<IUserDirectoryPrincipal> FindPrincipals(string searchTerm)
        {
            return this.FindUsers(searchTerm).AsEnumerable<IUserDirectoryPrincipal>().Concat(this.FindGroups(searchTerm));
        }

        protected static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;

            // Each matched character becomes a backslash followed by its two-digit uppercase hex
            // code, so "a,b" becomes "a\2Cb".
            return LdapEscapeRegex.Replace(s, m => "\\" + ((byte)m.Value[0]).ToString("X2"));
        }
        protected static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;

            return LdapUnescapeRegex.Replace(
                s,
                m =>
                {
                    // Drops the backslash. A two-character remainder is read as hex, so "\2C"
                    // gives ",", while any other single character, as in "\,", is returned as it
                    // is.
                    var value = m.Value.Substring(1);
                    if (value.Length == 2)
                        return ((char)byte.Parse(value, System.Globalization.NumberStyles.HexNumber)).ToString();

                    return value;
                }
            );
        }
        /// <summary>
        /// Returns a case-insensitive set of the CN values found in each memberof distinguished
        /// name, and an empty set for a null result or one without memberof. For example, "CN=Dev\,
        /// Team,OU=Groups,DC=corp" splits into three components, and only "Dev, Team" is added,
        /// because the key must be exactly "CN".
        /// </summary>
        protected HashSet<string> ExtractGroups(SearchResult result)
        {
            if (result == null || !result.Properties.Contains("memberof"))
                return new HashSet<string>(Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            
            var groupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in result.Properties["memberof"])
            {
                var value = group.ToString();
                var ldapValues = LdapSplitRegex.Split(value);
                foreach (var ldapValue in ldapValues)
                {
                    var parts = ldapValue.Split('=');
                    if (parts[0] == "CN")
                    {
                        var groupName = Unescape(parts[1]);
                        groupNames.Add(groupName);
                    }
                }
            }

            return groupNames;
        }
        /// <summary>
        /// Returns the first value as text, or an empty string when the attribute has no values;
        /// DomainId's factories treat that empty string as missing.
        /// </summary>
        internal static string GetSearchResultPropertyValue(SearchResult sr, string propertyName)
        {
            var property = sr.Properties[propertyName];

            if (property.Count == 0)
                return string.Empty;

            return property[0].ToString();
        }
    }
}

/*
 * Defines the lookup contract shared by the built-in, LDAP and multiple-domain LDAP user
 * directories, and exposes one shared instance of each. Callers pick an instance and resolve names
 * or run searches; derived classes supply the actual user and group queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ProGet.WebApplication.Security.UserDirectory
{
    /// <summary>
    /// Base class for a directory of users and optionally groups.
    /// </summary>
    internal abstract class DirectoryBase
    {
        /// <summary>
        /// The constructor is protected, so outside code reaches directories through these shared
        /// instances rather than creating its own.
        /// </summary>
        public static readonly DirectoryBase BuiltIn = new BuiltInDirectory();
        public static readonly DirectoryBase Ldap = new LdapDirectory();
        public static readonly DirectoryBase LdapMultipleDomain = new LdapMultipleDomainDirectory();

        protected DirectoryBase()
        {
        }

        public abstract string Name { get; }
        /// <summary>
        /// Tries a user first and falls back to a group, so a name that matches both resolves to
        /// the user. Returns null when neither exists, and throws ArgumentNullException for null or
        /// empty names.
        /// </summary>
        public virtual IPrincipal GetPrincipal(string principalName)
        {
            if (string.IsNullOrEmpty(principalName))
                throw new ArgumentNullException("principalName");

            IPrincipal principal = this.GetUser(principalName);
            if (principal == null)
                principal = this.GetGroup(principalName);

            return principal;
        }
        public abstract UserInfo GetUser(string userName);
        public abstract UserInfo GetUser(string userName, string password);
        public abstract GroupInfo GetGroup(string groupName);
        /// <summary>
        /// Searches users and groups with the same text and returns them merged and sorted by
        /// display name. The sort runs only when the result is enumerated.
        /// </summary>
        public virtual IEnumerable<IPrincipal> FindUsersAndGroups(string searchText)
        {
            return this.FindUsers(searchText)
                .Cast<IPrincipal>()
                .Concat(this.FindGroups(searchText))
                .OrderBy(p => p.DisplayName);
        }
        public abstract IEnumerable<UserInfo> FindUsers(string searchText);
        public abstract IEnumerable<GroupInfo> FindGroups(string searchText);
    }
}

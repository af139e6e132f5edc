/*
 * Looks up users and groups across the domains of the current Active Directory forest by querying
 * its global catalog, identifying users by userPrincipalName. Exact lookups first turn the account
 * name into a Windows security identifier and then search for that SID. The Find methods instead
 * run prefix searches on escaped text. Users created here load their group memberships lazily from
 * the memberOf attribute of a second global-catalog query. Each search opens its own searcher and
 * disposes it before returning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace Privobex.ProGet.WebApplication.Security.UserDirectory
{
    internal class LdapMultipleDomainDirectory : LdapDirectory
    {
        public LdapMultipleDomainDirectory()
        {
            // Users are keyed by userPrincipalName, so user names produced here take that form.
            this.UserNamePropertyName = "userPrincipalName";
        }

        public override string Name
        {
            get { return "LDAP - Multiple Domains"; }
        }
        /// <summary>
        /// Returns null when the account name cannot be mapped to a SID or when no user object in
        /// the catalog has that SID.
        /// </summary>
        public override UserInfo GetUser(string userName)
        {
            var sr = FindObjectByAccountName(userName, this.UsersFilterBase);
            if (sr == null)
                return null;
            return CreateUserFromSearchResult(sr);
        }
        public override GroupInfo GetGroup(string groupName)
        {
            var sr = FindObjectByAccountName(groupName, this.GroupFilterBase);
            if (sr == null)
                return null;
            // A group object without a name attribute is treated as not found.
            if (sr.Properties["name"].Count == 0)
                return null;
            return new GroupInfo(sr.Properties["name"][0].ToString());
        }
        public override IEnumerable<UserInfo> FindUsers(string searchText)
        {
            // Null or empty text returns nothing instead of building a wildcard-only filter.
            if (string.IsNullOrEmpty(searchText))
                return Enumerable.Empty<UserInfo>();

            var escapedSearchText = EscapeFilterValue(searchText);

            using (var searcher = CreateGlobalCatalogSearcher())
            {
                // search by username first
                var filterTxt = string.Format("({0}={1}*)", this.UserNamePropertyName, escapedSearchText);
                // secondly, search by display name
                filterTxt = string.Format("(|({0}={1}*){2})", this.DisplayNamePropertyName, escapedSearchText, filterTxt);
                // Wraps the alternatives with the base user filter. For search text "jo" the final
                // filter is (&{UsersFilterBase}(|({display name
                // property}=jo*)(userPrincipalName=jo*))), matching names that start with the
                // text.
                filterTxt = string.Format("(&{0}{1})", this.UsersFilterBase, filterTxt);
                searcher.Filter = filterTxt;

                // The results are copied into a list before the using blocks dispose the
                // collection and searcher, so callers never enumerate a disposed result set.
                using (var results = searcher.FindAll())
                    return results
                    .Cast<SearchResult>()
                    .Select(sr => this.CreateUserFromSearchResult(sr))
                    .ToList();
            }
        }
        public override IEnumerable<GroupInfo> FindGroups(string searchText)
        {
            if (string.IsNullOrEmpty(searchText))
                return Enumerable.Empty<GroupInfo>();

            using (var searcher = CreateGlobalCatalogSearcher())
            {
                // Groups are matched by a prefix of their CN, and results lacking a name attribute
                // are dropped by the Where below.
                var filterTxt = string.Format("(&{0}(CN={1}*))", this.GroupFilterBase, EscapeFilterValue(searchText));
                searcher.Filter = filterTxt;
                
                using (var results = searcher.FindAll())
                    return results
                    .Cast<SearchResult>()
                    .Select(sr => this.CreateGroupFromSearchResult(sr))
                    .Where(g => g != null)
                    .ToList();
            }
        }

        protected GroupInfo CreateGroupFromSearchResult(SearchResult sr)
        {
            if (sr.Properties["name"].Count == 0)
                return null;

            return new GroupInfo(sr.Properties["name"][0].ToString());
        }
        protected override LdapUserInfo CreateUserFromSearchResult(SearchResult sr)
        {
            return new LdapMultiDomainUserInfo(
                GetSearchResultProperty(sr, this.UserNamePropertyName),
                GetSearchResultProperty(sr, this.DisplayNamePropertyName),
                GetSearchResultProperty(sr, this.EmailAddressPropertyName)
            );
        }

        /// <summary>
        /// Replaces the characters that carry meaning in an LDAP filter with a backslash and two
        /// hex digits, so user text can only match literally. For example, "a*(b)" becomes
        /// "a\2a\28b\29".
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\':
                        sb.Append(@"\5c");
                        break;
                    case '*':
                        sb.Append(@"\2a");
                        break;
                    case '(':
                        sb.Append(@"\28");
                        break;
                    case ')':
                        sb.Append(@"\29");
                        break;
                    case '\0':
                        sb.Append(@"\00");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }
        /// <summary>
        /// Binds to the global catalog of the forest the process belongs to, which lets one search
        /// cover its domains.
        /// </summary>
        private static DirectorySearcher CreateGlobalCatalogSearcher()
        {
            #pragma warning disable CA2000 // Dispose objects before losing scope
            return new DirectorySearcher(
                new DirectoryEntry("GC://" + Forest.GetCurrentForest().Name)
            );
            #pragma warning restore CA2000
        }
        /// <summary>
        /// Returns an empty string rather than null when the attribute is absent, so user fields
        /// built from search results are never null.
        /// </summary>
        private static string GetSearchResultProperty(SearchResult sr, string propName)
        {
            if (sr.Properties[propName].Count == 0)
                return string.Empty;
            else
                return sr.Properties[propName][0].ToString();
        }
        [Conditional("DEBUG")]
        private static void DebugProperties(SearchResult sr)
        {
            var userResults = new Dictionary<string, string>();
            foreach (var pName in sr.Properties.PropertyNames)
            {
                var propName = pName.ToString();
                userResults.Add(propName, GetSearchResultProperty(sr, propName));
            }
        }
        /// <summary>
        /// Asks Windows to resolve the account name to its SID string. An unknown account yields
        /// null instead of an exception.
        /// </summary>
        private static string GetAccountSid(string accountName)
        {
            var account = new NTAccount(accountName);
            try
            {
                var sid = account.Translate(typeof(SecurityIdentifier));
                return sid.ToString();
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }
        }
        /// <summary>
        /// The SID lookup comes before the search so the filter can use an exact objectSid match.
        /// additionalFilter narrows the match to users or groups.
        /// </summary>
        private SearchResult FindObjectByAccountName(string accountName, string additionalFilter)
        {
            using (var searcher = CreateGlobalCatalogSearcher())
            {
                string sid = GetAccountSid(accountName);
                if (sid == null)
                    return null;

                searcher.Filter = string.Format("(&{0}(objectSid={1}))", additionalFilter, sid);
                return searcher.FindOne();
            }
        }

        /// <summary>
        /// A user whose group list is fetched from the directory on the first read of Groups and
        /// then kept for the life of the instance.
        /// </summary>
        protected sealed class LdapMultiDomainUserInfo : LdapUserInfo
        {
            private Lazy<HashSet<string>> groups;

            public LdapMultiDomainUserInfo(string userName, string displayName, string emailAddress)
                : base(userName, displayName, emailAddress)
            {
                this.groups = new Lazy<HashSet<string>>(this.GetAllGroups);
            }

            public override IEnumerable<string> Groups
            {
                get { return this.groups.Value; }
            }

            private HashSet<string> GetAllGroups()
            {
                return GetGroupNames(this.UserName)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            /// <summary>
            /// Escapes the UPN with the base class pattern, prefixing each match with a backslash,
            /// then fetches the single object with that UPN. A missing name or object gives no
            /// groups.
            /// </summary>
            private static IEnumerable<string> GetGroupNames(string userPrincipalName)
            {
                if (string.IsNullOrEmpty(userPrincipalName))
                    return Enumerable.Empty<string>();

                userPrincipalName = LdapDirectory.LdapEscapeRegex.Replace(userPrincipalName, @"\$0");

                using (var searcher = CreateGlobalCatalogSearcher())
                {
                    searcher.Filter = string.Format("(userPrincipalName={0})", userPrincipalName);
                    var sr = searcher.FindOne();
                    if (sr == null)
                        return Enumerable.Empty<string>();

                    return ExtractGroupNames(sr);
                }
            }
            /// <summary>
            /// Each memberOf value is split with the base class pattern, and every piece whose
            /// attribute is exactly "CN" (case-sensitive) adds its value after unescaping.
            /// </summary>
            private static IEnumerable<string> ExtractGroupNames(SearchResult result)
            {
                if (result == null || !result.Properties.Contains("memberof"))
                    return Enumerable.Empty<string>();

                // This set is case-sensitive; GetAllGroups rebuilds it ignoring case, so names
                // differing only in case end up as one.
                var names = new HashSet<string>();
                foreach (var groupValue in result.Properties["memberof"])
                {
                    var groupStr = groupValue.ToString();
                    var groupNames = LdapDirectory.LdapSplitRegex.Split(groupStr);

                    foreach (var name in groupNames)
                    {
                        var parts = name.Split('=');
                        if (parts[0] == "CN")
                        {
                            var unescapedValue = LdapDirectory.LdapUnescapeRegex.Replace(parts[1], "$1");
                            names.Add(unescapedValue);
                        }
                    }
                }

                return names;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Web.Security
{
    /// <summary>
    /// Users and groups of the web application, looked up in the enabled user directories in the
    /// order of their ids; the first directory that knows a name answers for it.
    /// </summary>
    public static class WebSecurity
    {
        /// <summary>
        /// The id the built-in directory is stored under (resetadminpassword recreates it there).
        /// </summary>
        public const int BuiltInDirectoryId = 1;
        /// <summary>
        /// WebUserContext.ClearCache removes every cache entry with this prefix.
        /// </summary>
        private const string UserCachePrefix = "inedopg_userinfo:";

        private static Lazy<IReadOnlyList<Tuple<Tables.UserDirectories, UserDirectory>>> userDirectories = new(LoadUserDirectories);

        /// <summary>
        /// Every stored directory, enabled or not, with its loaded instance. Reading the value
        /// throws <see cref="UserDirectoryLoadException"/> when a configuration cannot be loaded,
        /// until <see cref="ClearCache"/> is called.
        /// </summary>
        public static Lazy<IReadOnlyList<Tuple<Tables.UserDirectories, UserDirectory>>> UserDirectories => userDirectories;
        public static IEnumerable<UserDirectory> ActiveUserDirectories => UserDirectories.Value.Where(d => d.Item1.Enabled_Indicator).Select(d => d.Item2);
        public static bool BuiltInActive => ActiveUserDirectories.Any(d => d is BuiltInUserDirectory);
        public static bool UsingOnlyBuiltIn => ActiveUserDirectories.All(d => d is BuiltInUserDirectory);
        /// <summary>
        /// The 6.1 preview let several directories be enabled at once; this version always works
        /// that way.
        /// </summary>
        public static bool UseV61PreviewFeatures => true;
        /// <summary>
        /// True while the built-in Admin user still signs in with the password "Admin".
        /// </summary>
        public static bool DefaultAdminCredentialsEnabled => BuiltInActive && BuiltInUserDirectory.GetUser("Admin", "Admin") is not null;
        public static IUserDirectoryUser? UserInfo => UserContext.Current?.UserInfo;
        public static bool IsUserAnonymous => Equals(UserInfo, UserDirectory.AnonymousUser);

        /// <summary>
        /// Reloads the directories and forgets cached users and privileges.
        /// </summary>
        public static void ClearCache()
        {
            userDirectories = new(LoadUserDirectories);
            WebUserContext.ClearCache();
        }

        public static IUserDirectoryUser? GetUser(string userName) => ActiveUserDirectories.Select(d => d.TryGetUser(userName)).FirstOrDefault(u => u is not null);
        /// <summary>
        /// The user whose name and password one of the directories accepts, or null.
        /// </summary>
        public static IUserDirectoryUser? GetUser(string userName, string password) => ActiveUserDirectories.Select(d => d.TryGetAndValidateUser(userName, password)).FirstOrDefault(u => u is not null);
        public static IUserDirectoryGroup? GetGroup(string groupName) => ActiveUserDirectories.Select(d => d.TryGetGroup(groupName)).FirstOrDefault(g => g is not null);
        public static IUserDirectoryUser? TryParseLogonUser(string logonUser) => ActiveUserDirectories.Select(d => d.TryParseLogonUser(logonUser)).FirstOrDefault(u => u is not null);
        public static IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm) => ActiveUserDirectories.SelectMany(d => d.FindUsers(searchTerm)).ToList();
        public static IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm) => ActiveUserDirectories.SelectMany(d => d.FindGroups(searchTerm)).ToList();
        public static IEnumerable<IUserDirectoryUser> GetGroupMembers(string groupName) => ActiveUserDirectories.SelectMany(d => d.GetGroupMembers(groupName) ?? []).ToList();

        /// <summary>
        /// The signed-in user of the request, or null when no directory knows the name.
        /// </summary>
        public static IUserDirectoryUser? LoadCachedUser(AhHttpContext context) => LoadCachedUser(context.Cache, context.User?.Identity?.Name);
        /// <summary>
        /// Users are kept for ProGetConfig.Web.PrivilegeCacheExpiration minutes; unknown names are
        /// not cached.
        /// </summary>
        public static IUserDirectoryUser? LoadCachedUser(AhHttpCache cache, string? userName)
        {
            if (string.IsNullOrEmpty(userName))
                return null;

            var key = UserCachePrefix + userName.ToLowerInvariant();
            if (cache[key] is IUserDirectoryUser cached)
                return cached;

            var user = GetUser(userName);
            if (user is not null)
                cache.Add(key, user, DateTime.UtcNow.AddMinutes(ProGetConfig.Web.PrivilegeCacheExpiration));

            return user;
        }
        /// <summary>
        /// Records a user signed in by an outside provider (SAML) in the built-in directory, so
        /// privileges and group memberships can be given to it, and caches the user as given.
        /// </summary>
        public static void EnsureUser(IUserDirectoryUser user)
        {
            if (BuiltInUserDirectory.GetUser(user.Name) is null)
                DB.Users_CreateOrUpdateUser(user.Name, user.DisplayName, user.EmailAddress, null);

            AhHttpContext.Current?.Cache.Add(UserCachePrefix + user.Name.ToLowerInvariant(), user, DateTime.UtcNow.AddMinutes(ProGetConfig.Web.PrivilegeCacheExpiration));
        }

        private static IReadOnlyList<Tuple<Tables.UserDirectories, UserDirectory>> LoadUserDirectories()
        {
            return DB.UserDirectories_GetDirectories()
                .Select(d =>
                {
                    try
                    {
                        return Tuple.Create(d, Persistence.DeserializeFromPersistedObjectXml<UserDirectory>(d.UserDirectory_Configuration, throwOnError: true) ?? throw new FormatException("The configuration is empty."));
                    }
                    catch (Exception ex)
                    {
                        throw new UserDirectoryLoadException(d.UserDirectory_Id, d.UserDirectory_Name, ex);
                    }
                })
                .ToList();
        }
    }
}

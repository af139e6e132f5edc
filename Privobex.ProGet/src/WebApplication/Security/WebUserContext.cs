using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.Security
{
    internal static class WebUserContext
    {
        public static bool IsAvailable => UserContext.Current?.IsAvailable == true;
        /// <summary>
        /// Compares the current user against the shared anonymous user object, so a missing context
        /// (null user) is not treated as anonymous.
        /// </summary>
        public static bool IsAnonymous => object.Equals(UserContext.Current?.UserInfo, Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser);
        public static IUserDirectoryUser UserInfo => UserContext.Current?.UserInfo;

        public static void ClearCache()
        {
            UserContext.InvalidateCache();

            // Cached user-info entries are keyed by a fixed prefix; without removing them, changed
            // privileges or group memberships would keep applying until those entries expire.
            foreach (var cacheItem in (IEnumerable<KeyValuePair<string, object>>)AhHttpContext.Current?.Cache ?? [])
            {
                var key = cacheItem.Key;
                if (key?.StartsWith("inedopg_userinfo:") == true)
                    AhHttpContext.Current?.Cache?.Remove(key);
            }
        }

        /// <summary>
        /// Returns whether the current user has any privileges in ProGet.
        /// </summary>
        public static bool HasPrivileges()
        {
            return UserContext.Current?.CanPerformAnyTask() == true;
        }
        /// <summary>
        /// Returns whether the current user is authorized to do a given task.
        /// </summary>
        /// <param name="task">Task to check.</param>
        /// <returns>True if user is authorized; otherwise false.</returns>
        public static bool IsAuthorizedForTask(ProGetSecuredTask task, int? feedId = null, int? feedGroupId = null)
        {
            // A request with no resolved user or no user context is always denied rather than
            // checked against defaults.
            var user = UserInfo;
            if (user is null)
                return false;

            var userContext = UserContext.Current;
            if (userContext is null)
                return false;
            
            var scopedTask = new ScopedTask(task, feedId, feedGroupId);
            return userContext.CanPerformTask(ref scopedTask);
        }
        /// <summary>
        /// Returns whether the current user is authorized to do a given task in at least one feed.
        /// </summary>
        /// <param name="task">Task to check.</param>
        /// <returns>True if user is authorized; otherwise false.</returns>
        public static bool IsAuthorizedForTaskInAtLeastOneFeed(ProGetSecuredTask task)
        {
            var feeds = FeedCache.GetFeeds(false);
            // The context is re-read per feed so a null context denies every feed instead of
            // throwing; with no feeds at all this returns false.
            return feeds.Any(f =>
            {
                var userContext = UserContext.Current;
                if (userContext is null)
                    return false;

                var scopedTask = new ScopedTask(task, f.Feed_Id);
                return userContext.CanPerformTask(ref scopedTask);
            });
        }
        /// <summary>
        /// Validates whether the current user is authorized to do a given task, and throws a <see cref="SecuredTaskDeniedException"/> if not.
        /// </summary>
        /// <param name="task">Task to check.</param>
        public static void ValidatePrivileges(ProGetSecuredTask task, int? feedId = null, int? feedGroupId = null)
        {
            if (!IsAuthorizedForTask(task, feedId, feedGroupId))
                throw new SecuredTaskDeniedException(task, UserInfo?.Name);
        }
        /// <summary>
        /// Validates whether the current user can view at least one feed (or, when there are no feeds, can view feeds in general).
        /// <para>If not and the user is anonymous, a <see cref="SecuredTaskValidationException"/>
        ///     is thrown to redirect the user to the login page and allow them to log in.</para>
        /// <para>If not and the user is logged in, a <see cref="SecuredTaskDeniedException"/> is thrown.</para>
        /// </summary>
        public static void ValidatePrivilegesForAtLeastOneFeed()
        {
            // With no feeds, the global FeedsView privilege decides; otherwise the user needs
            // FeedsView on at least one specific feed.
            var feeds = DB.Feeds_GetFeeds(false);

            if (!feeds.Any())
            {
                if (!IsAuthorizedForTask(ProGetSecuredTask.FeedsView))
                {
                    // Anonymous visitors are sent to the login page so they can sign in; signed-in
                    // users get a plain denial instead.
                    if (IsAnonymous)
                        throw new SecuredTaskValidationException(LogInPage.BuildUrl(true));
                    else
                        throw new SecuredTaskDeniedException(ProGetSecuredTask.FeedsView, UserInfo?.Name);
                }
            }
            else if (feeds.All(f => !IsAuthorizedForTask(ProGetSecuredTask.FeedsView, feedId: f.Feed_Id)))
            {
                if (IsAnonymous)
                    throw new SecuredTaskValidationException(LogInPage.BuildUrl(true));
                else
                    throw new SecuredTaskDeniedException(ProGetSecuredTask.FeedsView, UserInfo?.Name);
            }
        }

        /// <summary>
        /// Returns whether the user can create or edit feeds in at least one FeedGroup.
        /// </summary>
        public static bool CanCreateFeedInAtLeastOneFeedGroup()
        {
            var user = UserInfo;
            if (user is null)
                return false;

            var userContext = UserContext.Current;
            if (userContext is null)
                return false;

            // The global FeedsConfigure privilege is checked first; only if it fails is
            // FeedsManage searched across every feed group.
            var scopedTask = new ScopedTask(ProGetSecuredTask.FeedsConfigure);

            // If the user has AllowFeedCreation as a global permission
            if (userContext.CanPerformTask(ref scopedTask))
            {
                return true;
            }
            else if(UserContext.CurrentTaskChecker is TaskChecker proGetTc)
            {
                // If the user has AllowFeedCreation in at least one FeedGroup
                return proGetTc.CanPerformTaskInAnyFeedGroup(user, ProGetSecuredTask.FeedsManage);
            }

            return false;
        }

        public static void SetUser(object user)
        {
            var context = AhHttpContext.Current ?? throw new InvalidOperationException("Setting the WebUserContext user requires an HttpContext.");
            // Null is rejected here so a later read of this item never sees a missing user that
            // was set deliberately.
            context.Items["ProGetUserInfo"] = user ?? throw new ArgumentNullException(nameof(user));
        }
    }
}

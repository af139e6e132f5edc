/*
 * Static helpers that answer permission questions for the current web user through
 * UserContext.Current and its task checker. Failed validations throw SecuredTaskDeniedException,
 * or SecuredTaskValidationException carrying a login URL when the user is anonymous. The class
 * also clears cached user data and stores a user object in the request items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.Security;

static class WebUserContext
{
    public static bool IsAvailable => UserContext.Current?.IsAvailable ?? false;

    /// <summary>
    /// With no current context, this compares null with the anonymous user and returns false, so a
    /// missing context is not treated as anonymous.
    /// </summary>
    public static bool IsAnonymous => Equals(UserContext.Current?.UserInfo, UserDirectory.AnonymousUser);

    public static IUserDirectoryUser? UserInfo => UserContext.Current?.UserInfo;

    /// <summary>
    /// Invalidates the user-context cache, then drops request-cache entries whose keys start with
    /// the user-info prefix.
    /// </summary>
    public static void ClearCache()
    {
        UserContext.InvalidateCache();

        var context = AhHttpContext.Current;
        if (context?.Cache != null)
        {
            foreach (var item in context.Cache)
            {
                var key = item.Key;
                if (key != null &&  key.StartsWith("inedopg_userinfo:"))
                    context?.Cache?.Remove(key);
            }
        }
    }

    public static bool HasPrivileges() => UserContext.Current?.CanPerformAnyTask() ?? false;

    /// <summary>
    /// Returns false when there is no user or no context, rather than throwing.
    /// </summary>
    public static bool IsAuthorizedForTask(ProGetSecuredTask task, int? feedId = null)
    {
        var info = UserInfo;
        if (info == null)
            return false;

        var scopedTask = new ScopedTask(task, feedId);
        var context = UserContext.Current;
        if (context == null)
            return false;

        return context.CanPerformTask(scopedTask);
    }

    /// <summary>
    /// Checks every cached feed; returns true as soon as any one of them grants the task.
    /// </summary>
    public static bool IsAuthorizedForTaskInAtLeastOneFeed(ProGetSecuredTask task)
    {
        var feeds = FeedCache.GetFeeds();
        return feeds.Any(f => UserContext.Current?.CanPerformTask(new ScopedTask(task, f.Feed_Id)) ?? false);
    }

    public static void ValidatePrivileges(ProGetSecuredTask task, int? feedId = null)
    {
        if (!IsAuthorizedForTask(task, feedId))
            throw new SecuredTaskDeniedException(task, UserInfo!.Name);
    }
    /// <summary>
    /// With no feeds, an unscoped ViewFeed check decides the result. Otherwise the call fails only
    /// if no feed grants ViewFeed. Anonymous users are sent to the login page instead of being
    /// denied.
    /// </summary>
    public static void ValidatePrivilegesForAtLeastOneFeed()
    {
        var feeds = DB.Feeds_GetFeeds(false);
        if (!feeds.Any())
        {
            if (!IsAuthorizedForTask(ProGetSecuredTask.ViewFeed))
            {
                if (IsAnonymous)
                    throw new SecuredTaskValidationException(LogInPage.BuildUrl(true));
                else
                    throw new SecuredTaskDeniedException(ProGetSecuredTask.ViewFeed, UserInfo!.Name);
            }
        }
        else if (feeds.All(f => !IsAuthorizedForTask(ProGetSecuredTask.ViewFeed, f.Feed_Id)))
        {
            if (IsAnonymous)
                throw new SecuredTaskValidationException(LogInPage.BuildUrl(true));
            else
                throw new SecuredTaskDeniedException(ProGetSecuredTask.ViewFeed, UserInfo!.Name);
        }
    }
    public static bool CanCreateFeedInAtLeastOneFeedGroup()
    {
        var user = WebUserContext.UserInfo;
        if (user == null)
            return false;

        var userContext = UserContext.Current;
        if (userContext == null)
            return false;

        // Holders of global ManageFeedConfiguration may create a feed in any group.
        if (userContext.CanPerformTask(new ScopedTask(ProGetSecuredTask.ManageFeedConfiguration, null, null)))
            return true;

        // Feed-group scope is checked only when the current checker is a TaskChecker; any other
        // checker type gives false here.
        return
            UserContext.CurrentTaskChecker is TaskChecker roles
            && roles.CanPerformTaskInAnyFeedGroup(user, ProGetSecuredTask.ManageFeedConfiguration);
    }

    /// <summary>
    /// Throws if there is no current HTTP context or the user is null; otherwise stores the user
    /// under "ProGetUserInfo".
    /// </summary>
    public static void SetUser(object user)
    {
        var context = AhHttpContext.Current ?? throw new InvalidOperationException("Setting the WebUserContext user requires an HttpContext.");
        context.Items["ProGetUserInfo"] = user ?? throw new ArgumentNullException(nameof(user));
    }
}

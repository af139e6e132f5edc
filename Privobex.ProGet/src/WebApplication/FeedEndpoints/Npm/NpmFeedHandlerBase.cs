/*
 * Base for the npm subhandlers: the public entry sets a JSON content type and then delegates to
 * the subclass's TryProcessRequestAsync, where a false result means the request was not for that
 * subhandler.
 */
using System.Net;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal abstract class NpmFeedHandlerBase
{
    public ValueTask<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        context.Response.ContentType = "application/json";
        return this.TryProcessRequestAsync(context, apiContext, feed, relativeUrl);
    }
    /// <summary>
    /// Checks every task in order and throws on the first one not granted for the feed: 401 for
    /// anonymous callers, and 403 naming the user otherwise. An empty list checks nothing.
    /// </summary>
    public static void ValidateTasks(WebApiContext apiContext, int feedId, params ProGetSecuredTask[] tasks)
    {
        foreach (var task in tasks)
        {
            if (!apiContext.IsAuthorizedForTask(task, feedId))
            {
                if (apiContext.IsAnonymous)
                    throw new NpmException(HttpStatusCode.Unauthorized, "You must log in to perform this action.");
                else
                    throw new NpmException(HttpStatusCode.Forbidden, $"The current user account ({apiContext.UsernameForDownloadRecords}) cannot perform the {task} task.");
            }
        }
    }

    protected abstract ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl);
}

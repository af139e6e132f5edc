/*
 * Base for the npm subhandlers that NpmHandler tries in turn. ProcessRequestAsync sets a JSON
 * content type, then calls the subclass's TryProcessRequestAsync, where false means the request
 * was not claimed. ValidateTasks lets subclasses demand permissions before doing any work.
 */
using System.Net;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

/// <summary>
/// API '/npm/feed-name/' endpoints.
/// </summary>
internal abstract class NpmFeedHandlerBase
{
    protected NpmFeedHandlerBase()
    {
    }

    protected abstract ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl);

    public ValueTask<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        context.Response.ContentType = "application/json";
        return this.TryProcessRequestAsync(context, apiContext, feed, relativeUrl);
    }

    public static void ValidateTasks(WebApiContext apiContext, int feedId, params ProGetSecuredTask[] tasks)
    {
        foreach (var task in tasks)
        {
            // Tasks are checked in order and the first denied one throws. An anonymous caller gets
            // 401; anyone else gets 403 naming the user and the task.
            if (!apiContext.IsAuthorizedForTask(task, feedId))
            {
                if (apiContext.IsAnonymous)
                    throw new NpmException(HttpStatusCode.Unauthorized, "You must log in to perform this action.");
                else
                    throw new NpmException(HttpStatusCode.Forbidden, $"The current user account ({apiContext.UsernameForDownloadRecords}) cannot perform the {task} task.");
            }
        }
    }
}

/*
 * Base for sub-handlers that each process a feed request, sharing a privilege check that turns a
 * failed authorization into an HttpException.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints;

internal abstract class EndpointSubhandler<TFeed>
    where TFeed : Feed
{
    public abstract Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, TFeed feed, string relativeUrl);
    /// <summary>
    /// Rejects callers with an API key, and anonymous callers, with 401, and the anonymous message
    /// asks them to log in. Signed-in users get 403, and authorized callers return normally.
    /// </summary>
    protected static void ValidatePrivileges(WebApiContext apiContext, TFeed feed, ProGetSecuredTask task)
    {
        if (!apiContext.IsAuthorizedForTask(task, feed.FeedId))
        {
            if (apiContext.KeyData != null)
                throw new HttpException(401, $"You are not authorized to perform the {task} task on this feed.");
            else if (apiContext.IsAnonymous)
                throw new HttpException(401, $"You are not authorized to perform the {task} task on this feed anonymously. Please log in.");
            else
                throw new HttpException(403, $"You are not authorized to perform the {task} task on this feed.");
        }
    }
}

/*
 * Base for the RubyGems endpoint handlers. Each implementation returns false when a request is not
 * its own, so the dispatcher can move on, and returns true once it has written a response.
 * ValidatePrivileges turns a missing permission into an HTTP error.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

internal abstract class RubyGemsFeedHandler
{
    public abstract Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl);

    protected static void ValidatePrivileges(WebApiContext apiContext, RubyGemsFeed feed, ProGetSecuredTask task)
    {
        if (!apiContext.IsAuthorizedForTask(task, feed.FeedId))
        {
            // A request carrying an API key without the permission gets 403; only keyless
            // anonymous callers get the 401 that asks them to log in.
            if (apiContext.KeyData != null)
                throw new HttpException(403, $"You are not authorized to perform the {task} task on this feed.");
            if (apiContext.IsAnonymous)
                throw new HttpException(401, $"You are not authorized to perform the {task} task on this feed anonymously. Please log in.");
            else
                throw new HttpException(403, $"You are not authorized to perform the {task} task on this feed.");
        }
    }
}

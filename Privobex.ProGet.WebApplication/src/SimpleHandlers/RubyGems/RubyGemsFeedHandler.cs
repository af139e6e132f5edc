/*
 * Base class for the RubyGems sub-handlers. ProcessRequestAsync returns false when a URL does not
 * belong to that handler. ValidatePrivileges rejects any user who lacks the task on the feed, with
 * 401 for anonymous users and 403 for signed-in ones.
 */
using System.Threading.Tasks;
using System.Web;
using Privobex.Common.WebApplication.SimpleHandlers.Api;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.RubyGems
{
    internal abstract class RubyGemsFeedHandler
    {
        public abstract Task<bool> ProcessRequestAsync(HttpContext context, RubyGemsFeed feed, string relativeUrl);

        protected static void ValidatePrivileges(RubyGemsFeed feed, SecuredTask task)
        {
            if (!WebUserContext.IsAuthorizedForTask(task, feed.FeedId))
            {
                if (WebUserContext.IsAnonymous)
                    throw new HandlerException(401, $"You are not authroized to perform the {task} task on this feed anonymously. Please log in.");

                throw new HandlerException(403, $"You are not authroized to perform the {task} task on this feed.");
            }
        }
    }
}

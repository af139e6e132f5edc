using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints;

/// <summary>
/// Provides security and verb checking for feed sub-handlers.
/// </summary>
internal abstract class EndpointSubhandler<TFeed>
    where TFeed : Feed
{
    /// <summary>
    /// Processes the request.
    /// </summary>
    /// <param name="context">Http response and request information.</param>
    /// <param name="apiContext">The API context of the request.</param>
    /// <param name="feed">Feed instance associated with the feed endpoint.</param>
    /// <param name="relativeUrl">Relative url of the feed endpoint (i.e. some/subfolder).</param>
    /// <returns>True if request was handled, otherwise false.</returns>
    public abstract Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, TFeed feed, string relativeUrl);

    /// <summary>
    /// Returns normally only when the task is authorized for this feed; otherwise always throws
    /// HttpException.
    /// </summary>
    protected static void ValidatePrivileges(WebApiContext apiContext, TFeed feed, ProGetSecuredTask task)
    {
        if (!apiContext.IsAuthorizedForTask(task, feed.FeedId))
        {
            // A request carrying an API key gets 401 without the log-in hint. This check runs
            // before the anonymous one, so key requests never see that hint.
            if (apiContext.KeyData != null)
                throw new HttpException(401, $"You are not authorized to perform the {task} task on this feed.");
            if (apiContext.IsAnonymous)
                throw new HttpException(401, $"You are not authorized to perform the {task} task on this feed anonymously. Please log in.");
            // Only a signed-in user without the privilege reaches here. They get 403, since
            // logging in again would not help.
            throw new HttpException(403, $"You are not authorized to perform the {task} task on this feed.");
        }
    }
}

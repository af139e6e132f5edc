/*
 * Answers npm token requests whose path starts with -/user/token/ with a status code alone. A
 * DELETE is acknowledged with 204, and every other method gets 501.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

/// <summary>
/// Handles /-/user/token/{token}
/// </summary>
internal sealed class NpmTokenHandler : NpmFeedHandlerBase
{
    protected override ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (!relativeUrl.StartsWith("-/user/token/"))
            return ValueTask.FromResult(false);

        // Neither branch writes a body, but the method still returns true, so the request counts
        // as handled.
        if (context.Request.HttpMethod == "DELETE")
            context.Response.StatusCode = 204;
        else
            context.Response.StatusCode = 501;

        return ValueTask.FromResult(true);
    }
}

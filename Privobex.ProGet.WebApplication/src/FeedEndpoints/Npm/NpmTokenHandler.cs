using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmTokenHandler : NpmFeedHandlerBase
{
    protected override ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        // The match is case-sensitive, unlike the search and login routes.
        if (!relativeUrl.StartsWith("-/user/token/"))
            return ValueTask.FromResult(false);

        if (context.Request.HttpMethod == "DELETE")
        {
            // clients will normally call this on logout, so just tell the client that the auth token has been deleted.
            context.Response.StatusCode = 204;
        }
        else
        {
            // Any method other than DELETE answers 501 with no body.
            context.Response.StatusCode = 501;
        }
        return ValueTask.FromResult(true);
    }
}

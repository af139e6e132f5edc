/*
 * Answers npm's ping for any HTTP method by writing an empty JSON object when the relative URL is
 * empty or "-/ping".
 */
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmPingHandler : NpmFeedHandlerBase
{
    protected override ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        // The "-/ping" comparison ignores case; every other path is declined for other handlers.
        if (relativeUrl != string.Empty && !string.Equals(relativeUrl, "-/ping", StringComparison.OrdinalIgnoreCase))
            return ValueTask.FromResult(false);

        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write("{}"u8);
        return ValueTask.FromResult(true);
    }
}

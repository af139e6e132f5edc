/*
 * Answers npm's connectivity check by writing an empty JSON object for the feed root or -/ping,
 * matched in any case and for any HTTP method; any other path is passed on.
 */
using Privobex.Web;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;


internal sealed class NpmPingHandler : NpmFeedHandlerBase
{
    protected override ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (relativeUrl != string.Empty && !string.Equals(relativeUrl, "-/ping", StringComparison.OrdinalIgnoreCase))
            return ValueTask.FromResult(false);

        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write("{}"u8);

        return ValueTask.FromResult(true);
    }
}

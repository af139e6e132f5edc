/*
 * Answers the npm web login endpoint, matched case-insensitively, with a fixed refusal. Every
 * matching request gets status 401 and a JSON error object saying the method is not implemented.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

/// <summary>
/// Handles /-/v1/login
/// </summary>
internal sealed class NpmV1LoginHandler : NpmFeedHandlerBase
{
    protected override ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (!string.Equals(relativeUrl, "-/v1/login", StringComparison.OrdinalIgnoreCase))
            return ValueTask.FromResult(false);

        context.Response.StatusCode = 401;
        context.Response.ContentType = "application/json";
        // The body is a UTF-8 literal written straight to the raw output stream, unlike the search
        // handler, which writes through the compression stream.
        context.Response.OutputStream.Write("{\"error\":\"Not implemented\",\"reason\":\"This method is not implemented.\"}"u8);

        return ValueTask.FromResult(true);
    }
}

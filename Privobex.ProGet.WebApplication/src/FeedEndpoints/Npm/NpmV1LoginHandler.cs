/*
 * Answers npm's web-login endpoint "-/v1/login" with a 401 status and a fixed JSON error body. Any
 * other relative URL returns false, so the request is left for other handlers.
 */
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmV1LoginHandler : NpmFeedHandlerBase
{
    protected override ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (!string.Equals(relativeUrl, "-/v1/login", StringComparison.OrdinalIgnoreCase))
            return ValueTask.FromResult(false);

        context.Response.StatusCode = 401;
        context.Response.ContentType = "application/json";
        // The body is written as a UTF-8 byte literal directly to the raw output stream, without
        // the compression wrapper used elsewhere.
        context.Response.OutputStream.Write("{\"error\":\"Not implemented\",\"reason\":\"This method is not implemented.\"}"u8);
        return ValueTask.FromResult(true);
    }
}

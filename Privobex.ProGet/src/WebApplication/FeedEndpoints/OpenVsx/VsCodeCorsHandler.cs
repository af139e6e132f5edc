/*
 * Answers CORS preflight (OPTIONS) requests for any URL of an Open VSX feed with 204 and
 * permissive CORS headers, and leaves every other method unhandled by returning false.
 */
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.OpenVsx;

internal sealed class VsCodeCorsHandler : EndpointSubhandler<OpenVsxFeed>
{
    public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, OpenVsxFeed feed, string relativeUrl)
    {
        // VS Code often sends an OPTIONS request before posting a query request, so respond to that if we get one.
        if (context.Request.HttpMethod != "OPTIONS")
            return Task.FromResult(false);

        // Any origin and the listed methods are allowed, along with the x-market, x-client and
        // session headers that VS Code sends.
        context.Response.AppendHeader("Access-Control-Allow-Origin", "*");
        context.Response.AppendHeader("Access-Control-Allow-Methods", "OPTIONS, GET, POST, PATCH, PUT, DELETE");
        context.Response.AppendHeader("Access-Control-Allow-Headers", "content-type, x-market-client-id, x-market-user-id, x-client-commit, x-client-name, x-client-version, x-machine-id, vscode-sessionid");
        context.Response.AppendHeader("Access-Control-Allow-Credentials", "true");
        // Browsers may cache this preflight answer for 86400 seconds, which is one day.
        context.Response.AppendHeader("Access-Control-Max-Age", "86400");
        // 204 No Content, since a preflight answer needs only the headers.
        context.Response.StatusCode = 204;

        return Task.FromResult(true);
    }
}

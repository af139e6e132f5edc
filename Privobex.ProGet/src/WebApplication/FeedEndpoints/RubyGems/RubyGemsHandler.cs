/*
 * Dispatches RubyGems feed requests by offering each one to a fixed list of handlers in order,
 * stopping at the first that reports it handled the request. Requests that no handler claims end
 * as a 200 for the feed root or a 404 otherwise.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

// Specs is a file downstream proxies and clients cache, so Vary is important. Authorization is expected
// along with Accept-Encoding, even if Privobex.Web actually correctly handles ignore's the header.

[AuthenticationNotRequired]
internal class RubyGemsHandler : FeedHandler<RubyGemsFeed>
{
    public static readonly RubyGemsHandler Instance = new();

    /// <summary>
    /// Handlers are tried in this order, and the first to return true ends dispatch. An earlier
    /// handler whose pattern also matches a path would therefore take that request.
    /// </summary>
    private static readonly RubyGemsFeedHandler[] Handlers =
    [
        new RubyGemsSpecsHandler(),
        new RubyGemsDownloadHandler(),
        new RubyGemsMarshalGemspecHandler(),
        new RubyGemsApiHandler(),
        new RubyGemsInfoHandler(),
        new RubyGemsNamesHandler(),
        new RubyGemsVersionsHandler(),
    ];

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
    {
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        foreach (var handler in Handlers)
        {
            var processed = await handler.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
            if (processed)
                return;
        }

        // An empty or "/" path that no handler claimed gets an empty 200 response; every other
        // unclaimed path is 404.
        if (string.IsNullOrEmpty(relativeUrl) || relativeUrl == "/")
        {
            context.Response.StatusCode = 200;
            return;
        }

        throw new HttpException(404, "Endpoint not found.");
    }
}

/*
 * Entry point for a RubyGems feed. It sets a Vary header and offers the relative URL to a fixed
 * list of handlers, stopping at the first one that claims it. If no handler claims the URL, an
 * empty or "/" path gets an empty 200 response and any other path is 404.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems
{
    [AuthenticationNotRequired]
    internal class RubyGemsHandler : FeedHandler<RubyGemsFeed>
    {
        public static readonly RubyGemsHandler Instance = new();

        /// <summary>
        /// Order matters because the first handler to return true wins. The specs file names and
        /// the download pattern are tried before the API, info, names and versions endpoints.
        /// </summary>
        private static readonly RubyGemsFeedHandler[] Handlers = [
            new RubyGemsSpecsHandler(),
            new RubyGemsDownloadHandler(),
            new RubyGemsMarshalGemspecHandler(),
            new RubyGemsApiHandler(),
            new RubyGemsInfoHandler(),
            new RubyGemsNamesHandler(),
            new RubyGemsVersionsHandler()
        ];

        public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
        {
            // The header is appended before dispatch, so every response varies on compression and
            // credentials, including errors thrown by handlers.
            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

            foreach (var handler in Handlers)
            {
                if (await handler.ProcessRequestAsync(context, apiContext, feed, relativeUrl))
                    return;
            }

            if (string.IsNullOrEmpty(relativeUrl) || relativeUrl == "/")
            {
                context.Response.StatusCode = 200;
            }
            else
            {
                throw new HttpException(404, "Endpoint not found.");
            }
        }
    }
}

/*
 * Routes every request for a Debian feed. It first checks that the caller may connect to the feed.
 * It then offers the relative URL to a fixed list of sub-handlers in order and stops at the first
 * one that returns true. If none claims the URL, the request ends with a 404.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Debian2
{
    internal sealed class Debian2FeedHandler : FeedHandler<Debian2Feed>
    {
        public static readonly Debian2FeedHandler Instance = new();

        public override async Task ProcessRequestAsync(AhHttpContext context, Security.WebApiContext apiContext, Debian2Feed feed, string relativeUrl)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.ConnectToFeed, feed.FeedId);

            foreach (var subhandler in this.subhandlers)
            {
                var result = await subhandler.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
                if (result)
                    return;
            }

            throw new HttpException(404, "Endpoint not available at this url.");
        }

        /// <summary>
        /// Order matters because the loop stops at the first handler that returns true. A path
        /// under "pool/" is taken by the download handler and never reaches the ones listed after
        /// it.
        /// </summary>
        private readonly EndpointSubhandler<Debian2Feed>[] subhandlers = {
            new DebianPackageDownloadHandler(),
            new DebianPublicKeyHandler(),
            new DebianPackageIndexHandler(),
            new DebianReleaseIndexHandler(),
            new DebianPackageUploadHandler()
        };
    }
}

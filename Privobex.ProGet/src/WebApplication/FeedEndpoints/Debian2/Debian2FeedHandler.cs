/*
 * Routes every request for a Debian feed through a fixed chain of endpoint handlers, after first
 * requiring the FeedView privilege on the feed. Each handler returns false when the URL is not its
 * endpoint, so the first one that returns true ends the request.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.Security;
using Privobex.Web;
using Privobex.ProGet.WebApplication.Security;
using static Privobex.AH;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Debian2
{
    internal sealed class Debian2FeedHandler : FeedHandler<Debian2Feed>
    {
        /// <summary>
        /// These are tried in array order. Their URL prefixes (pool/, keys/, dists/, upload/) do
        /// not overlap, so the order only changes which checks run first.
        /// </summary>
        private readonly EndpointSubhandler<Debian2Feed>[] subhandlers =
        [
            new DebianPackageDownloadHandler(),
            new DebianPublicKeyHandler(),
            new DebianPackageIndexHandler(),
            new DebianReleaseIndexHandler(),
            new DebianPackageUploadHandler()
        ];

        /// <summary>
        /// This is the single shared instance, so all concurrent requests use this one handler
        /// array.
        /// </summary>
        public static readonly Debian2FeedHandler Instance = new();

        public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Debian2Feed feed, string relativeUrl)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feed.FeedId);

            foreach (var subhandler in this.subhandlers)
            {
                if (await subhandler.ProcessRequestAsync(context, apiContext, feed, relativeUrl))
                    return;
            }

            // Reached only when every handler returned false.
            throw new HttpException(404, "Endpoint not available at this url.");
        }
    }
}

/*
 * Routes requests for a CRAN feed. It first checks that the caller may view the feed, then offers
 * the relative URL to the download, index and upload subhandlers in that order. It stops at the
 * first one that reports it handled the request, and answers with a 404 if none does.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.WebApplication.FeedEndpoints;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cran
{
    internal sealed class CranFeedHandler : FeedHandler<CranFeed>
    {
        /// <summary>
        /// A single shared instance works because the handler keeps no per-request state, only the
        /// fixed subhandler list.
        /// </summary>
        public static readonly CranFeedHandler Instance = new();
        private readonly EndpointSubhandler<CranFeed>[] subhandlers = [
            new CranPackageDownloadHandler(),
            new CranPackageIndexHandler(),
            new CranPackageUploadHandler()
        ];

        public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CranFeed feed, string relativeUrl)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedsView, feed.FeedId);

            foreach (var h in subhandlers)
            {
                var result = await h.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
                if (result)
                    return;
            }

            throw new HttpException(404, "Endpoint not available at this url.");
        }
    }
}

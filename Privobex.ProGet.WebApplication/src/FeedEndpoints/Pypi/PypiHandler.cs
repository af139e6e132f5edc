/*
 * Dispatches each PyPI feed request to the first subhandler that claims it, trying them in a fixed
 * order. If none claims the request, it answers 404.
 */
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi
{
    internal sealed class PypiHandler : FeedHandler<PypiFeed>
    {
        public static readonly PypiHandler Instance = new PypiHandler();

        /// <summary>
        /// The order matters because the first handler to return true wins, and one set of
        /// instances serves every request.
        /// </summary>
        private static readonly EndpointSubhandler<PypiFeed>[] Handlers = [
            new PackageDownloadHandler(),
            new SimpleIndexHandler(),
            new RssHandler(),
            new JsonHandler(),
            new LegacyUploadHandler(),
            new SimpleUploadHandler()
        ];

        public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
        {
            foreach (var handler in Handlers)
            {
                var success = await handler.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
                if (success)
                    return;
            }

            // This is reached only when all six subhandlers returned false.
            throw new HttpException(404, "Endpoint not found.");
        }
    }
}

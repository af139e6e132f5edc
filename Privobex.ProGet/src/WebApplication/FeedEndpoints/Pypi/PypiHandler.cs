/*
 * Dispatches PyPI feed requests to a fixed, ordered list of subhandlers. Each one returns false
 * for URLs or methods it does not serve; the first that returns true ends the request, and if none
 * does the result is a 404.
 */
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi;

internal sealed class PypiHandler : FeedHandler<PypiFeed>
{
    /// <summary>
    /// Order sets precedence, and because each subhandler checks privileges only after its URL
    /// matches, a declined request never triggers that handler's rights check.
    /// </summary>
    private static readonly EndpointSubhandler<PypiFeed>[] Handlers = [
        new PackageDownloadHandler(),
        new SimpleIndexHandler(),
        new RssHandler(),
        new JsonHandler(),
        new LegacyUploadHandler(),
        new SimpleUploadHandler()
    ];

    public static readonly PypiHandler Instance = new();

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
    {
        foreach (var handler in Handlers)
        {
            var processed = await handler.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
            if (processed)
                return;
        }

        throw new HttpException(404, "Endpoint not found.");
    }
}

/*
 * Dispatches each request for an OpenVSX feed. After checking the view privilege, it offers the
 * request to each subhandler in array order and stops at the first that reports it handled the
 * request. If none does, it answers 404.
 */
using System.Text.Json;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.OpenVsx;
internal sealed class OpenVsxFeedHandler : FeedHandler<OpenVsxFeed>
{
    /// <summary>
    /// Order matters because the first subhandler returning true wins. The array is built once per
    /// handler instance, and Instance is the single shared instance.
    /// </summary>
    private readonly EndpointSubhandler<OpenVsxFeed>[] subhandlers = [
        new VsCodeCorsHandler(),
        new MarketplaceQueryHandler(),
        new MarketplaceAssetHandler(),
        new MarketplaceExtensionInfoHandler(),
        new OpenVsxQueryHandler(),
        new OpenVsxSearchHandler(),
        new OpenVsxIconHandler()
    ];

    public static readonly OpenVsxFeedHandler Instance = new();

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, OpenVsxFeed feed, string relativeUrl)
    {
        // Every request to this feed first needs the view privilege, before any route matching.
        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedsView, feed.FeedId);

        foreach (var sub in this.subhandlers)
        {
            if (await sub.ProcessRequestAsync(context, apiContext, feed, relativeUrl))
                return;
        }

        throw new HttpException(404, "Endpoint not available at this url.");
    }
}

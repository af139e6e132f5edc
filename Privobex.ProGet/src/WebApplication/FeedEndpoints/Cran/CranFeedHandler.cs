/*
 * Routes each request for a CRAN feed after checking reader access on the feed. It offers the
 * request to the download, index and upload subhandlers in that order and stops at the first that
 * claims it. If none claims it, the answer is 404.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cran;

#nullable enable

internal sealed class CranFeedHandler : FeedHandler<CranFeed>
{
    private readonly EndpointSubhandler<CranFeed>[] subhandlers = [
        new CranPackageDownloadHandler(),
        new CranPackageIndexHandler(),
        new CranPackageUploadHandler()
    ];

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CranFeed feed, string relativeUrl)
    {
        apiContext.ValidatePrivileges(SecuredTasks.FeedAccess_Reader, feed.FeedId);

        foreach (var handler in this.subhandlers)
        {
            if (await handler.ProcessRequestAsync(context, apiContext, feed, relativeUrl))
                return;
        }

        // Reached only when every subhandler returned false for this method and URL.
        throw new HttpException(404, "Endpoint not available at this url.");
    }

    public static readonly CranFeedHandler Instance = new();
}

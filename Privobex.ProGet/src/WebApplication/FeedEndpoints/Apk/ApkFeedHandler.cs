/*
 * Entry point for APK feed requests. It checks read privilege on the feed, then offers the request
 * to each subhandler in turn and stops at the first one that returns true. A URL no subhandler
 * claims gets a 404.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Apk;

internal sealed class ApkFeedHandler : FeedHandler<ApkFeed>
{
    public static readonly ApkFeedHandler Instance = new();

    private readonly EndpointSubhandler<ApkFeed>[] subhandlers =
    [
        new ApkIndexHandler(),
        new ApkPublicKeyHandler(),
        new ApkPackageUploadHandler(),
        new ApkPackageDownloadHandler(),
    ];

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ApkFeed feed, string relativeUrl)
    {
        // Because this check runs before dispatch, uploads need read privilege as well as the
        // publish privilege the upload subhandler checks.
        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedEndpoint_ReadPackage, feed.FeedId);

        // Order decides overlapping URLs: for example, 'keys/x.apk' reaches the public key handler
        // before the download handler.
        foreach (var subhandler in subhandlers)
        {
            bool success = await subhandler.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
            if (success)
                return;
        }
        
        throw new HttpException(404, "Endpoint not available at this url.");
    }
}

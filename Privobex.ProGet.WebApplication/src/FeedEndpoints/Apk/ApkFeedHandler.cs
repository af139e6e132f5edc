/*
 * Routes each request for an APK feed to the first sub-handler that claims it. The caller must
 * first be allowed to view the feed. The relative URL is then offered to each sub-handler in array
 * order, and the loop stops at the first one that returns true. If none claims the URL, a 404 is
 * raised.
 */
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Entities;
using Privobex.ProGet.Extensibility;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.UPack;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Apk;

internal sealed class ApkFeedHandler : FeedHandler<ApkFeed>
{
    /// <summary>
    /// Order matters: earlier entries get the first chance to claim a URL, so a pattern matched by
    /// two sub-handlers goes to the earlier one.
    /// </summary>
    private readonly EndpointSubhandler<ApkFeed>[] subhandlers = [
        new ApkIndexHandler(),
        new ApkPublicKeyHandler(),
        new ApkPackageUploadHandler(),
        new ApkPackageDownloadHandler()
    ];

    /// <summary>
    /// A single shared instance is enough because the handler keeps no per-request state and the
    /// sub-handler array is never changed after construction.
    /// </summary>
    public static readonly ApkFeedHandler Instance = new();

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ApkFeed feed, string relativeUrl)
    {
        apiContext.ValidatePrivileges(ProGetSecuredTask.ViewFeed, feed.FeedId);

        foreach (var h in subhandlers)
        {
            var handled = await h.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
            if (handled)
                return;
        }

        // This is reached only when every sub-handler has declined the URL.
        throw new HttpException(404, "Endpoint not available at this url.");
    }
}

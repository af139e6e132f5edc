/*
 * Serves APK package files for GET and HEAD requests on a two-segment relative URL ending in
 * ".apk". It checks download rights first, honours client caching by publish date and ETag, and
 * then streams the file under its name.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Plugins;
using Privobex.Web.Routing;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Apk;

internal sealed class ApkPackageDownloadHandler : EndpointSubhandler<ApkFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ApkFeed feed, string relativeUrl)
    {
        if (relativeUrl.EndsWith(".apk") && (context.Request.HttpMethod is "GET" or "HEAD"))
        {
            // For "a/b.apk", the first segment and the file name are passed to the lookup; any
            // other segment count leaves the request to other handlers.
            var parts = relativeUrl.Split('/');
            if (parts.Length != 2)
                return false;

            apiContext.ValidatePrivileges(ProGetSecuredTask.DownloadPackage, feed.FeedId);

            var package = await feed.GetPackageFromFileNameAsync(parts[0], parts[1]).ConfigureAwait(false)
                ?? throw new HttpException(404, "Package not found.");

            if (package.Published != null)
            {
                // A true result means the caching check has already answered the request, so
                // nothing is streamed.
                if (context.EnableCaching(package.Published.Value.ToLocalTime(), package.ETag))
                    return true;
            }

            using var stream = await feed.DownloadPackageAsync(package, apiContext, cancellationToken: context.CancellationToken)
                ?? throw new HttpException(404, "Package file not found.");

            await context.Response.TransmitStreamAsync(stream, parts[1], "application/octet-stream", package.Size).ConfigureAwait(false);
            return true;
        }

        return false;
    }
}

/*
 * Accepts an APK upload posted or put to the feed root. It checks the add-package right, stores
 * the streamed body and answers 201.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Plugins;
using Privobex.Web.Routing;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Apk;

internal sealed class ApkPackageUploadHandler : EndpointSubhandler<ApkFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ApkFeed feed, string relativeUrl)
    {
        // The root matches an empty relative URL or one made only of slashes.
        if (relativeUrl.AsSpan().Trim('/').IsEmpty && (context.Request.HttpMethod is "POST" or "PUT"))
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.AddPackage, feed.FeedId);

            // Overwriting an existing package is allowed only when the caller holds that right for
            // this feed.
            await feed.AddPackageAsync(context.Request.GetBufferlessInputStream(), apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.Overwrite : InstallPackageOptions.None, cancellationToken: context.CancellationToken)
                .ConfigureAwait(false);

            context.Response.StatusCode = 201; // created
            return true;
        }

        return false;
    }
}

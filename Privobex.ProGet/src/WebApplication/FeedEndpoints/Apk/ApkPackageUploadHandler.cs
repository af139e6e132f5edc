/*
 * Accepts a package upload sent by POST or PUT to the feed root. The package is added from the
 * unbuffered request stream, and the reply is 201 Created.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Apk;

internal sealed class ApkPackageUploadHandler : EndpointSubhandler<ApkFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ApkFeed feed, string relativeUrl)
    {
        // Trimming slashes makes '', '/' and '//' all count as the feed root. Any other path, or
        // any method besides POST and PUT, falls through.
        if (!relativeUrl.AsSpan().Trim('/').IsEmpty || context.Request.HttpMethod is not ("POST" or "PUT"))
            return false;

        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedEndpoint_PublishPackage, feed.FeedId);

        // Users allowed to overwrite get the default install options, and all others get
        // CreateOnly.
        await feed.AddPackageAsync(
            context.Request.GetBufferlessInputStream(),
            apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.Default : InstallPackageOptions.CreateOnly,
            cancellationToken: context.CancellationToken
        ).ConfigureAwait(false);

        context.Response.StatusCode = 201;

        return true;
    }
}

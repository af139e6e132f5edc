/*
 * Accepts a CRAN package upload sent by POST or PUT to the feed root, after checking write access.
 * The request body is streamed unbuffered into the feed. An existing package is replaced only when
 * the caller may overwrite packages, and success sets status 201.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cran;

#nullable enable

internal sealed class CranPackageUploadHandler : EndpointSubhandler<CranFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CranFeed feed, string relativeUrl)
    {
        // The root is an empty path or one made only of slashes, such as "" or "/"; any other path
        // is left to other subhandlers.
        if (!relativeUrl.AsSpan().Trim('/').IsEmpty || context.Request.HttpMethod is not "POST" and not "PUT")
            return false;

        apiContext.ValidatePrivileges(SecuredTasks.PackageAccess_Writer, feed.FeedId);
        await feed.AddPackageAsync(
            context.Request.GetBufferlessInputStream(),
            apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.Default : InstallPackageOptions.CreateOnly,
            null,
            context.CancellationToken
        ).ConfigureAwait(false);
        context.Response.StatusCode = 201;

        return true;
    }
}

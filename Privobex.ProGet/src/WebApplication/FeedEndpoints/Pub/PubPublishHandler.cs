/*
 * Accepts a Pub package upload as a single form file and adds it to the feed. It answers 204 with
 * a Location header pointing to the finalize URL.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pub;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pub;

internal sealed class PubPublishHandler : EndpointSubhandler<PubFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PubFeed feed, string relativeUrl)
    {
        if (!relativeUrl.TrimEnd('/').Equals("api/packages/upload", StringComparison.Ordinal))
            return false;

        context.Request.EnsureMethod("POST");

        // The file count is checked before the privilege, so a request with zero or several files
        // gets 400 even without AddPackages.
        if (context.Request.Files.Count != 1)
            throw new HttpException(400, "Expected file form field.");

        apiContext.ValidatePrivileges(ProGetSecuredTask.AddPackages, feed.FeedId);
        // Callers allowed to overwrite may replace an existing version, while everyone else
        // installs with CreateOnly.
        await feed.AddPackageAsync(context.Request.Files[0].InputStream, apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.None : InstallPackageOptions.CreateOnly);

        context.Response.StatusCode = 204;
        context.Response.AppendHeader("Location", feed.ProGetBaseUrl + "api/packages/upload/finalize");

        return true;
    }
}

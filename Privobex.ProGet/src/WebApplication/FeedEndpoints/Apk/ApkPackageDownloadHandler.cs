/*
 * Streams an .apk file for URLs of the form repo/file.apk on GET or HEAD. It checks download
 * privilege and resolves the package from the repository and file name. It then either answers
 * through the client-cache check or transmits the package stream with its known size.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Apk;

internal sealed class ApkPackageDownloadHandler : EndpointSubhandler<ApkFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ApkFeed feed, string relativeUrl)
    {
        // A wrong method returns false here rather than being checked after the match, so a POST
        // to an .apk URL ends in ApkFeedHandler's 404.
        if (!relativeUrl.EndsWith(".apk") || context.Request.HttpMethod is not ("GET" or "HEAD"))
            return false;

        var parts = relativeUrl.Split('/');
        if (parts.Length != 2)
            return false;

        var repoName = parts[0];
        var fileName = parts[1];

        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedEndpoint_DownloadPackage, feed.FeedId);

        var package = await feed.GetPackageFromFileNameAsync(repoName, fileName).ConfigureAwait(false)
            ?? throw new HttpException(404, "Package not found.");

        // Caching is tried only when the package has a publish date, which is passed in local time
        // together with the ETag. A true result ends the request here.
        if (package.Published is not null && context.EnableCaching(package.Published.Value.ToLocalTime(), package.ETag))
            return true;

        // The stream is disposed when the method returns, after the transmit call has completed.
        using var stream = await feed.DownloadPackageAsync(package, apiContext, OpenPackageOptions.Default, context.CancellationToken)
            ?? throw new HttpException(404, "Package file not found.");

        await context.Response.TransmitStreamAsync(stream, fileName, "application/octet-stream", package.Size)
            .ConfigureAwait(false);

        return true;
    }
}

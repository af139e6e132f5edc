/*
 * Streams a pub package archive for URLs of the form packages/{name}/versions/{version}.tar.gz,
 * after checking download rights on the feed. The package is looked up including connectors. A
 * missing package and an unavailable stream both give 404, and the response carries the package's
 * file name and size.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pub;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pub;

internal sealed partial class PubPackageDownloadHandler : EndpointSubhandler<PubFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PubFeed feed, string relativeUrl)
    {
        var match = PackageDownloadRegex().Match(relativeUrl);
        if (!match.Success)
            return false;

        context.Request.EnsureMethod("GET", "HEAD");
        apiContext.ValidatePrivileges(ProGetSecuredTask.DownloadFromFeed, feed.FeedId);

        var packageName = match.Groups[1].Value;
        // The regex lookbehind guarantees that group 2 ends in .tar.gz, so cutting that suffix
        // leaves the version: "1.2.0.tar.gz" gives "1.2.0".
        var packageVersion = match.Groups[2].ValueSpan[..^".tar.gz".Length].ToString();

        var package = await feed.GetPackageAsync(
                new PackageVersionId(new PackageNameId(FeedType.Pub, packageName), packageVersion),
                includeConnectors: true,
                context.CancellationToken
            )
            ?? throw new HttpException(404, $"Package {packageName} {packageVersion} not found.");

        using var packageStream = await feed.DownloadPackageAsync(package, apiContext, OpenPackageOptions.Default, context.CancellationToken)
            ?? throw new HttpException(404, $"Package {packageName} {packageVersion} not found.");

        await context.Response.TransmitStreamAsync(packageStream, package.FileName, "application/octet-stream", length: package.Size);
        return true;
    }

    /// <summary>
    /// Name and version must each be a single path segment, and one trailing slash is accepted.
    /// </summary>
    [GeneratedRegex(@"^packages/(?<1>[^/]+)/versions/(?<2>[^/]+)(?<=\.tar\.gz)/?$", RegexOptions.ExplicitCapture)]
    private static partial Regex PackageDownloadRegex();
}

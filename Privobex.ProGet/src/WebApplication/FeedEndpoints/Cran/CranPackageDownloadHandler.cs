/*
 * Serves a CRAN package file for GET or HEAD requests whose URL ends in a name_version.extension
 * file name. The URL prefix is used as the package's group when the feed looks the package up. The
 * file is streamed back under a name built from the stored package's fields.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cran;

#nullable enable

internal sealed partial class CranPackageDownloadHandler : EndpointSubhandler<CranFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CranFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod is not "GET" and not "HEAD")
            return false;

        var match = FileNameRegex().Match(relativeUrl);
        if (!match.Success)
            return false;

        // For "/src/contrib/abc_1.2-3.tar.gz" the group is "/src/contrib", the name is "abc", the
        // version is "1.2-3" and the extension is "tar.gz".
        var group = relativeUrl[..match.Index];
        var packageName = match.Groups[1].Value;
        var version = match.Groups[2].Value;
        var extension = match.Groups[3].Value;

        // Download rights are checked only once the URL is known to name a package file, so URLs
        // that don't match fall through to the other subhandlers.
        apiContext.ValidatePrivileges(SecuredTasks.PackageAccess_Downloader, feed.FeedId);

        var package = await feed.GetPackageAsync(packageName, version, group, extension)
            ?? throw new HttpException(404, "Package not found.");

        using var stream = await feed.DownloadPackageAsync(package, apiContext, cancellationToken: context.CancellationToken)
            ?? throw new HttpException(404, "Package file not found.");

        await context.Response.TransmitStreamAsync(
            stream,
            $"{package.Name}_{package.Version}.{package.Extension}",
            "application/octet-stream",
            package.Size
        ).ConfigureAwait(false);

        return true;
    }

    [GeneratedRegex("/(?<1>[^/_]+)_(?<2>[0-9]+([\\.\\-][0-9]+)*)\\.(?<3>.+)$", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex FileNameRegex();
}

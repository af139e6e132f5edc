/*
 * Serves a single CRAN package file for GET or HEAD requests whose URL ends in a
 * name_version.extension file name. Anything else returns false so other subhandlers can try. The
 * path before the file name and the extension select the stored file. The download privilege is
 * checked only after the URL matches. The file is streamed back under a name rebuilt from the
 * stored package's name, version and extension.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cran
{
    internal sealed partial class CranPackageDownloadHandler : EndpointSubhandler<CranFeed>
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CranFeed feed, string relativeUrl)
        {
            string? packageName, packageVersion;
            if (context.Request.HttpMethod is not "GET" and not "HEAD")
                return false;

            // Example: "src/contrib/ggplot2_3.4.2.tar.gz" gives name "ggplot2", version "3.4.2"
            // and extension "tar.gz". The match starts at the slash, so path is "src/contrib". A
            // bare file name with no leading slash does not match.
            var match = FileNameRegex().Match(relativeUrl);
            if (!match.Success)
                return false;

            var path = relativeUrl[..match.Index];
            packageName = match.Groups[1].Value;
            packageVersion = match.Groups[2].Value;
            var ext = match.Groups[3].Value;

            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedsDownload, feed.FeedId);

            var files = await feed.GetPackageAsync(packageName, packageVersion, path, ext)
                ?? throw new HttpException(404, "Package not found.");

            // Each of the two lookups ends in its own 404: one when the package record is missing,
            // the other when its file cannot be opened.
            using var inputStream = await feed.DownloadPackageAsync(files, apiContext, OpenPackageOptions.None, new PackageInstallContext().WithPathAndExtension(path, ext), context.CancellationToken)
                ?? throw new HttpException(404, "Package file not found.");

            await context.Response.TransmitStreamAsync(inputStream, $"{files.Name}_{files.Version}.{files.Extension}", "application/octet-stream", files.Size).ConfigureAwait(false);
            return true;
        }

        [GeneratedRegex(@"/(?<1>[^/_]+)_(?<2>[0-9]+([\.\-][0-9]+)*)\.(?<3>.+)$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
        private static partial Regex FileNameRegex();
    }
}

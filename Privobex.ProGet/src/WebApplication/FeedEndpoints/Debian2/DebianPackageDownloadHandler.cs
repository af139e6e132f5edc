/*
 * Serves .deb files from a Debian feed's pool/ URLs. It splits the path into distro, component,
 * architecture, package name and file name, and derives the version from the file name. It then
 * looks the package up by its package URL and streams its content unless the client's cached copy
 * is still valid.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.Security;
using Privobex.Web;
using Privobex.ProGet.WebApplication.Security;
using static Privobex.AH;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Debian2
{
    internal sealed class DebianPackageDownloadHandler : EndpointSubhandler<Debian2Feed>
    {
        // Url Pattern: "/pool/<distro>/<component>/<architecture>/<package>/<package>_<version>_<architecture>.deb"
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Debian2Feed feed, string relativeUrl)
        {
            if (!relativeUrl.StartsWith("pool/"))
                return false;

            context.Request.EnsureMethod("GET", "HEAD");
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedDownload, feed.FeedId);

            var parts = relativeUrl.Split(Separators.Slash, StringSplitOptions.RemoveEmptyEntries);
            // Six segments is the minimum: "pool", at least one distro segment, then component,
            // architecture, package and file name.
            if (parts.Length < 6)
                throw new HttpException(404, "Package not found.");

            // Every segment between "pool" and the last four belongs to the distro, so a distro
            // containing slashes is rebuilt whole. For example,
            // pool/jammy/main/amd64/curl/curl_7.81_amd64.deb gives distro "jammy", component
            // "main", arch "amd64" and name "curl".
            var distro = string.Join('/', parts[1..^4].Select(Uri.UnescapeDataString));
            var component = Uri.UnescapeDataString(parts[^4]);
            var packageArch = Uri.UnescapeDataString(parts[^3]);
            var packageName = Uri.UnescapeDataString(parts[^2]);
            var packageFileName = Uri.UnescapeDataString(parts[^1]);

            if (!packageFileName.StartsWith(packageName + "_", StringComparison.OrdinalIgnoreCase)
                || !packageFileName.EndsWith("_" + packageArch + ".deb", StringComparison.OrdinalIgnoreCase))
            {
                throw new HttpException(404, "Package not found.");
            }

            // Strips "<name>_" from the front and "_<arch>.deb" (the arch length plus 5) from the
            // end. For curl_7.81_amd64.deb the range is [5..^10], leaving "7.81".
            var packageVersion = packageFileName[(packageName.Length + 1)..^(packageArch.Length + 5)];
            // Rebuilds the expected file name from the parsed parts and rejects any file name that
            // does not equal it.
            if (!string.Equals($"{packageName}_{packageVersion}_{packageArch}.deb", packageFileName, StringComparison.OrdinalIgnoreCase))
                throw new HttpException(404, "Package not found.");

            var package = await feed.GetPackageAsync(Debian2Feed.GetPUrl(packageName, packageVersion, packageArch, distro, component), true)
                ?? throw new HttpException(404, "Package not found.");

            var hash = package.SHA256;
            // With no Published date, the body is always sent. Otherwise EnableCaching receives
            // the publish time and the Base64 SHA-256 (or null), and a true result skips sending
            // the body.
            if (!package.Published.HasValue || !context.EnableCaching(package.Published.Value, hash != null ? Convert.ToBase64String(hash) : null))
            {
                using var artifactStream = await feed.DownloadPackageAsync(package, apiContext, OpenPackageOptions.Default, context.CancellationToken) ?? throw new HttpException(404, "Package file not found.");
                await context.Response.TransmitStreamAsync(artifactStream, package.FileName, null, package.Size);
            }

            return true;
        }
    }
}

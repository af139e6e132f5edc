/*
 * Serves .deb files requested under "pool/". It splits the path into distribution, component,
 * architecture, package name and file name, then recovers the version from the file name. It looks
 * up the package by those parts and either answers with a caching response or streams the file.
 * Any other path returns false so the feed handler can try its next sub-handler.
 */
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Debian2
{
    internal sealed class DebianPackageDownloadHandler : EndpointSubhandler<Debian2Feed>
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, Security.WebApiContext apiContext, Debian2Feed feed, string relativeUrl)
        {
            if (!relativeUrl.StartsWith("pool/"))
                return false;

            // Method and download privilege are checked only after the "pool/" prefix matched, so
            // other sub-handlers never see these errors.
            context.Request.EnsureMethod("GET", "HEAD");
            apiContext.ValidatePrivileges(ProGetSecuredTask.DownloadPackage, feed.FeedId);

            // Expected shape is "pool/dist/comp/arch/name/file", which is six segments with
            // parts[0] being "pool". Removing empty entries keeps doubled slashes from shifting
            // the positions.
            var parts = relativeUrl.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 6)
                throw new HttpException(404, "Package not found.");

            var dist = Uri.UnescapeDataString(parts[1]);
            var comp = Uri.UnescapeDataString(parts[2]);
            var arch = Uri.UnescapeDataString(parts[3]);
            var name = Uri.UnescapeDataString(parts[4]);
            var uploadFileName = Uri.UnescapeDataString(parts[5]);

            // Both checks are case-insensitive, so the name and architecture in the file name may
            // differ in case from the folder segments.
            if (!uploadFileName.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase)
                || !uploadFileName.EndsWith("_" + arch + ".deb", StringComparison.OrdinalIgnoreCase))
            {
                throw new HttpException(404, "Package not found.");
            }

            // The version is the text between "name_" and "_arch.deb". For name "curl", arch
            // "amd64" and file "curl_7.88.1-10_amd64.deb", the slice drops the first 5 characters
            // ("curl_") and the last 10 ("_amd64.deb"), leaving "7.88.1-10".
            var version = uploadFileName[(name.Length + 1)..^(arch.Length + 5)].ToString();

            // Rebuilds the expected file name from the extracted parts and requires it to match
            // the requested name exactly, apart from case.
            if (!string.Equals($"{name}_{version}_{arch}.deb", uploadFileName, StringComparison.OrdinalIgnoreCase))
                throw new HttpException(404, "Package not found.");

            var package = await feed.GetPackageAsync(Debian2Feed.GetPUrl(name, version, arch, dist, comp))
                ?? throw new HttpException(404, "Package not found.");

            var hashBytes = package.SHA256;
            // Runs only when the package has a publish date. That date and, when present, the
            // Base64 SHA-256 are handed to EnableCaching. A true result ends the request here
            // without sending the file.
            if (package.Published.HasValue && context.EnableCaching(package.Published.Value, hashBytes != null ? Convert.ToBase64String(hashBytes) : null))
                return true;

            // Distribution and component from the URL go to the feed download call with the
            // package.
            var installContext = new PackageInstallContext
            {
                Component = comp,
                Distribution = dist
            };

            // The stream is disposed when the method returns, after transmission. A null stream
            // means the record exists but its file does not, which gives a separate 404.
            using var stream = await feed.DownloadPackageAsync(package, apiContext, installContext: installContext, cancellationToken: context.CancellationToken)
                ?? throw new HttpException(404, "Package file not found.");

            await context.Response.TransmitStreamAsync(stream, package.FileName, size: package.Size);

            return true;
        }
    }
}

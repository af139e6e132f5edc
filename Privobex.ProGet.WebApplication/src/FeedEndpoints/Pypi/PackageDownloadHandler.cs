/*
 * Serves package files at "download/<name>/<version>/<filename>" and requires DownloadPackage. The
 * package is looked up by name and version, with the file name as a "file=" qualifier. Its content
 * is streamed unless the cache check reports the client's copy as current, based on the publish
 * time and MD5.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi
{
    internal sealed class PackageDownloadHandler : EndpointSubhandler<PypiFeed>
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
        {
            const string prefix = "download/";

            // Every URL with this prefix is claimed, so a malformed one gets 400 here rather than
            // falling through to other handlers.
            if (!relativeUrl.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.DownloadPackage);

            // Segments are split before unescaping, so an escaped "%2F" stays inside one segment.
            // For example, "download/foo/1.0/foo-1.0.tar.gz" yields ["foo", "1.0",
            // "foo-1.0.tar.gz"].
            var parts = relativeUrl[prefix.Length..].Split('/');
            if (parts.Length != 3)
                throw new HttpException(400, "Invalid download URL. Expected download/<name>/<version>/<filename>.");

            var name = Uri.UnescapeDataString(parts[0]);
            var version = Uri.UnescapeDataString(parts[1]);
            var fileName = Uri.UnescapeDataString(parts[2]);

            // The file name is escaped again into the qualifier, so "a b.whl" becomes
            // "file=a%20b.whl".
            var package = await feed.GetPackageAsync(
                new PackageVersionId(new PackageNameId("pypi", name, null, null), version, "file=" + Uri.EscapeDataString(fileName), null),
                true,
                context.CancellationToken
            ) ?? throw new HttpException(404, "Package not found.");

            // The body is sent only if the package lacks a publish time or an MD5, or if
            // EnableCaching returns false; otherwise nothing is transmitted.
            if (!package.Published.HasValue || package.MD5 == null || !context.EnableCaching(package.Published.Value.ToLocalTime(), Convert.ToHexString(package.MD5)))
            {
                using var stream = await feed.DownloadPackageAsync(
                    package: package,
                    context: apiContext,
                    options: OpenPackageOptions.Default,
                    cancellationToken: context.CancellationToken)
                ?? throw new HttpException(404, "Package not found.");

                // The stored package size is passed along with the stream as the transmitted
                // length.
                await context.Response.TransmitStreamAsync(stream, fileName, "binary/octet-stream", package.Size);
            }

            // True is returned even when the cache check meant no body was sent.
            return true;
        }
    }
}

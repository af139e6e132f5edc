/*
 * Accepts a package upload by POST or PUT to upload/<distro>/<component>. It adds the package to
 * the feed under that distribution and component, and answers 201 once the add completes.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.Security;
using Privobex.Web;
using Privobex.ProGet.WebApplication.Security;
using static Privobex.AH;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Debian2
{
    internal sealed class DebianPackageUploadHandler : EndpointSubhandler<Debian2Feed>
    {
        // Url Pattern: "/upload/distroAndComponent" (distroAndComponent is e.g. "precise/main")
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Debian2Feed feed, string relativeUrl)
        {
            if (!relativeUrl.StartsWith("upload/"))
                return false;

            context.Request.EnsureMethod("POST", "PUT");
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedPackageUpload, feed.FeedId);

            var parts = relativeUrl.Split(Separators.Slash, StringSplitOptions.RemoveEmptyEntries);
            // Exactly three segments are allowed, so unlike download URLs the distro here cannot
            // contain a slash.
            if (parts.Length != 3)
                throw new HttpException(404, "Invalid URL. Expected " + feed.RelativeFeedApiUrl + "upload/<distro>/<component>.");

            var deb = Uri.UnescapeDataString(parts[1]);
            var component = Uri.UnescapeDataString(parts[2]);

            var installOptions = InstallPackageOptions.Default;
            // Callers without overwrite rights get CreateOnly, so an existing package is not
            // replaced.
            if (!apiContext.CanOverwritePackage(feed.FeedId))
                installOptions |= InstallPackageOptions.CreateOnly;

            // The request body goes as a bufferless stream straight into the feed. If
            // AddPackageAsync throws, the 201 below is never set.
            await feed.AddPackageAsync(
                stream: context.Request.GetBufferlessInputStream(),
                options: installOptions,
                new PackageInstallMetadata
                {
                    DebianDistribution = deb,
                    DebianComponent = component
                },
                context.CancellationToken).ConfigureAwait(false);
            context.Response.StatusCode = 201;

            return true;
        }
    }
}

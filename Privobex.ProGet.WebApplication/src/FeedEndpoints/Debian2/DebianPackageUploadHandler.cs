/*
 * Accepts a Debian package upload by POST or PUT to upload/<distro>/<component>. It checks edit
 * rights on the feed, then passes the unbuffered request body to the feed together with the target
 * distribution and component. Success answers 201.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Debian2;

internal sealed class DebianPackageUploadHandler : EndpointSubhandler<Debian2Feed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Debian2Feed feed, string relativeUrl)
    {
        // Every URL starting with upload/ is claimed here, so a wrong method, missing rights or a
        // wrong segment count becomes an error instead of falling through.
        if (!relativeUrl.StartsWith("upload/"))
            return false;

        context.Request.EnsureMethod("POST", "PUT");
        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedsEdit, feed.FeedId);

        // With empty entries removed, "upload/bookworm/main/" still gives three parts, while
        // "upload/bookworm" gives two and is rejected.
        var parts = relativeUrl.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3)
            throw new HttpException(404, "Invalid URL. Expected " + feed.RelativeFeedApiUrl + "upload/<distro>/<component>.");

        var distro = Uri.UnescapeDataString(parts[1]);
        var component = Uri.UnescapeDataString(parts[2]);

        // Overwrite is used only when CanOverwritePackage reports true for this feed.
        var options = apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.Overwrite : InstallPackageOptions.Default;

        var inputStream = context.Request.GetBufferlessInputStream();
        var installContext = new PackageInstallContext
        {
            Distribution = distro,
            Component = component
        };

        await feed.AddPackageAsync(inputStream, installContext: installContext, options: options, cancellationToken: context.CancellationToken).ConfigureAwait(false);

        context.Response.StatusCode = 201;

        return true;
    }
}

/*
 * Handles CRAN package uploads. A POST or PUT to the feed root checks deploy rights, streams the
 * request body into the feed and answers 201. An existing package is overwritten only if the
 * caller may overwrite.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cran;

internal sealed class CranPackageUploadHandler : EndpointSubhandler<CranFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CranFeed feed, string relativeUrl)
    {
        // Trimming slashes makes an empty path, "/" and "//" all count as the feed root.
        if (relativeUrl.AsSpan().Trim('/').IsEmpty)
        {
            switch (context.Request.HttpMethod)
            {
                case "POST":
                case "PUT":
                    apiContext.ValidatePrivileges(ProGetPrivileges.DeployPackages, feed.FeedId);

                    await feed.AddPackageAsync(
                        context.Request.GetBufferlessInputStream(),
                        apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.None : InstallPackageOptions.DoNotOverwrite,
                        null,
                        null,
                        true,
                        context.CancellationToken
                    ).ConfigureAwait(false);

                    context.Response.StatusCode = 201;

                    return true;
            }
        }

        // Any other path or method falls through to false, meaning the request is not handled
        // here.
        return false;
    }
}

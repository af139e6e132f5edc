/*
 * Handles PUT requests for paths that resolve to a package URL and answers 201 Created; other
 * requests return false. Checksum uploads need only FeedUpload, and their body is read to the end
 * and discarded, so nothing is stored for them.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers;

internal sealed class ArtifactUploadHandler : MavenRequestSubHandler
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedUrl)
    {
        switch (context.Request.HttpMethod)
        {
            // PUT: Uploading/Overwriting Something
            case "PUT" when parsedUrl.TryGetPUrl(out var pUrl):

                if (parsedUrl.HashExtension is not null)
                {
                    apiContext.ValidatePrivileges(ProGetSecuredTask.FeedUpload, feed.FeedId);
                    await context.Request.InputStream.CopyToAsync(Stream.Null);
                }
                else
                {
                    // Overwriting needs more than adding: FeedUpload is enough for a new package,
                    // but FeedSupersede is required when one already exists at this package URL.
                    var existingPackage = await feed.GetPackageAsync(pUrl, true, context.CancellationToken);
                    if (existingPackage is null)
                        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedUpload, feed.FeedId);
                    else
                        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedSupersede, feed.FeedId);

                    // The request body is passed straight to the feed as the package content.
                    await feed.AddPackageAsync(context.Request.InputStream, default(InstallPackageOptions), new PackageInstallContext() { PUrl = pUrl }, null, true, context.CancellationToken);
                }

                context.Response.StatusCode = 201;
                return true;
            default: return false;
        }
    }
}

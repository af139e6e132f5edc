using System.Data.Common;
using System.IO;
using System.Threading.Tasks;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Security;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers;

/// <summary>
/// Processes upload or delete requests for an artifact (e.g. group/package-1.0.0.jar)
/// </summary>
internal sealed class ArtifactUploadHandler : MavenRequestSubHandler
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedUrl)
    {
        if(context.Request.HttpMethod != "PUT")
            return false;

        if(!parsedUrl.TryGetPUrl(out var purl))
            return false;

        // Uploaded checksum files are never stored, because hashes are served from package data or
        // the connector.
        if(parsedUrl.HashExtension == null)
        {
            // consider it an upload request
            var dbPackage = await feed.GetPackageAsync(purl, true, context.CancellationToken);
            // A new version needs add rights, while replacing an existing one needs overwrite
            // rights.
            if(dbPackage == null)
                apiContext.ValidatePrivileges(ProGetSecuredTask.V1AddPackage, feed.FeedId); // new version of a package adds it to the feed
            else
                apiContext.ValidatePrivileges(ProGetSecuredTask.V1OverwritePackage, feed.FeedId); // overriding a version overwrites it

            // consume the request
            await feed.AddPackageAsync(context.Request.InputStream, InstallPackageOptions.Default, new PackageInstallMetadata { PUrl = purl }, context.CancellationToken);
        }
        else
        {
            // some maven repos allow you to upload hashfiles directly
            apiContext.ValidatePrivileges(ProGetSecuredTask.V1AddPackage, feed.FeedId);

            // read the request stream so it's not lingering
            await context.Request.InputStream.CopyToAsync(Stream.Null);
        }

        // Both branches report 201, including discarded checksum uploads, so clients carry on with
        // their upload sequence.
        context.Response.StatusCode = 201;
        return true;
    }
}

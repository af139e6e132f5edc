/*
 * Accepts a package file uploaded by POST or PUT to upload/{file name} and adds it to the PyPI
 * feed. Push rights are required. Replacing an existing package is allowed only for callers who
 * may also delete from the feed; otherwise a duplicate becomes a 401 for anonymous callers or a
 * 403 for others. A package the feed rejects as invalid becomes a 400 carrying the rejection
 * message.
 */
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi;

internal sealed class SimpleUploadHandler : EndpointSubhandler<PypiFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod != "POST" && context.Request.HttpMethod != "PUT")
            return false;

        if (!relativeUrl.StartsWith("upload/", StringComparison.OrdinalIgnoreCase))
            return false;

        // The rest of the path is unescaped to give the file name, so upload/my%20pkg-1.0.tar.gz
        // gives "my pkg-1.0.tar.gz"; "upload/" alone is a 400.
        var fileName = Uri.UnescapeDataString(relativeUrl["upload/".Length..]);
        if (string.IsNullOrEmpty(fileName))
            throw new HttpException(400, "Expected filename in url.");

        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.PushToFeed);
        var canOverwrite = apiContext.IsAuthorizedForTask(ProGetSecuredTask.DeleteFromFeed, feed.FeedId);

        try
        {
            using var tempStream = new TemporaryStream();
            using (var src = context.Request.GetBufferlessInputStream())
            {
                // The body is copied to a temporary stream and rewound to position 0, so the feed
                // reads the whole upload from its start.
                await src.CopyToAsync(tempStream, context.CancellationToken);
                tempStream.Position = 0;
                await feed.AddPackageAsync(tempStream, canOverwrite ? InstallPackageOptions.None : InstallPackageOptions.CreateOnly, new PackageInstallMetadata() { FileName = fileName }, context.CancellationToken);
            }
        }
        catch (PackageAlreadyExistsException) when (!canOverwrite)
        {
            if (apiContext.IsAnonymous)
                throw new HttpException(401, $"You are not authorized to perform the {ProGetSecuredTask.DeleteFromFeed} task on this feed anonymously. Please log in.");
            throw new HttpException(403, $"You are not authorized to perform the {ProGetSecuredTask.DeleteFromFeed} task on this feed.");
        }
        catch (InvalidPackageException ex)
        {
            throw new HttpException(400, ex.Message);
        }

        return true;
    }
}

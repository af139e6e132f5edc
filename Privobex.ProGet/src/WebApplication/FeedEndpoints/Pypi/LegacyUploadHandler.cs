/*
 * Accepts package uploads POSTed to "legacy" or "legacy/" carrying exactly one file and hands the
 * file stream, with the file name stripped to its name part, to the feed. Whether an existing
 * package may be replaced depends on the caller's overwrite rights. Duplicate and invalid-package
 * errors from the feed are turned into HTTP status codes.
 */
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi;

internal sealed class LegacyUploadHandler : EndpointSubhandler<PypiFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod != "POST")
            return false;

        if (!string.Equals(relativeUrl, "legacy", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "legacy/", StringComparison.OrdinalIgnoreCase))
            return false;

        // Add-package rights are checked before the body is read, so unauthorised callers never reach
        // the file parsing.
        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.Feeds_AddPackage);

        // Zero files and several files are both rejected the same way.
        if (context.Request.Files.Count != 1)
        {
            throw new HttpException(400, "Missing package file.");
        }

        var file = context.Request.Files[0];
        // Only the name portion of the client-supplied file name is kept and stored as install
        // metadata.
        string fileName = PathEx.GetFileName(file.FileName);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new HttpException(400, "Missing package file name.");
        }

        // Lacking overwrite rights does not fail the upload; it only switches the feed call to
        // create-only mode.
        bool canOverwrite = apiContext.IsAuthorizedForTask(ProGetSecuredTask.FeedOverwrite, feed.FeedId);

        try
        {
            await feed.AddPackageAsync(
                file.InputStream,
                canOverwrite ? InstallPackageOptions.Overwrite : InstallPackageOptions.CreateOnly,
                new PackageInstallMetadata
                {
                    FileName = fileName
                },
                context.CancellationToken
            );
        }
        catch (PackageAlreadyExistsException) when (!canOverwrite)
        {
            // Reached only in create-only mode when the package already exists: anonymous callers
            // get 401 so they can log in, and signed-in callers get 403.
            if (apiContext.IsAnonymous)
                throw new HttpException(401, $"You are not authorized to perform the {ProGetSecuredTask.FeedOverwrite} task on this feed anonymously. Please log in.");
            else
                throw new HttpException(403, $"You are not authorized to perform the {ProGetSecuredTask.FeedOverwrite} task on this feed.");
        }
        catch (InvalidPackageException ex)
        {
            // The feed's validation message is returned to the client as the 400 body.
            throw new HttpException(400, ex.Message);
        }

        return true;
    }
}

/*
 * Handles package uploads sent as a POST to "legacy" or "legacy/". Any other method or path
 * returns false, so the dispatcher moves on to the next subhandler. The caller must hold
 * AddPackage, and the request must carry exactly one file. That file's stream goes to the feed
 * with Replace only when the caller also holds PublishPackage. A duplicate package uploaded
 * without that right becomes 401 for anonymous callers or 403 otherwise, and a package the feed
 * rejects as invalid becomes 400.
 */
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi
{
    internal sealed class LegacyUploadHandler : EndpointSubhandler<PypiFeed>
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
        {
            // The method is checked before the path or any privilege, so requests that are not
            // POSTs fall through without an authorization error.
            if (context.Request.HttpMethod != "POST")
                return false;

            // The path is matched case-insensitively, with and without a trailing slash; deeper
            // paths such as "legacy/x" are not claimed.
            if (!string.Equals(relativeUrl, "legacy", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(relativeUrl, "legacy/", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Uploading needs AddPackage; PublishPackage is checked separately below and only
            // decides whether an existing package may be replaced.
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.AddPackage);

            // Zero files and several files are both rejected, so Files[0] below always exists.
            if (context.Request.Files.Count != 1)
                throw new HttpException(400, "Missing package file.");

            var file = context.Request.Files[0];
            // Only the name returned by PathEx.GetFileName is passed to the feed, and a blank
            // result is a 400.
            var fileName = PathEx.GetFileName(file.FileName);
            if (string.IsNullOrWhiteSpace(fileName))
                throw new HttpException(400, "Missing package file name.");

            // This is computed once before the upload, so the install options and the catch filter
            // below rely on the same answer.
            var canOverwrite = apiContext.IsAuthorizedForTask(ProGetSecuredTask.PublishPackage, feed.FeedId);

            try
            {
                await feed.AddPackageAsync(
                    stream: file.InputStream,
                    options: canOverwrite ? InstallPackageOptions.Replace : InstallPackageOptions.Default,
                    installInfo: new PackageInstallContext()
                    {
                        FileName = fileName
                    },
                    cancellationToken: context.CancellationToken
                );
            }
            catch (PackageAlreadyExistsException) when (!canOverwrite)
            {
                // The when filter means a caller with PublishPackage never reaches this block; for
                // that caller a PackageAlreadyExistsException propagates unchanged.
                if (apiContext.IsAnonymous)
                    throw new HttpException(401, $"You are not authorized to perform the {ProGetSecuredTask.PublishPackage} task on this feed anonymously. Please log in.");
                else
                    throw new HttpException(403, $"You are not authorized to perform the {ProGetSecuredTask.PublishPackage} task on this feed.");
            }
            catch (InvalidPackageException ex)
            {
                // The feed's validation message is returned to the client as the 400 body text.
                throw new HttpException(400, ex.Message);
            }

            // Returning true tells PypiHandler to stop trying further subhandlers.
            return true;
        }
    }
}

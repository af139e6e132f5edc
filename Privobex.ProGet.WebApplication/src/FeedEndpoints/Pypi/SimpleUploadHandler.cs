/*
 * Accepts a raw package body sent by POST or PUT to "upload/<filename>". The caller must hold
 * AddPackage. The body is copied into a temporary stream, rewound, and handed to the feed with
 * Replace only when the caller also holds PublishPackage. A duplicate without that right becomes
 * 401 for anonymous callers or 403 otherwise, and an invalid package becomes 400.
 */
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi
{
    internal sealed class SimpleUploadHandler : EndpointSubhandler<PypiFeed>
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
        {
            if (context.Request.HttpMethod is not ("POST" or "PUT"))
                return false;

            const string uploadPrefix = "upload/";

            if (!relativeUrl.StartsWith(uploadPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            // Everything after the prefix is unescaped into the file name, so
            // "upload/foo-1.0.tar.gz" gives "foo-1.0.tar.gz" and any further slashes stay in the
            // name.
            var fileName = Uri.UnescapeDataString(relativeUrl[uploadPrefix.Length..]);
            // This check runs before the privilege check, so an empty name yields 400 even for a
            // caller without AddPackage.
            if (string.IsNullOrEmpty(fileName))
                throw new HttpException(400, "Expected filename in url.");

            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.AddPackage);

            // This is evaluated once, so the install options and the catch filter agree.
            var canOverwrite = apiContext.IsAuthorizedForTask(ProGetSecuredTask.PublishPackage, feed.FeedId);

            try
            {
                using (var tempStream = new TemporaryStream())
                using (var src = context.Request.GetBufferlessInputStream())
                {
                    // The bufferless request body is read once, in full, into the temporary
                    // stream.
                    await src.CopyToAsync(tempStream, context.CancellationToken);
                    // Rewinding is required, because after the copy the position is at the end and
                    // the feed would otherwise read nothing.
                    tempStream.Position = 0;

                    await feed.AddPackageAsync(
                        stream: tempStream,
                        options: canOverwrite ? InstallPackageOptions.Replace : InstallPackageOptions.Default,
                        installInfo: new PackageInstallContext()
                        {
                            FileName = fileName
                        },
                        cancellationToken: context.CancellationToken
                    );
                }
            }
            catch (PackageAlreadyExistsException) when (!canOverwrite)
            {
                // With PublishPackage the filter does not match, so the exception propagates
                // unchanged instead.
                if (apiContext.IsAnonymous)
                    throw new HttpException(401, $"You are not authorized to perform the {ProGetSecuredTask.PublishPackage} task on this feed anonymously. Please log in.");
                else
                    throw new HttpException(403, $"You are not authorized to perform the {ProGetSecuredTask.PublishPackage} task on this feed.");
            }
            catch (InvalidPackageException ex)
            {
                // The feed's validation message becomes the 400 response text.
                throw new HttpException(400, ex.Message);
            }

            // Returning true stops PypiHandler from trying any later subhandler.
            return true;
        }
    }
}

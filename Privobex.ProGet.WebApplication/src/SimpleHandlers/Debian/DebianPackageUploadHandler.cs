/*
 * Accepts a .deb uploaded by POST or PUT and installs it into a component of a named Debian feed.
 * The URL supplies the feed name and component. The feed lookup is started early and overlaps with
 * reading the body. The body is first parsed as a Debian package only to validate it, then rewound
 * and handed to the feed's install. Privileges are checked after validation: FeedPublish gates the
 * upload, and PackagePublish only decides whether the package must be promoted. Failures map to
 * 400, 404, 403 or 500, and success returns 201 with an empty body.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian;

[RegexUrl("/debian-packages/upload/", UrlSuffixPattern)]
public sealed class DebianPackageUploadHandler : IHttpAsyncHandler
{
    /// <summary>
    /// For "/debian-packages/upload/myfeed/main/foo_1.0_amd64.deb" the groups are "myfeed", "main"
    /// and "foo_1.0_amd64". Group 2 is greedy and may contain slashes, so "a/b/c/x.deb" gives the
    /// component "b/c".
    /// </summary>
    internal const string UrlSuffixPattern = "(?<1>[^/]+)/(?<2>.+)/(?<3>[^/]+)\\.deb";
    internal static readonly LazyRegex UrlRegex = new("^/debian-packages/upload/" + UrlSuffixPattern + "$");

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        // This check comes before authentication and URL parsing, so a disabled API answers 503 to
        // every caller.
        if (ProGetConfig.Service.DisableApiAndJobs)
        {
            context.Response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
            context.Response.Write("API is currently disabled.");
            return;
        }

        var apiContext = WebApiContext.CreateFromBasicAuth(context);

        var m = UrlRegex.Match(context.Request.Url.AbsolutePath);
        (string feedName, string component, string packageName) = (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
        context.Request.EnsureMethod("POST", "PUT");

        // The task is deliberately not awaited here. It is awaited only after the body has been
        // validated.
        var getFeedTask = DB.Feeds_GetFeedAsync(null, feedName);

        Stream packageStream;
        // A non-multipart request body of known length is taken as the raw package; otherwise the
        // package must come as exactly one multipart file.
        if (context.Request.ContentType?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) != true
            && context.Request.InputStream?.Length >= 0)
        {
            packageStream = context.Request.InputStream;
        }
        else
        {
            var files = context.Request.Files;
            if (files.Count == 1)
            {
                packageStream = files[0].InputStream;
            }
            else
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                context.Response.ContentType = "text/plain";
                context.Response.Write($"Exactly one file is required, but {files.Count} were sent.\n");
                return;
            }
        }

        // Disposes whichever stream was chosen, whether the raw body or the single multipart file.
        using (packageStream)
        {
            try
            {
                // The parsed package is discarded. Any exception during parsing is reported as 400
                // and logged as a warning.
                _ = DebianPackage.FromStream(component, packageStream);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                context.Response.ContentType = "text/plain";
                context.Response.Write("Invalid Debian package.\n\n" + ex.Message + "\n");
                ProGetHttpModule.LogHttpException(MessageLevel.Warning, context.ApplicationInstance, ex);
                return;
            }

            // Validation has consumed the stream, so without this rewind the install would read
            // from the end and see no data.
            packageStream.Position = 0;
            var feedData = await getFeedTask;
            // Privileges are checked before the feed's existence, so for a missing feed this call
            // gets a null feed id. The 404 below is written only if the call returns normally.
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedPublish, feedData?.Feed_Id);
            if (feedData == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                context.Response.ContentType = "text/plain";
                context.Response.Write("There is no feed with the name \"" + feedName + "\".\n");
                return;
            }

            // The feed type is matched by its exact name string.
            if (feedData.FeedType_Name != "Debian")
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                context.Response.ContentType = "text/plain";
                context.Response.Write("The feed \"" + feedName + "\" is not a Debian feed.\n");
                return;
            }

            using var feed = new DebianFeed(feedData);
            // A caller without PackagePublish is not rejected. Their package is installed with
            // MustBePromoted instead.
            bool isAuthorized = apiContext.IsAuthorizedForTask(ProGetSecuredTask.PackagePublish, feed.FeedId);

            try
            {
                await feed.InstallPackageAsync(component, packageStream, isAuthorized ? InstallPackageOptions.None : InstallPackageOptions.MustBePromoted);
            }
            catch (PackageAlreadyExistsException ex)
            {
                // A package that already exists is answered with 403 and the exception message.
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                context.Response.ContentType = "text/plain";
                context.Response.Write(ex.Message + "\n");
                return;
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                context.Response.ContentType = "text/plain";
                context.Response.Write("An error occurred while installing the package.\n\n" + ex.Message + "\n");
                ProGetHttpModule.LogHttpException(MessageLevel.Error, context.ApplicationInstance, ex);
                return;
            }

            // Success sets 201 and writes no body.
            context.Response.StatusCode = (int)HttpStatusCode.Created;
            context.Response.ContentType = "text/plain";
        }
    }
}

/*
 * Accepts a .deb file sent by POST or PUT to
 * /debian-packages/upload/{feed}/{component}/{file}.deb, installs it into a Debian feed, and
 * answers 201. The feed lookup starts as a task and is awaited only after the body has parsed as a
 * Debian package, so the database call overlaps reading the upload. The body stream is read twice:
 * first for validation, then rewound and handed to the feed's install. Write permission is checked
 * before the feed's existence and type. Approve permission decides whether an existing version may
 * be replaced.
 */
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian;

[RegexUrl("/debian-packages/upload/", UrlSuffixPattern)]
public sealed class DebianPackageUploadHandler : IHttpAsyncHandler
{
    /// <summary>
    /// For example, "/debian-packages/upload/myfeed/stable/main/curl.deb" gives feed myfeed,
    /// component "stable/main" and file name "curl", without the .deb extension.
    /// </summary>
    internal const string UrlSuffixPattern = @"(?<1>[^/]+)/(?<2>.+)/(?<3>[^/]+)\.deb";
    internal static readonly LazyRegex UrlRegex = new("^/debian-packages/upload/" + UrlSuffixPattern + "$");

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
        {
            context.Response.StatusCode = 503;
            context.Response.Write("API is currently disabled.");
            return;
        }

        var apiContext = WebApiContext.CreateFromBasicAuth(context);

        var m = UrlRegex.Match(context.Request.Url.AbsolutePath);
        var feedName = m.Groups[1].Value;
        var componentPath = m.Groups[2].Value;
        var fileName = m.Groups[3].Value;

        context.Request.EnsureMethod("POST", "PUT");

        // The lookup starts here without awaiting and is joined after validation.
        var feedTask = DB.Feeds_GetFeedAsync(null, feedName);

        // Uses the raw body when it is not a multipart form and its length can be read. Otherwise
        // it takes the one uploaded form file, and zero or several files give null.
        var stream = context.Request.ContentType?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) != true && context.Request.InputStream?.Length >= 0
            ? context.Request.InputStream
            : context.Request.Files.Count != 1
                ? null
                : context.Request.Files[0].InputStream;
        if (stream == null)
        {
            context.Response.StatusCode = 400;
            context.Response.ContentType = "text/plain";
            context.Response.Write($"Exactly one file is required, but {context.Request.Files.Count} were sent.\n");
            return;
        }

        // The using block disposes whichever stream was chosen, on every return path below.
        using (stream)
        {
            try
            {
                // The parsed package is discarded. Any exception becomes a 400 containing its
                // message and is logged as a warning.
                DebianPackage.FromStream(componentPath, stream);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "text/plain";
                context.Response.Write("Invalid Debian package.\n\n" + ex.Message + "\n");
                ProGetHttpModule.LogHttpException(MessageLevel.Warning, context.ApplicationInstance, ex);
                return;
            }
            // Validation consumed the stream, so it is rewound for the install to read from the
            // start.
            stream.Position = 0;

            var feedDto = await feedTask;

            // This check runs before the existence checks. For a missing feed, the id passed is
            // null.
            apiContext.ValidatePrivileges(SecuredTasks.Feed_Write, feedDto?.Feed_Id);

            if (feedDto == null)
            {
                context.Response.StatusCode = 404;
                context.Response.ContentType = "text/plain";
                context.Response.Write("There is no feed with the name \"" + feedName + "\".\n");
                return;
            }

            // The feed type is compared as an exact, case-sensitive name string.
            if (feedDto.FeedType_Name != "Debian")
            {
                context.Response.StatusCode = 404;
                context.Response.ContentType = "text/plain";
                context.Response.Write("The feed \"" + feedName + "\" is not a Debian feed.\n");
                return;
            }

            using (var feed = new DebianFeed(feedDto))
            {
                // Callers without approve permission can still upload, but may not replace an
                // existing version.
                var approve = apiContext.IsAuthorizedForTask(SecuredTasks.Packages_Approve, feed.FeedId);

                try
                {
                    // CreateOnly is used for callers without approve permission. If the version
                    // exists, PackageAlreadyExistsException maps to 403 with its message. Any
                    // other failure is a 500 and is logged as an error.
                    await feed.InstallPackageAsync(componentPath, stream, approve ? InstallPackageOptions.None : InstallPackageOptions.CreateOnly);
                }
                catch (PackageAlreadyExistsException ex)
                {
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "text/plain";
                    context.Response.Write(ex.Message + "\n");
                    return;
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    context.Response.ContentType = "text/plain";
                    context.Response.Write("An error occurred while installing the package.\n\n" + ex.Message + "\n");
                    ProGetHttpModule.LogHttpException(MessageLevel.Error, context.ApplicationInstance, ex);
                    return;
                }

                // Success sends 201 with no body.
                context.Response.StatusCode = 201;
                context.Response.ContentType = "text/plain";
            }
        }
    }
}

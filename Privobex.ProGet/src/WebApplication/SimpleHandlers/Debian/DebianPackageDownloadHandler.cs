/*
 * Serves one .deb file from a Debian feed for paths like
 * /debian-feeds/{feed}/{component}/{package}/{architecture}/{package}_{architecture}_{version}.deb.
 * First it percent-decodes the version and checks it with DebianVersion.Parse. It then reads
 * Basic-auth credentials and uses them to choose among 401, 403 and 404 before looking up the
 * package version. The feed stays open for the whole request, and the package stream stays open
 * only while its bytes are copied into an unbuffered response.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian;

[RegexUrl("/debian-feeds/", UrlSuffixPattern)]
public sealed class DebianPackageDownloadHandler : IHttpAsyncHandler
{
    /// <summary>
    /// Group 5 repeats groups 3 and 4 through backreferences, so the file name must be
    /// {package}_{architecture}_{version}.deb, and group 6 captures the version. For example,
    /// "myfeed/main/curl/amd64/curl_amd64_7.88.1-10.deb" gives feed myfeed, component main, package
    /// curl, architecture amd64 and version 7.88.1-10. Group 2 is .+, so a component may contain
    /// slashes.
    /// </summary>
    internal const string UrlSuffixPattern = @"(?<1>[^/]+)/(?<2>.+)/(?<3>[^/]+)/(?<4>[^/]+)/(?<5>\3_\4_(?<6>[^/]+)\.deb)";
    /// <summary>
    /// The ^ and $ anchors make the whole path match, built from the same suffix pattern that the
    /// RegexUrl attribute routes on.
    /// </summary>
    internal static readonly LazyRegex UrlRegex = new("^/debian-feeds/" + UrlSuffixPattern + "$");

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
        {
            context.Response.StatusCode = 503;
            context.Response.Write("API is currently disabled.");
            return;
        }

        var m = UrlRegex.Match(context.Request.Url.AbsolutePath);
        var feedName = m.Groups[1].Value;
        var componentPath = m.Groups[2].Value;
        var packageName = m.Groups[3].Value;
        var architecture = m.Groups[4].Value;
        var fileName = m.Groups[5].Value;
        // Only the version is percent-decoded, so %3A reaches the parser as ':'. The other
        // segments are used exactly as they appear in the path.
        var debianVersionString = Uri.UnescapeDataString(m.Groups[6].Value);

        try
        {
            // The parsed value is discarded; the call only rejects a malformed version with 400
            // before any feed or permission work.
            DebianVersion.Parse(debianVersionString);
        }
        catch (ArgumentException ex)
        {
            context.Response.ContentType = "text/plain";
            context.Response.StatusCode = 400;
            context.Response.Write("Invalid Debian version number: " + ex.Message);
            return;
        }

        var apiContext = WebApiContext.CreateFromBasicAuth(context);

        using (var feed = DebianFeed.GetDebianFeed(feedName))
        {
            // One test covers three cases: missing feed, wrong feed type, and no read permission.
            // The branches below work out which one applies.
            if ((feed == null) || (feed.FeedType != FeedType.Debian) || !apiContext.IsAuthorizedForTask(SecuredTasks.Feed_Read, feed.FeedId))
            {
                context.Response.ContentType = "text/plain";

                // When the feed is missing, feed?.FeedId passes null. Callers with download
                // permission get a specific 403 or 404. Everyone else gets a 401 whose message
                // names both possible causes.
                if (apiContext.IsAuthorizedForTask(SecuredTasks.Feed_Download, feed?.FeedId))
                {
                    if (feed?.FeedType == FeedType.Debian)
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Write($"{apiContext.UsernameForDownloadRecords} does not have permission to download packages from this feed.");
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Write("No such Debian feed.");
                    }
                }
                else
                {
                    // The realm carries the feed name, so clients get a Basic challenge and can
                    // resend credentials.
                    context.Response.Headers.Add("WWW-Authenticate", "Basic realm=\"ProGet feed " + feedName + "\"");
                    context.Response.StatusCode = 401;

                    context.Response.Write($"{apiContext.UsernameForDownloadRecords} does not have permission to download packages from this feed, or there is no Debian feed with the name '{feedName}'.");
                }
                return;
            }

            // Checking the package version first separates "Package not found" from the case where
            // the version exists but its file cannot be opened.
            var packageVersion = feed.GetPackageVersion(DebianFeed.CreatePUrl(componentPath, packageName, architecture, debianVersionString));
            if (packageVersion == null)
            {
                context.Response.ContentType = "text/plain";
                context.Response.StatusCode = 404;
                context.Response.Write("Package not found.");
                return;
            }

            using (var stream = await feed.OpenPackageAsync(DebianFeed.CreatePUrl(componentPath, packageName, architecture, debianVersionString), OpenPackageOptions.Default))
            {
                if(stream == null)
                {
                    context.Response.ContentType = "text/plain";
                    context.Response.StatusCode = 404;
                    context.Response.Write("Package file not found.");
                    return;
                }
                // The stream is rewound before copying, and its Length becomes Content-Length, so
                // it must be seekable.
                stream.Position = 0;
                // With buffering off, the body is sent while it is copied instead of being held in
                // memory.
                context.Response.BufferOutput = false;
                context.Response.ContentType = "application/vnd.debian.binary-package";
                context.Response.AppendHeader("Content-Length", stream.Length.ToString());
                await stream.CopyToAsync(context.Response.OutputStream);
            }
        }
    }
}

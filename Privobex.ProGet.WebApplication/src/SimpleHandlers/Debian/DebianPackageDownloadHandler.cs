/*
 * Serves one .deb file from a Debian feed. The request path is matched against a regex that
 * captures the feed, component, package name, architecture and version. The version is then
 * validated, the caller is identified from basic auth and checked for download permission, and the
 * package metadata and content stream are fetched and copied to the response. Each failure writes
 * a plain-text message with status 503, 400, 401, 403 or 404 and returns at once.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian
{
    [RegexUrl("/debian-feeds/", DebianPackageDownloadHandler.UrlSuffixPattern)]
    public sealed class DebianPackageDownloadHandler : IHttpAsyncHandler
    {
        internal static readonly LazyRegex UrlRegex = new($"^/debian-feeds/{DebianPackageDownloadHandler.UrlSuffixPattern}$");
        /// <summary>
        /// Group 5 uses backreferences \3 and \4, so the file name must repeat the package name and
        /// architecture. For example, "feed/main/curl/amd64/curl_amd64_7.88.deb" matches with
        /// version "7.88", but "curl_i386_7.88.deb" under "amd64" does not. Group 2 is greedy, so
        /// the component takes every segment before the last three and may contain slashes.
        /// </summary>
        internal const string UrlSuffixPattern = @"(?<1>[^/]+)/(?<2>.+)/(?<3>[^/]+)/(?<4>[^/]+)/(?<5>\3_\4_(?<6>[^/]+)\.deb)";

        public async Task ProcessRequestAsync(AhHttpContext context)
        {
            if (ProGetConfig.Service.DisableApiAndJobs)
            {
                context.Response.StatusCode = 503;
                context.Response.Write("API is currently disabled.");
                return;
            }

            var match = UrlRegex.Match(context.Request.Url.AbsolutePath);
            var feedName = match.Groups[1].Value;
            var component = match.Groups[2].Value;
            var packageName = match.Groups[3].Value;
            var architecture = match.Groups[4].Value;

            // Percent-encoded characters in the version segment are decoded before validation and
            // lookup, so "1%3A2.0" becomes "1:2.0".
            var version = Uri.UnescapeDataString(match.Groups[6].Value);
            try
            {
                // The parsed value is discarded. The call only serves to turn a malformed version
                // into a 400 before any feed or database work is done.
                DebianVersion.Parse(version);
            }
            catch (ArgumentException ex)
            {
                context.Response.ContentType = "text/plain";
                context.Response.StatusCode = 400;
                context.Response.Write("Invalid Debian version number: " + ex.Message);
                return;
            }

            var apiContext = WebApiContext.CreateFromBasicAuth(context);
            using var feed = DebianFeed.GetDebianFeed(feedName);
            // One condition covers a missing feed, a feed of another type and a caller without
            // PackageDownload permission. The branches below then choose the status code.
            if (feed is null || feed.FeedType != FeedType.Debian || !apiContext.IsAuthorizedForTask(ProGetSecuredTask.PackageDownload, feed.FeedId))
            {
                context.Response.ContentType = "text/plain";
                // If the current caller passes the anonymous-download check, asking for
                // credentials would not help, so the answer is a final 403 or 404. Otherwise the
                // code falls through to a 401 challenge, whose message covers both the
                // no-permission and no-feed cases.
                if (apiContext.IsAuthorizedForTask(ProGetSecuredTask.PackageDownloadAnonymous, feed?.FeedId))
                {
                    if (feed?.FeedType == FeedType.Debian)
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Write(apiContext.UsernameForDownloadRecords + " does not have permission to download packages from this feed.");
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Write("No such Debian feed.");
                    }
                    return;
                }

                context.Response.Headers.Add("WWW-Authenticate", $"Basic realm=\"ProGet feed {feedName}\"");
                context.Response.StatusCode = 401;
                context.Response.Write(apiContext.UsernameForDownloadRecords + " does not have permission to download packages from this feed, or there is no Debian feed with the name '" + feedName + "'.");
                return;
            }

            // Metadata and content are fetched separately. A null from either call gives the same
            // 404.
            var package = await feed.TryGetPackageVersionAsync(component, packageName, architecture, version);

            if (package is null)
            {
                context.Response.ContentType = "text/plain";
                context.Response.StatusCode = 404;
                context.Response.Write("Package not found.");
                return;
            }

            using var stream = await feed.OpenPackageAsync(new ReplicationPackageId(component, packageName, version, architecture), OpenPackageOptions.None);
            if (stream is null)
            {
                context.Response.ContentType = "text/plain";
                context.Response.StatusCode = 404;
                context.Response.Write("Package not found.");
                return;
            }

            // Rewinds the stream so the copy starts at the first byte.
            stream.Position = 0;
            // The download is recorded before any bytes are sent. A package with no RawData on a
            // feed that does not cache connectors is not recorded.
            if (package.RawData is not null || feed.CacheConnectors)
                await RecordPackageDownloadAsync(context, apiContext, package, feed);

            // Output buffering is turned off so the file streams straight to the client, with
            // Content-Length taken from the stream length.
            context.Response.BufferOutput = false;
            context.Response.ContentType = "application/vnd.debian.binary-package";
            context.Response.AppendHeader("Content-Length", stream.Length.ToString());
            await stream.CopyToAsync(context.Response.OutputStream);
        }

        /// <summary>
        /// Always records the package URL on the feed. A database row is added only when package
        /// statistics are enabled, and a missing client IP or user agent is stored as an empty
        /// string.
        /// </summary>
        private static async Task RecordPackageDownloadAsync(AhHttpContext context, WebApiContext apiContext, DebianPackage package, DebianFeed feed)
        {
            var purl = DebianFeed.CreatePUrl(package.Component, package.Name, package.Architecture, package.Version);
            feed.RecordDownload(purl);

            if (feed.FeedConfig.PackageStatisticsEnabled)
                await DB.PackageDownloads_AddDownloadAsync(feed.FeedName, package.FullName, package.Version, apiContext.UsernameForDownloadRecords, context.Request.GetClientIPAddress() ?? "", context.Request.UserAgent ?? "").ConfigureAwait(false);
        }
    }
}

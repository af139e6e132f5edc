/*
 * Builds the Debian "Packages" index for one component and architecture of a feed. Feed, component
 * and architecture come from the path, and the same disabled-API and permission checks as the .deb
 * download are applied. Every package returned by the feed is then written as a control paragraph.
 * FormatPackageIndex is public and static and produces the index bytes without needing a request.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian
{
    [RegexUrl("/dists/", DebianPackageIndexHandler.UrlSuffixPattern)]
    public sealed class DebianPackageIndexHandler : IHttpAsyncHandler
    {
        internal static readonly LazyRegex UrlRegex = new($"^/dists/{UrlSuffixPattern}$");
        /// <summary>
        /// For example, "/dists/myfeed/main/binary-amd64/Packages" gives feed "myfeed", component
        /// "main" and architecture "amd64". A component spanning several segments is also captured
        /// whole.
        /// </summary>
        internal const string UrlSuffixPattern = @"(?<1>[^/]+)/(?<2>.+)/binary-(?<3>.+)/Packages";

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
            var architecture = match.Groups[3].Value;

            var apiContext = WebApiContext.CreateFromBasicAuth(context);
            using var feed = DebianFeed.GetDebianFeed(feedName);
            // The content type is set before the checks, so error messages and the index itself
            // are both sent as text/plain.
            context.Response.ContentType = "text/plain";
            if (feed is null || feed.FeedType != FeedType.Debian || !apiContext.IsAuthorizedForTask(ProGetSecuredTask.PackageDownload, feed.FeedId))
            {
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

            var packages = await feed.GetAllPackagesAsync(component, architecture, true).ConfigureAwait(false);
            context.Response.OutputStream.Write(FormatPackageIndex(feed, packages));
        }
        public static byte[] FormatPackageIndex(DebianFeed feed, IEnumerable<DebianPackage> packages)
        {
            using var ms = new MemoryStream();
            // The inner using block closes the writer before ToArray reads the stream, so any
            // output the writer holds until disposal is in the result.
            using (var writer = new DebianControlWriter(ms))
            {
                // Paragraphs are grouped by package name, with the newest Debian version first
                // within each name.
                foreach (var package in packages.OrderBy(p => p.Name).ThenByDescending(p => p.DebianVersion))
                {
                    // The Filename override is made on a copy of the package's fields rather than
                    // on the package itself.
                    var dict = package.ToDictionary(p => p.Key, p => p.Value);
                    // Built in the exact shape that DebianPackageDownloadHandler's regex accepts,
                    // with the name and architecture repeated in the file name. The path is
                    // relative, with no leading slash.
                    dict["Filename"] = $"debian-feeds/{feed.FeedName}/{package.Component}/{package.Name}/{package.Architecture}/{package.Name}_{package.Architecture}_{package.Version}.deb";
                    writer.WriteParagraph(dict);
                }
            }

            return ms.ToArray();
        }
    }
}

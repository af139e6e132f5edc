/*
 * Builds the Debian "Packages" index for /dists/{feed}/{component}/binary-{architecture}/Packages.
 * It uses the same disabled-API check and Basic-auth branches as the download handler. It then
 * loads every package for the component and architecture and writes one control paragraph per
 * package. FormatPackageIndex is public and static and needs no HTTP context. Its Filename field
 * produces paths in the form that DebianPackageDownloadHandler matches, which ties the index to
 * the download route.
 */
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian;

[RegexUrl("/dists/", UrlSuffixPattern)]
public sealed class DebianPackageIndexHandler : IHttpAsyncHandler
{
    /// <summary>
    /// For example, "/dists/myfeed/stable/main/binary-amd64/Packages" gives feed myfeed, component
    /// "stable/main" and architecture amd64. Group 2 backtracks until "/binary-" followed by the
    /// rest can match.
    /// </summary>
    internal const string UrlSuffixPattern = @"(?<1>[^/]+)/(?<2>.+)/binary-(?<3>.+)/Packages";
    internal static readonly LazyRegex UrlRegex = new("^/dists/" + UrlSuffixPattern + "$");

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
        var architecture = m.Groups[3].Value;

        var apiContext = WebApiContext.CreateFromBasicAuth(context);

        using (var feed = DebianFeed.GetDebianFeed(feedName))
        {
            // The content type is set before branching, so both the error text and the index go
            // out as text/plain.
            context.Response.ContentType = "text/plain";

            if ((feed == null) || (feed.FeedType != FeedType.Debian) || !apiContext.IsAuthorizedForTask(SecuredTasks.Feed_Read, feed.FeedId))
            {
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
                    context.Response.Headers.Add("WWW-Authenticate", "Basic realm=\"ProGet feed " + feedName + "\"");
                    context.Response.StatusCode = 401;

                    context.Response.Write($"{apiContext.UsernameForDownloadRecords} does not have permission to download packages from this feed, or there is no Debian feed with the name '{feedName}'.");
                }
                return;
            }

            var packages = await feed.GetAllPackagesAsync(componentPath, architecture, true).ConfigureAwait(false);
            // The whole index is built in memory as one byte array and written with a single call.
            context.Response.OutputStream.Write(FormatPackageIndex(feed, packages));
        }
    }

    public static byte[] FormatPackageIndex(DebianFeed feed, IEnumerable<DebianPackage> packages)
    {
        using var stream = new MemoryStream();
        // ToArray runs only after this block disposes the writer, so any output the writer holds
        // until disposal is included.
        using (var writer = new DebianControlWriter(stream))
        {
            // Packages are sorted by name, then by highest DebianVersion first. This keeps each
            // package's versions together and the order the same across requests.
            foreach (var package in packages.OrderBy(p => p.Name).ThenByDescending(p => p.DebianVersion))
            {
                // The fields are copied into a new dictionary, so setting Filename leaves the
                // package object unchanged. A Filename key already present is overwritten. A
                // duplicate key in the package's own entries makes ToDictionary throw.
                var kvps = package.ToDictionary(p => p.Key, p => p.Value);

                // For feed myfeed, component main, curl, amd64 and version 7.88.1, this yields
                // "debian-feeds/myfeed/main/curl/amd64/curl_amd64_7.88.1.deb", a path with no
                // leading slash.
                kvps["Filename"] = $"debian-feeds/{feed.FeedName}/{package.Component}/{package.Name}/{package.Architecture}/{package.Name}_{package.Architecture}_{package.Version}.deb";

                writer.WriteParagraph(kvps);
            }
        }
        return stream.ToArray();
    }
}

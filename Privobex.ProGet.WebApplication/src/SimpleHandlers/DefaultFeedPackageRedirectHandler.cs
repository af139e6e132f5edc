/*
 * Handles /feeds/{feed}/{package} URLs by redirecting to the page for that package's latest
 * version. It looks up the feed, returns 404 if the feed does not exist, and demands view rights
 * on it. It then queries the feed and redirects, falling back to the feed browse page when nothing
 * is found. BuildUrl produces the URL shape this handler accepts.
 */
using System;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.NuGet;
using Privobex.NuGet.Packages;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Pages.NuGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [RegexUrl("/feeds", @"(?>/[^/]+/[^/]+/?)$")]
    internal sealed class DefaultFeedPackageRedirectHandler : SimpleHandler
    {
        /// <summary>
        /// Group 1 is the feed name and group 2 the package id, each a single path segment; any
        /// trailing text is ignored.
        /// </summary>
        private static readonly LazyRegex UrlRegex = new LazyRegex(@"^/feeds/(?<1>[^/]+)/(?<2>[^/]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

        public static string BuildUrl(string feedName, string packageId)
        {
            return "/feeds/" + Uri.EscapeUriString(feedName) + "/" + Uri.EscapeUriString(packageId);
        }

        protected override void ProcessRequest(HttpContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var match = UrlRegex.Match(path);

            // Segments are unescaped after matching; for example, "/feeds/My%20Feed/Foo" yields
            // the feed name "My Feed".
            var feedName = Uri.UnescapeDataString(match.Groups[1].Value);
            var packageId = Uri.UnescapeDataString(match.Groups[2].Value);

            using (var feed = NuGetFeed.GetNuGetFeed(feedName))
            {
                if (feed == null)
                {
                    context.Response.StatusCode = 404;
                    return;
                }

                // Lacking view rights throws rather than returning a status code.
                if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, feed.FeedId))
                    throw new SecurityException();

                // .Result blocks this request thread until the query finishes.
                var packages = feed.FindPackagesByIdAsync(new PackageQueryOptions { Filter = "IsLatestVersion" }, packageId).Result;
                // If several versions come back, descending order picks the highest;
                // FirstOrDefault gives null when there are none.
                var latestVersion = packages.OrderByDescending(p => p.Version).Select(p => p.Version).FirstOrDefault();
                if (latestVersion == null)
                {
                    // With no version found, the user lands on the feed's browse page instead of
                    // getting an error.
                    context.Response.RedirectAndCompleteRequest(BrowseFeedPage.BuildUrl(feedName));
                    return;
                }

                context.Response.RedirectAndCompleteRequest(NuGetPackageVersionPage.BuildUrl(feedName, packageId, latestVersion.OriginalString));
            }
        }
    }
}

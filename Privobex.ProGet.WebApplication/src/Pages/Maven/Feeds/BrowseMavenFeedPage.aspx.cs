/*
 * Serves the browse page for one Maven feed, named by the path segment after /maven-feeds, plus
 * two Ajax endpoints that take a numeric feed id. The page resolves its feed lazily from the
 * request path. Each endpoint loads the feed by id and repeats the view-permission check itself,
 * because it is called directly rather than through the page. Each then projects artifacts into
 * plain objects, capped at the caller's maximum.
 */
using System;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Maven.Feeds
{
    [RegexUrl("/maven-feeds", "(?>/[^/]+/?)$")]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class BrowseMavenFeedPage : ProGetSimplePageBase, IScopedByFeed
    {
        /// <summary>
        /// Captures the single segment after /maven-feeds/, with an optional trailing slash; for
        /// /maven-feeds/my%20feed/ group 1 is my%20feed.
        /// </summary>
        private static readonly LazyRegex FeedUrlRegex = new LazyRegex(@"^/maven-feeds/(?<1>[^/]+)/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly Lazy<MavenFeed> feed;

        public BrowseMavenFeedPage()
        {
            // The lookup runs only when FeedId is first read, and the captured segment is
            // unescaped first, so my%20feed becomes my feed.
            this.feed = new Lazy<MavenFeed>(() => MavenFeed.GetMavenFeed(Uri.UnescapeDataString(FeedUrlRegex.Match(HttpContext.Current.Request.Url.AbsolutePath).Groups[1].Value)));
        }

        int? IScopedByFeed.FeedId => this.feed.Value.FeedId;

        public static string BuildUrl(string feedName)
        {
            return "/maven-feeds/" + Uri.EscapeUriString(feedName);
        }

        [AjaxMethod]
        private static object GetTopDownloads(int feedId, int maxResults)
        {
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, feedId))
                throw new SecurityException();

            // Take is applied after the projection and runs lazily, so a maxResults of zero yields
            // an empty list; a null latest version is sent as null rather than dereferenced.
            return MavenFeed.GetMavenFeed(feedId).EnumerateTopDownloads()
                .Select(
                    a => new
                    {
                        GroupId = a.GroupId,
                        ArtifactId = a.ArtifactId,
                        Description = a.Description,
                        Downloads = a.Downloads,
                        IsLocal = a.IsLocal,
                        LatestVersion = a.LatestVersion != null ? a.LatestVersion.OriginalString : null
                    }
                )
                .Take(maxResults);
        }
        [AjaxMethod]
        private static object GetSearchResults(int feedId, string searchTerm, int maxResults)
        {
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, feedId))
                throw new SecurityException();

            return MavenFeed.GetMavenFeed(feedId).Search(searchTerm)
                .Select(
                    a => new
                    {
                        GroupId = a.GroupId,
                        ArtifactId = a.ArtifactId,
                        Name = a.Name,
                        Description = a.Description,
                        Downloads = a.Downloads,
                        IsLocal = a.IsLocal,
                        LatestVersion = a.LatestVersion != null ? a.LatestVersion.OriginalString : null
                    }
                )
                .Take(maxResults);
        }
    }
}

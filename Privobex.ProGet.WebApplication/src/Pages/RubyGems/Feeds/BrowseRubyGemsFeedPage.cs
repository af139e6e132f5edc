/*
 * Serves the browse page for a RubyGems feed and the AJAX call that fills its gem list.
 * GetBrowseFeedData hands the shared browse view an add-gem link and an AJAX URL bound to
 * GetRubyGems. The browser then calls GetRubyGems with a feed id, search term and count. It checks
 * view rights itself, asks the feed for popular or matching gems, and maps each gem to
 * UnifiedPackageData. Any exception is returned as an error message inside the result rather than
 * thrown.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.RubyGems.Gems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.Web.Handlers;
using Privobex.ProGet.Feeds.RubyGems;
using System.Threading.Tasks;
using Privobex.ProGet.WebApplication;

namespace Privobex.ProGet.WebApplication.Pages.RubyGems.Feeds
{
    /// <summary>
    /// Matches "/gems-feeds" followed by exactly one path segment and an optional trailing slash;
    /// "/gems-feeds/main/" matches, "/gems-feeds/main/rails" does not.
    /// </summary>
    [RegexUrl("^/gems-feeds", "(?>/[^/]+/?)$")]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class BrowseRubyGemsFeedPage : BrowseFeedPage
    {
        public static string BuildUrl(string feedName)
        {
            // EscapeUriString escapes characters such as spaces but leaves reserved characters
            // like '/' and '?' unchanged.
            return "/gems-feeds/" + Uri.EscapeUriString(feedName);
        }

        protected override UnifiedBrowseFeedData GetBrowseFeedData()
        {
            // AddPackageUrl is filled only for anonymous users or users granted Feeds_AddPackage
            // on this feed, otherwise it stays null; GetPackagesUrl points the client at
            // GetRubyGems through a typed delegate.
            return new UnifiedBrowseFeedData(this.Feed)
            {
                ApiEndpointTitle = "API endpoint URL",
                AddPackageUrl = WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_AddPackage, this.Feed.Feed_Id) ? AddGemPage.BuildUrl(this.Feed.Feed_Id) : null,
                GetPackagesUrl = Handlers.Ajax.GetUrl(new Func<int, string, string, Task<object>>(GetRubyGems))
            };
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetRubyGems(int feedId, string searchTerm, string count)
        {
            try
            {
                // The feed id comes straight from the client request, so view rights are checked
                // against that id before the feed is opened.
                WebUserContext.ValidatePrivileges(SecuredTask.Feeds_ViewFeed, feedId);

                using (var feed = RubyGemsFeed.GetRubyGemsFeed(feedId))
                {
                    // A null or whitespace search term lists popular gems instead of searching.
                    // When AH.ParseInt yields null for count, 25 is used in both branches.
                    var gems = await (string.IsNullOrWhiteSpace(searchTerm) ? feed.GetPopularGemsAsync(AH.ParseInt(count) ?? 25) : feed.SearchGemsAsync(searchTerm, AH.ParseInt(count) ?? 25));

                    // Local is true only for gems that are local and not cached. DetailsUrl passes
                    // no platform, so the link carries just name and version.
                    var packages = gems.Select(
                        p => new UnifiedPackageData
                        {
                            Title = p.Name, 
                            Version = p.Version.ToString(), 
                            Local = ((p.IsLocal) && (!p.IsCached)), 
                            Description = p.Info,
                            DetailsUrl = RubyGemVersionPage.BuildUrl(feed.FeedName, p.Name, p.Version.ToString())
                        }
                    ).ToList();

                    return new GetPackagesResult
                    {
                        Packages = packages
                    };
                }
            }
            catch (Exception ex)
            {
                // Covers every exception from the try block, including the privilege check; only
                // Messages is set, so Packages stays unset.
                return new GetPackagesResult
                {
                    Messages = new MessageData[]
                    {
                        new MessageData()
                        {
                            Class = "error",
                            Text = "An error occurred getting the packages: " + ex.Message
                        }
                    }
                };
            }
        }
    }
}

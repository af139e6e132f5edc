/*
 * Lists the packages of the Bower feed named in the request path. The feed row is resolved lazily,
 * once per page instance, and then used for the title, the permission check on the add button, and
 * the Knockout container's arguments. The package list itself comes from the GetPackages AJAX
 * method: popular packages when no search term is given, search results otherwise.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.ProGet.Bower;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.BowerPackages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.BowerFeeds
{
    [RegexUrl("/bower-feeds", "/[^/]+/?$")]
    internal sealed class BrowseBowerFeedPage : ProGetPageBase
    {
        private static readonly LazyRegex FeedUrlRegex = new LazyRegex("^/bower-feeds/(?<1>[^/]+)/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Lazy so that the path is parsed and the stored procedure runs only once per page,
        /// however many times the feed is read. The lambda reads this.Request, so the lookup runs
        /// on first use while handling the request, not in the constructor.
        /// </summary>
        private Lazy<Feeds> feed;

        public BrowseBowerFeedPage()
        {
            this.feed = new Lazy<Feeds>(() =>
            {
                var match = FeedUrlRegex.Match(this.Request.Url.AbsolutePath);
                var feedName = Uri.UnescapeDataString(match.Groups[1].Value);
                // First throws InvalidOperationException when no feed matches the name.
                return StoredProcs.Feeds_GetFeedByName(feedName).Execute().Feeds.First();
            });
        }

        public static string BuildUrl(string feedName)
        {
            return "/bower-feeds/" + Uri.EscapeUriString(feedName);
        }

        protected override void CreateChildControls()
        {
            // The title must be set before the PageHeading below reads this.Title.
            this.Title = "Browse " + this.feed.Value.Feed_Name + " Packages";

            MainContent.Add(
                new OpenModalButtonLink
                {
                    InnerText = "Add Package",
                    Visible = WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_AddPackage, this.feed.Value.Feed_Id),
                    Style = "float: right;",
                    Href = AddBowerPackagePage.BuildUrl(this.feed.Value.Feed_Id)
                },
                new PageHeading { Title = this.Title },
                new WhiteBox(
                    new KnockoutContainer<BrowseBowerFeedPage>
                    {
                        InputArguments = new
                        {
                            url = DynamicHttpHandling.GetJavascriptDataUrl(
                                new Func<int, string, int?, object>(GetPackages)),
                            feedId = this.feed.Value.Feed_Id,
                            feedName = this.feed.Value.Feed_Name
                        },
                        CssClass = "feed-browser"
                    }
                )
            );
        }

        [AjaxMethod]
        private static object GetPackages(int feedId, string searchTerm = null, int? maxResults = null)
        {
            var feed = new BowerFeed(feedId);

            // A null, empty or whitespace-only search term counts as no search and returns popular
            // packages. maxResults is passed through to either call unchanged.
            var packages = string.IsNullOrWhiteSpace(searchTerm)
                ? feed.GetPopularPackages(maxResults)
                : feed.Search(searchTerm, maxResults);

            // Each package is projected to its name, its hit count formatted like 12345 to
            // "12,345" under an English culture, and its local flag.
            return packages.Select(p => new { name = p.Name, hits = p.Hits.ToString("#,##0"), isLocal = p.IsLocal });
        }
    }
}

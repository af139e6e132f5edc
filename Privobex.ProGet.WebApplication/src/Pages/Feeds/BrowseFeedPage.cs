/*
 * Renders the browse page for one non-asset feed named by the second segment of a /feeds URL. Two
 * lazy values hold the decoded name and the feed row looked up by that name. Together they defer
 * the database query until Feed is first read and run it at most once per page instance.
 * CreateChildControls shows an error, redirects, or renders a Knockout container seeded with
 * browse data, whose package list the client later reloads through the static GetPackagesAsync
 * Ajax method.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.UI;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Assets;
using Privobex.ProGet.WebApplication.Resources.ClientResources;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.UnifiedFeedBrowsing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    [RegexUrl("/feeds", "(?>/[^/]+/?)$")]
    [SecuredTaskRequired(ProGetSecuredTask.ReadPackagesInFeed)]
    internal sealed class BrowseFeedPage : ProGetSimplePageBase, IScopedByFeed
    {
        /// <summary>
        /// Group 1 is the second path segment: "/feeds/My%20Feed" yields "My%20Feed", which the
        /// constructor unescapes to "My Feed".
        /// </summary>
        private static readonly LazyRegex FeedNameRegex = new LazyRegex("/[^/]+/(?<1>[^/]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private Lazy<Data.Tables.Feeds> getFeed;
        private Lazy<string> getFeedName;

        public BrowseFeedPage()
        {
            // The lambda reads getFeedName only when it runs, so assigning it on the next line is
            // in time as long as Feed is not read inside the constructor.
            this.getFeed = new Lazy<Data.Tables.Feeds>(() => DB.Feeds_GetFeed(feedName: this.getFeedName.Value));
            this.getFeedName = new Lazy<string>(() => Uri.UnescapeDataString(FeedNameRegex.Match(HttpContextThatWorksOnLinux.Current.Request.Url.AbsolutePath).Groups[1].Value));
        }

        private Data.Tables.Feeds Feed => getFeed.Value;
        int? IScopedByFeed.FeedId => this.Feed?.Feed_Id;

        /// <summary>
        /// Escapes the name into one path segment, which the constructor's unescape reverses.
        /// </summary>
        public static string BuildUrl(string feedName) => "/feeds/" + Uri.EscapeDataString(feedName);

        protected sealed override void CreateChildControls()
        {
            if (this.Feed == null)
            {
                this.MainContent.Add(
                    new Banner("Unknown Feed"),
                    new ContentContainer(InfoBox.Error(new P("The feed specified in the URL was not found.")))
                );
                return;
            }
            // Ordinal comparison: a feed whose stored name differs from the URL text in any way,
            // even only in case, is redirected to its canonical URL instead of being rendered.
            if (!string.Equals(this.Feed.Feed_Name, this.getFeedName.Value))
            {
                this.RedirectAndCompleteRequest(BuildUrl(this.Feed.Feed_Name));
            }
            else if (string.Equals(this.Feed.FeedType_Name, "Asset", StringComparison.OrdinalIgnoreCase))
            {
                this.RedirectAndCompleteRequest(BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name));
            }
            else
            {
                this.Title = "Browse " + FeedTypes.GetName(this.Feed.FeedType_Name) + " Feed: " + this.Feed.Feed_Name;
                // The feed is disposed when the block ends, so all browse data is gathered inside
                // it.
                using (var feed = ProGet.Feeds.Feed.GetFeed(this.Feed))
                {
                    feed.Usage = Extensibility.PackageFilters.PackageFilterUsage.Everything;
                    var data = UnifiedFeedDataFactory.Create(feed).GetBrowseData(feed);
                    // The client calls this URL with feed id, search term and count to reload the
                    // package list.
                    data.GetPackagesUrl = Ajax.GetUrl(new Func<int, string, string, Task<object>>(GetPackagesAsync));
                    this.MainContent.Add(new KnockoutContainer(typeof(BrowseFeedPage))
                    {
                        EntryPoint = "BrowseFeedPage.Init",
                        InputArguments = data,
                        AdditionalDependencies =
                        {
                            new StylesheetResource(WebAppExtensions.GetResourcePath(typeof(BrowseFeedPage)) + ".css"),
                            dp_clipboardbox.dp_clipboardbox_js,
                            PrivobexLibWebCR.knockout_modal,
                            marked.marked_js
                        }
                    });
                }
            }
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetPackagesAsync(int feedId, string searchTerm, string count)
        {
            // Permission is checked here for the feedId the client sends, before any feed is
            // opened.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ReadPackagesInFeed, feedId);

            // If the count gives null, 25 is the limit.
            var maxResults = AH.ParseInt(count) ?? 25;
            try
            {
                using (var feed = ProGet.Feeds.Feed.GetFeed(feedId))
                {
                    feed.Usage = Extensibility.PackageFilters.PackageFilterUsage.Everything;
                    return await UnifiedFeedDataFactory.Create(feed).GetPackagesAsync(feed, searchTerm, maxResults);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and returned as a result with one error message, so the
                // client can show it instead of getting a failed request.
                Logger.Log(MessageLevel.Error, ex.Message, "Web", ex.ToString(), exception: ex);
                return new GetPackagesResult { Messages = new MessageData[] { new MessageData { Class = "error", Text = ex.Message } } };
            }
        }
    }
}

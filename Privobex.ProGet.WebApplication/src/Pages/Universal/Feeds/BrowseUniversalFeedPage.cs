/*
 * Page for browsing one universal feed named by the last path segment under /proget-feeds. The
 * feed is looked up from the request path on first use and shared by the feed-scoping interface
 * and CreateChildControls. An inactive feed gets a short notice with a manage button. An active
 * feed is handed to a client-side Knockout entry point, along with its name, action URLs and
 * description. BuildUrl produces the path that this page parses back.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Universal.Packages;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Feeds
{
    [RegexUrl("/proget-feeds", @"(?>/[^/]+/?)$")]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class BrowseUniversalFeedPage : ProGetSimplePageBase, IScopedByFeed
    {
        /// <summary>
        /// Group 1 captures the still-escaped feed name. For example, "/proget-feeds/My%20Feed/"
        /// yields "My%20Feed", which the constructor unescapes to "My Feed". IgnoreCase lets the
        /// prefix match in any letter case.
        /// </summary>
        private static readonly Privobex.LazyRegex FeedUrlRegex = new Privobex.LazyRegex(@"^/proget-feeds/(?<1>[^/]+)/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Lazy, so the feed lookup happens at most once per page instance and only when something
        /// first reads Value.
        /// </summary>
        private Lazy<Privobex.ProGet.Feeds.Universal.UniversalFeed> feed;

        public BrowseUniversalFeedPage()
        {
            // HttpContext.Current is read when Value is first accessed, not when the page is
            // constructed. That access must therefore happen while a request is current.
            this.feed = new Lazy<Privobex.ProGet.Feeds.Universal.UniversalFeed>(
                () => Privobex.ProGet.Feeds.Universal.UniversalFeed.GetUniversalFeed(
                    Uri.UnescapeDataString(FeedUrlRegex.Value.Match(HttpContext.Current.Request.Url.AbsolutePath).Groups[1].Value)
                )
            );
        }

        int? IScopedByFeed.FeedId => this.feed.Value.FeedId;

        /// <summary>
        /// Inverse of FeedUrlRegex. Escaping keeps a name containing "/" in one path segment: "a/b"
        /// becomes "/proget-feeds/a%2Fb", and the constructor unescapes it back to "a/b".
        /// </summary>
        public static string BuildUrl(string feedName)
        {
            return "/proget-feeds/" + Uri.EscapeDataString(feedName);
        }

        protected override void CreateChildControls()
        {
            var feed = this.feed.Value;
            this.Title = string.Format("Browse {0} Feed", feed.FeedName);

            // Returns early, so an inactive feed never builds the Knockout container or its script
            // dependencies.
            if (!feed.IsActive)
            {
                // The manage button is always created; its Visible flag, set from the
                // Admin_ManageFeed check for this feed, decides whether it is shown.
                this.MainContent.Add(
                    new Banner(feed.FeedName),
                    new ContentContainer(
                        InfoBox.Info(new P("This feed is inactive.")),
                        new ActionButtonContainer(
                            new ButtonLink(ManageFeedPage.BuildUrl(feed.FeedId), "Manage Feed")
                            {
                                Visible = WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeed, feed.FeedId)
                            }
                        )
                    )
                );

                return;
            }

            // The add-package and manage-feed URLs are null for a signed-in user who lacks the
            // matching task on this feed. Anonymous visitors receive both URLs without any task
            // check.
            this.MainContent.Add(
                new KnockoutContainer(this)
                {
                    EntryPoint = "BrowseUniversalFeedPage.Init",
                    InputArguments = Tuple.Create(
                        feed.FeedName,
                        (WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_AddPackage, feed.FeedId)) ? AddPackagePage.BuildUrl(feed.FeedId) : null,
                        feed.ProGetBaseUrl,
                        WUtil.GetFeedInfoBoxParams(feed.FeedId, feed.FeedType.ToString()),
                        (WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeed, feed.FeedId)) ? ManageFeedPage.BuildUrl(feed.FeedId) : null,
                        feed.FeedDescription
                    ),
                    AdditionalDependencies =
                    {
                        new JavascriptResource("/resources/jquery/jquery.cookie.js"),
                        ClientResources.dp_feedinfobox.dp_feedinfobox_js,
                        PrivobexLibWebCR.inedojq_frameddialog,
                        ClientResources.marked.marked_js
                    }
                }
            );
        }
    }
}

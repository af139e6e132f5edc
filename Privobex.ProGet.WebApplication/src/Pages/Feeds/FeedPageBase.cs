/*
 * Serves as the base for pages under /feeds that are scoped to one feed. The feed name comes from
 * a URL path segment through the nested attribute, and the feed row is looked up by that name only
 * when Feed or FeedId is first read. OnInit reads the feed once and sends npm and bower feeds to
 * their own URL prefixes before the base page initialises. The same attribute also writes the name
 * back into a URL argument list when links are built.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.HttpArgs;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    internal abstract class FeedPageBase : ProGetPageBase, IScopedByFeed
    {
        protected const string RootUrl = "/feeds";

        /// <summary>
        /// Deferred so the lookup runs after FeedName has been bound from the request; the result
        /// is cached for the rest of the page's life.
        /// </summary>
        private Lazy<Privobex.ProGet.Data.Tables.Feeds> getFeed;

        public sealed override ApplicationNavigationLinkRefs ApplicationNavigationLink
        {
            get { return ApplicationNavigationLinkRefs.BrowsePackages; }
        }

        /// <summary>
        /// Exposes the feed id to code that only knows the page as feed-scoped; reading it forces
        /// the feed lookup.
        /// </summary>
        int? IScopedByFeed.FeedId
        {
            get { return this.FeedId; }
        }

        [FeedUrlArgument(0)]
        public string FeedName { get; set; }

        public int FeedId
        {
            get { return this.Feed.Feed_Id; }
        }

        protected Privobex.ProGet.Data.Tables.Feeds Feed
        {
            get { return this.getFeed.Value; }
        }

        protected FeedPageBase()
        {
            // First() throws when no feed has this name, so any page whose URL names an unknown
            // feed fails on first access to Feed.
            this.getFeed = new Lazy<Privobex.ProGet.Data.Tables.Feeds>(
                () => StoredProcs.Feeds_GetFeedByName(this.FeedName).Execute().Feeds.First()
            );
        }

        protected override void OnInit(EventArgs e)
        {
            // The redirect prefixes the first path segment, e.g. "/feeds/abc" becomes
            // "/npm-feeds/abc".
            if (this.Feed.FeedType_Code == FeedTypes.Npm)
            {
                // any requests that still go to /feeds/npm should be redirected to /npm-feeds
                this.Response.Redirect(this.Context.Request.RawUrl.Insert(1, "npm-"));
            }
            else if (this.Feed.FeedType_Code == FeedTypes.Bower)
            {
                // any requests that still go to /feeds/bower should be redirected to /bower-feeds
                this.Response.Redirect(this.Context.Request.RawUrl.Insert(1, "bower-"));
            }

            base.OnInit(e);
        }

        protected sealed class FeedUrlArgumentAttribute : HttpArgumentAttribute
        {
            public FeedUrlArgumentAttribute(int argumentIndex)
            {
                this.ArgumentIndex = argumentIndex;
            }
            public int ArgumentIndex { get; private set; }
            /// <summary>
            /// Drops the first path segment and indexes the rest, e.g. "/feeds/My%20Feed/x" gives
            /// ["My%20Feed","x"], and index 0 decodes to "My Feed"; an index past the end yields
            /// null.
            /// </summary>
            protected override object Decode(string argumentName, Type targetType, HttpContext context)
            {
                var path = context.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
                if (this.ArgumentIndex >= path.Length)
                    return null;

                return HttpUtility.UrlDecode(path[this.ArgumentIndex]);
            }
            protected override void Encode(string argumentName, object value, PageFreeUrlBuilder targetUrl)
            {
                if (value == null || value.ToString() == "")
                    return;

                // Appends when the list is not long enough to reach the index (e.g. index 0 on an
                // empty list); otherwise inserts at that position, shifting later arguments.
                if (targetUrl.UrlArguments.Count <= this.ArgumentIndex)
                    targetUrl.UrlArguments.Add(value.ToString());
                else
                    targetUrl.UrlArguments.Insert(this.ArgumentIndex, value.ToString());
            }
        }
    }
}

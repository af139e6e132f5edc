/*
 * Serves as the base for pages under /deploy-feeds that are scoped to one feed, mirroring the
 * /feeds base but with no navigation link highlighted and no redirect. The feed name is taken from
 * the first path segment after the root and bound through the nested attribute. The feed is found
 * lazily by fetching a list of feeds and matching names without regard to case. The attribute also
 * inserts a value into the URL argument list at its index when links are built.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Details
{
    internal abstract class DeployFeedPageBase : ProGetPageBase, IScopedByFeed
    {
        protected const string RootUrl = "/deploy-feeds";
        private Lazy<Privobex.ProGet.Data.Tables.Feeds> getFeed;

        public sealed override ApplicationNavigationLinkRefs ApplicationNavigationLink
        {
            get { return ApplicationNavigationLinkRefs.None; }
        }

        int? IScopedByFeed.FeedId
        {
            get { return this.FeedId; }
        }

        [DeployFeedUrlArgument(0)]
        public string FeedName { get; set; }

        public int FeedId
        {
            get { return this.Feed.Feed_Id; }
        }

        protected Privobex.ProGet.Data.Tables.Feeds Feed
        {
            get { return getFeed.Value; }
        }

        protected DeployFeedPageBase()
        {
            // Matches case-insensitively, so "MyFeed" and "myfeed" resolve to the same row;
            // First() throws when nothing matches.
            this.getFeed = new Lazy<Privobex.ProGet.Data.Tables.Feeds>(
                () => StoredProcs.Feeds_GetFeeds("Y").Execute()
                    .Where(f => string.Equals(f.Feed_Name, this.FeedName, StringComparison.OrdinalIgnoreCase))
                    .First()
            );
        }

        protected sealed class DeployFeedUrlArgumentAttribute : HttpArgumentAttribute
        {
            public DeployFeedUrlArgumentAttribute(int argumentIndex)
            {
                this.ArgumentIndex = argumentIndex;
            }
            public int ArgumentIndex { get; private set; }

            protected override object Decode(string argumentName, Type targetType, HttpContext context)
            {
                // Cuts off the root prefix by length, e.g. "/deploy-feeds/MyFeed/x" leaves
                // "/MyFeed/x", which splits into ["MyFeed","x"].
                var path = context.Request.Url.AbsolutePath.Substring(DeployFeedPageBase.RootUrl.Length);
                var paths = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                if (this.ArgumentIndex >= paths.Length)
                    return null;

                return HttpUtility.UrlDecode(paths[this.ArgumentIndex]);
            }
            protected override void Encode(string argumentName, object value, PageFreeUrlBuilder targetUrl)
            {
                if (value == null || value.ToString() == "")
                    return;

                // When the list is shorter than or equal to the index, the value is appended;
                // otherwise it is inserted at the index and the later arguments shift right.
                if (targetUrl.UrlArguments.Count <= this.ArgumentIndex)
                    targetUrl.UrlArguments.Add(value.ToString());
                else
                    targetUrl.UrlArguments.Insert(this.ArgumentIndex, value.ToString());
            }
        }
    }
}

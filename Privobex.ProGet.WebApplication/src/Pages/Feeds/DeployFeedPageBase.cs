/*
 * Base for feed pages under /deploy-feeds. The nested attribute reads the feed name from the URL
 * path segments after that root, and writes it back when links are built. The matching feed record
 * is looked up lazily the first time Feed or FeedId is read, comparing names without regard to
 * case.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    internal abstract class DeployFeedPageBase : ProGetPageBase, IScopedByFeed
    {
        protected const string RootUrl = "/deploy-feeds";

        private readonly Lazy<Data.Tables.Feeds> getFeed;

        protected DeployFeedPageBase()
        {
            // The lookup runs at most once per page instance. First throws when no feed name
            // matches FeedName, so reading Feed or FeedId for an unknown name throws instead of
            // returning null.
            this.getFeed = new Lazy<Data.Tables.Feeds>(() => StoredProcs.Feeds_GetFeeds(Data.Domains.YN.Yes).Execute().Where(f => string.Equals(f.Feed_Name, this.FeedName, StringComparison.OrdinalIgnoreCase)).First());
        }

        public sealed override ApplicationNavigationLinkRefs ApplicationNavigationLink { get { return ApplicationNavigationLinkRefs.None; } }

        int? IScopedByFeed.FeedId { get { return this.FeedId; } }
        [DeployFeedUrlArgument(0)]
        public string FeedName { get; set; }

        public int FeedId { get { return this.Feed.Feed_Id; } }
        protected Data.Tables.Feeds Feed { get { return this.getFeed.Value; } }

        protected sealed class DeployFeedUrlArgumentAttribute : HttpArgumentAttribute
        {
            public DeployFeedUrlArgumentAttribute(int argumentIndex)
            {
                this.ArgumentIndex = argumentIndex;
            }
            public int ArgumentIndex { get; private set; }

            protected override object Decode(string argumentName, Type targetType, System.Web.HttpContext context)
            {
                // The prefix is cut by length only, without checking that it is present. For
                // example, "/deploy-feeds/My%20Feed/x" becomes "/My%20Feed/x", which splits into
                // ["My%20Feed", "x"], so index 0 decodes to "My Feed".
                var fullUrl = context.Request.Url.AbsolutePath.Substring(RootUrl.Length);
                // Dropping empty entries keeps doubled or trailing slashes from shifting the
                // segment indexes.
                var urlArguments = fullUrl.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                // A missing segment yields null rather than an index error.
                if (this.ArgumentIndex >= urlArguments.Length)
                    return null;

                return System.Web.HttpUtility.UrlDecode(urlArguments[this.ArgumentIndex]);
            }
            protected override void Encode(string argumentName, object value, PageFreeUrlBuilder targetUrl)
            {
                // Null or empty values add no path segment.
                if ((value == null) || (value.ToString() == ""))
                    return;

                // When the list is shorter than the index, the value is appended at the end, so it
                // can sit at a lower position than ArgumentIndex.
                if (targetUrl.UrlArguments.Count <= this.ArgumentIndex)
                {
                    targetUrl.UrlArguments.Add(value.ToString());
                }
                else
                {
                    targetUrl.UrlArguments.Insert(this.ArgumentIndex, value.ToString());
                }
            }
        }
    }
}

/*
 * Serves as a base for pages scoped to one feed, whose name is read from a path segment after the
 * fixed root URL. The feed record is loaded lazily on the first read of Feed or FeedId and then
 * cached for the page instance. The nested attribute maps a URL path segment to a property and
 * back.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details
{
    internal abstract class DeployFeedPageBase : ProGetPageBase, IScopedByFeed
    {
        protected const string RootUrl = "/deploy-feeds";

        private Lazy<NuGetFeeds_Extended> getFeed;

        protected DeployFeedPageBase()
        {
            // The lookup runs only on first access, so FeedName must already be bound by then;
            // First throws if no feed matches.
            this.getFeed = new Lazy<NuGetFeeds_Extended>(() => StoredProcs.Feeds_GetNuGetFeed(null, this.FeedName).Execute().NuGetFeeds_Extended.First());
        }

        [DeployFeedUrlArgument(0)]
        public string FeedName { get; set; }

        /// <summary>
        /// The interface sees the id as nullable, but this page always supplies a value.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;
        public int FeedId => this.Feed.Feed_Id;

        protected NuGetFeeds_Extended Feed => this.getFeed.Value;

        protected sealed class DeployFeedUrlArgumentAttribute : HttpArgumentAttribute
        {
            public DeployFeedUrlArgumentAttribute(int argumentIndex)
            {
                this.ArgumentIndex = argumentIndex;
            }
            public int ArgumentIndex { get; private set; }

            protected override object Decode(string argumentName, Type targetType, System.Web.HttpContext context)
            {
                // The prefix is cut by length without checking it, so "/deploy-feeds/main/x"
                // becomes segments "main" and "x", and index 0 gives "main".
                var path = context.Request.Url.AbsolutePath.Substring(RootUrl.Length);
                var args = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // A path with too few segments leaves the property null.
                if (args.Length <= this.ArgumentIndex)
                    return null;

                return System.Web.HttpUtility.UrlDecode(args[this.ArgumentIndex]);
            }
            protected override void Encode(string argumentName, object value, PageFreeUrlBuilder targetUrl)
            {
                // A null or empty value adds no segment at all.
                if (value == null || value.ToString() == "")
                    return;

                // If the list is shorter than the index, the value is appended; otherwise it is
                // inserted at the index and shifts later segments right.
                if (targetUrl.UrlArguments.Count <= this.ArgumentIndex)
                    targetUrl.UrlArguments.Add(value.ToString());
                else
                    targetUrl.UrlArguments.Insert(this.ArgumentIndex, value.ToString());
            }
        }
    }
}

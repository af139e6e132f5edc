/*
 * Base class for pages under /feeds that work on one NuGet-style feed. FeedUrlArgumentAttribute
 * fills FeedName from the first path segment after /feeds. The feed record is fetched from the
 * database the first time Feed or FeedId is read. Before rendering, ProcessRequest rejects NuGet
 * clients and redirects other feed types to their own URL prefix, so derived pages render only for
 * feeds that pass both checks.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Feeds
{
    internal abstract class FeedPageBase : ProGetSimplePageBase, IScopedByFeed
    {
        protected const string RootUrl = "/feeds";
        private readonly Lazy<NuGetFeeds_Extended> getFeed;

        protected FeedPageBase()
        {
            // The lookup is deferred because FeedName is bound after construction; First throws
            // when no feed row comes back.
            this.getFeed = new Lazy<NuGetFeeds_Extended>(() =>
            {
                var feedName = this.FeedName;
                return Data.DB.Feeds_GetNuGetFeed(null, feedName).NuGetFeeds_Extended.First();
            });
        }
        int? IScopedByFeed.FeedId => this.FeedId;

        [FeedUrlArgument(0)]
        public string FeedName { get; set; }
        public int FeedId => this.Feed.Feed_Id;
        protected NuGetFeeds_Extended Feed => this.getFeed.Value;

        protected sealed class FeedUrlArgumentAttribute : HttpArgumentAttribute
        {
            public FeedUrlArgumentAttribute(int argumentIndex)
            {
                this.ArgumentIndex = argumentIndex;
            }

            public int ArgumentIndex { get; }

            protected override object Decode(string argumentName, Type targetType, HttpContext context)
            {
                // Empty segments are dropped and the leading /feeds segment is skipped, so
                // /feeds/Main/Foo/1.0/ gives Main, Foo and 1.0 at indexes 0, 1 and 2. An index
                // past the end decodes to null.
                var args = context.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
                if (this.ArgumentIndex >= args.Length)
                    return null;
                return HttpUtility.UrlDecode(args[this.ArgumentIndex]);
            }
            protected override void Encode(string argumentName, object value, PageFreeUrlBuilder targetUrl)
            {
                // Null or empty values add no path segment at all.
                if (value == null || value.ToString() == "")
                    return;

                // Appends when the list is no longer than the index, otherwise inserts at the
                // index; index 0 on a list holding Foo yields the value followed by Foo.
                if (targetUrl.UrlArguments.Count <= this.ArgumentIndex)
                    targetUrl.UrlArguments.Add(value.ToString());
                else
                    targetUrl.UrlArguments.Insert(this.ArgumentIndex, value.ToString());
            }
        }

        protected override void ProcessRequest(HttpContext context)
        {
            // Requests whose user agent starts with NuGet get a plain-text 400 instead of the HTML
            // page.
            if (context.Request.UserAgent != null && context.Request.UserAgent.StartsWith("NuGet", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Clear();
                context.Response.ContentType = "text/plain";
                context.Response.StatusCode = 400;
                context.Response.Output.Write("The URL is incorrect. Use /nuget/<FeedName> as the NuGet source URL.");
                context.Response.End();

                return;
            }

            // forward to correct feed for legacy urls
            if (this.Feed.FeedType_Name == Data.Domains.FeedTypes.Npm)
            {
                // Inserts the prefix after the leading slash, so /feeds/x becomes /npm-feeds/x.
                // The redirect does not end the response, so the return is what keeps the base
                // page from running.
                context.Response.Redirect(context.Request.RawUrl.Insert(1, "npm-"), false);
                return;
            }
            else if (this.Feed.FeedType_Name == Data.Domains.FeedTypes.Bower)
            {
                context.Response.Redirect(context.Request.RawUrl.Insert(1, "bower-"), false);
                return;
            }
            else if (this.Feed.FeedType_Name == Data.Domains.FeedTypes.Maven)
            {
                context.Response.Redirect(context.Request.RawUrl.Insert(1, "maven-"), false);
                return;
            }
            else if (this.Feed.FeedType_Name == Data.Domains.FeedTypes.ProGet)
            {
                context.Response.Redirect(context.Request.RawUrl.Insert(1, "proget-"), false);
                return;
            }

            base.ProcessRequest(context);
        }
    }
}

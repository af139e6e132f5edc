/*
 * Typed layer between the base factory and the per-feed adapters. It seals the Feed-based
 * overrides, casts the feed to TFeed, and forwards to typed overloads, so subclasses such as the
 * Bower and asset factories implement only typed methods. Package lookup and listing stay
 * abstract, while browse data, latest version and history have defaults. A helper renders a
 * sequence as an HTML list, or as an encoded message when the sequence is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Pages.Bower.Packages;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Maven;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Universal;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal abstract class UnifiedFeedDataFactory<TFeed> : UnifiedFeedDataFactory
        where TFeed : Feed
    {
        /// <summary>
        /// Each cast throws InvalidCastException if a feed of another class reaches this factory.
        /// </summary>
        public sealed override UnifiedBrowseFeedData GetBrowseData(Feed feed) => this.GetBrowseData((TFeed)feed);
        public sealed override Task<string> GetLatestVersionAsync(Feed feed, UnifiedPackageId packageId, bool stable) => this.GetLatestVersionAsync((TFeed)feed, packageId, stable);
        public sealed override Task<UnifiedPackageHistory> GetHistoryAsync(Feed feed, UnifiedPackageId packageId) => this.GetHistoryAsync((TFeed)feed, packageId);
        public sealed override Task<UnifiedPackageInfo> GetPackageAsync(Feed feed, UnifiedPackageId packageId) => this.GetPackageAsync((TFeed)feed, packageId);
        public sealed override Task<GetPackagesResult> GetPackagesAsync(Feed feed, string searchTerm, int count) => this.GetPackagesAsync((TFeed)feed, searchTerm, count);

        public virtual UnifiedBrowseFeedData GetBrowseData(TFeed feed) => new UnifiedBrowseFeedData(feed);

        /// <summary>
        /// These defaults forward to the base versions, which complete with null.
        /// </summary>
        public virtual Task<string> GetLatestVersionAsync(TFeed feed, UnifiedPackageId packageId, bool stable) => base.GetLatestVersionAsync(feed, packageId, stable);
        public virtual Task<UnifiedPackageHistory> GetHistoryAsync(TFeed feed, UnifiedPackageId packageId) => base.GetHistoryAsync(feed, packageId);

        public abstract Task<UnifiedPackageInfo> GetPackageAsync(TFeed feed, UnifiedPackageId packageId);
        public abstract Task<GetPackagesResult> GetPackagesAsync(TFeed feed, string searchTerm, int count);

        /// <summary>
        /// An empty source gives one paragraph holding the emphasized, HTML-encoded message.
        /// Otherwise each item becomes a list item built from formatFunc, inside one unordered
        /// list. The result is always marked as HTML.
        /// </summary>
        internal static FormattedText GetListOrEmptyMessage<T>(IEnumerable<T> source, Func<T, string> formatFunc, string emptyMessage)
        {
            string html;
            if (!source.Any())
                html = $"<p><em>{HttpUtility.HtmlEncode(emptyMessage)}</em></p>";
            else
                html = new Ul(source.Select(item => new Li(formatFunc(item)))).ToString();

            return new FormattedText
            {
                Text = html,
                Format = TextFormat.Html
            };
        }
    }
}

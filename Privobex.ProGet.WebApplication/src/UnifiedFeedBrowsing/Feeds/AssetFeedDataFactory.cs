/*
 * Supplies browse data for asset feeds, with the feeds link pointed at the asset directories page;
 * package lookup, listing and identifier parsing are not supported.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Pages.Assets;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds
{
    internal sealed class AssetFeedDataFactory : UnifiedFeedDataFactory<AssetFeed>
    {
        public override UnifiedBrowseFeedData GetBrowseData(AssetFeed feed) => new UnifiedBrowseFeedData(feed)
        {
            FeedsUrl = AssetDirectoriesPage.BuildUrl()
        };

        /// <summary>
        /// Each of these three members throws NotSupportedException, so asset feeds must not be
        /// routed into package pages or package listings.
        /// </summary>
        public override Task<UnifiedPackageInfo> GetPackageAsync(AssetFeed feed, UnifiedPackageId packageId) => throw new NotSupportedException();
        public override Task<GetPackagesResult> GetPackagesAsync(AssetFeed feed, string searchTerm, int count) => throw new NotSupportedException();
        public override UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier) => throw new NotSupportedException();
    }
}

/*
 * Presents Docker feeds to unified feed browsing as name-only entries with promotion, dependencies
 * and versions turned off. The package list comes back empty and package details come back null.
 * Browse data only links to the push-image page and the feeds list.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories;
using Privobex.ProGet.WebApplication.Pages.Feeds;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds
{
    internal sealed class DockerFeedDataFactory : UnifiedFeedDataFactory<DockerFeed>
    {
        public override bool SupportsPackagePromotion => false;
        public override bool SupportsDependencies => false;
        public override bool HasVersions => false;

        /// <summary>
        /// EscapeDataString also encodes slashes, so "library/nginx" becomes "library%2Fnginx" and
        /// stays a single URL segment.
        /// </summary>
        public override string GetRelativePackageUrl(UnifiedPackageId packageId) => Uri.EscapeDataString(packageId.Name);

        public override UnifiedBrowseFeedData GetBrowseData(DockerFeed feed)
        {
            return new UnifiedBrowseFeedData(feed)
            {
                AddPackageUrl = PushDockerImagePage.BuildUrl((FeedId)(int?)feed.FeedId),
                FeedsUrl = ListFeedsPage.BuildUrl(null)
            };
        }

        public override Task<GetPackagesResult> GetPackagesAsync(DockerFeed feed, string searchTerm, int count)
        {
            return Task.FromResult(new GetPackagesResult());
        }

        public override UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier)
        {
            // No version split is made, so the whole text, slashes included, becomes the name.
            return new UnifiedPackageId
            {
                Name = urlPackageVersionIdentifier
            };
        }

        public override Task<UnifiedPackageInfo> GetPackageAsync(DockerFeed feed, UnifiedPackageId packageId)
        {
            // Docker feeds don't support versions at the moment
            return Task.FromResult<UnifiedPackageInfo>(null);
        }
    }
}

/*
 * Adapts a VSIX feed to the unified feed browsing models. It supplies browse-page links, package
 * lists for search or popularity, single-package details with version history, and parsing of
 * package identifiers taken from URLs. GetPackageAsync resolves a missing version to the highest
 * listed one before it loads details.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Vsix;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Vsix.Packages;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds
{
    internal sealed class VsixFeedDataFactory : UnifiedFeedDataFactory<VsixFeed>
    {
        public override UnifiedBrowseFeedData GetBrowseData(VsixFeed feed)
        {
            return new UnifiedBrowseFeedData(feed)
            {
                AddPackageUrl = AddPackagePage.BuildUrl(feed.FeedId),
                ApiEndpointUrl = feed.ProGetBaseUrl + "atom.xml",
            };
        }
        /// <summary>
        /// An empty search term asks the feed for popular packages already limited to count. A
        /// search returns every match, and Take below cuts the result to count.
        /// </summary>
        public override async Task<GetPackagesResult> GetPackagesAsync(VsixFeed feed, string searchTerm, int count)
        {
            var packages =
                string.IsNullOrEmpty(searchTerm) ?
                    await feed.GetPopularPackagesAsync(count) :
                    await feed.SearchPackagesAsync(searchTerm);

            // The projection is deferred, so icon and detail URLs are built only for the packages
            // that Take lets through.
            var resultSet =
                from p in packages
                select new UnifiedPackageData
                {
                    Title = p.Title,
                    Description = p.Summary,
                    Local = p.IsLocal,
                    ImageUrl = feed.GetPackageIconUrl(p),
                    Version = p.Version.ToString(),
                    DetailsUrl = PackageOverviewPage.BuildUrl(feed, null, p.Id, p.Version.ToString()),
                    Tags = p.Tags
                };

            return new GetPackagesResult
            {
                Packages = resultSet.Take(count).ToList()
            };
        }
        /// <summary>
        /// Without a version in the id, the maximum of the name's versions is requested. An empty
        /// version list or a version that cannot be found returns null.
        /// </summary>
        public override async Task<UnifiedPackageInfo> GetPackageAsync(VsixFeed feed, UnifiedPackageId packageId)
        {
            // namedVersions is loaded, and consulted, only when no version was requested.
            var namedVersions = packageId.Version == null ? await feed.GetPackageVersionsAsync(packageId.Name) : null;
            if (namedVersions != null && !namedVersions.Any())
                return null;

            // An explicit version is parsed as a VsixVersion; otherwise the maximum listed version
            // is used, and that list cannot be empty here because that case already returned.
            var requestedVersion = packageId.Version != null ? VsixVersion.Parse(packageId.Version) : namedVersions.Select(v => v.Version).Max();
            var version = await feed.TryGetPackageVersionAsync(packageId.Name, requestedVersion);
            if (version == null)
                return null;

            // Versions are loaded again by the found version's Id to fill the latest-version
            // fields, the count passed to the statistics link and the version list.
            var versions = await feed.GetPackageVersionsAsync(version.Id);

            return new UnifiedPackageInfo
            {
                Id = version.Id,
                Name = version.Id,
                Title = version.Title,
                Version = version.Version,
                LatestVersion = versions.Select(v => v.Version).Max(),
                AbsoluteLatestVersion = versions.Select(v => v.Version).Max(),
                Cached = version.IsCached,
                Local = version.IsLocal,
                Description = new FormattedText
                {
                    Text = version.Summary,
                    Format = TextFormat.PlainText
                },
                LastUpdatedDate = version.Published.UtcDateTime,
                DownloadCount = version.DownloadCount,
                SHA1Hash = version.SHA1Hash,

                ImageUrl = feed.GetPackagePreviewImageUrl(version) ?? feed.GetPackageIconUrl(version),
                DownloadUrl = feed.GetPackageDownloadUrl(version),
                DeleteUrl = DeletePackagePage.BuildUrl(feed.FeedId, version.Id, version.Version.ToString()),
                StatisticsUrl = xOldPackageVersionStatisticsPage.BuildUrl(feed.FeedId, version.Id, version.Version.ToString(), versions.Count),

                OtherVersions =
                    from v in versions.OrderByDescending(v => v.Version)
                    select new UnifiedPackageVersion
                    {
                        // Versions are listed newest first, and the version being shown gets no
                        // view link to itself.
                        VersionNumber = v.Version.ToString(),
                        ViewPackageUrl = v.Version == version.Version ? null : xOldPackageVersionPage.BuildVsixUrl(feed.FeedName, version.Id, v.Version.ToString()),
                        DownloadCount = v.DownloadCount
                    },
                DependencyGroups = new DependencyGroup[0],
                InstallationInstructions = new[]
                {
                    new InstallationInstructions
                    {
                        TabTitle = "Visual Studio",
                        CommandText = new FormattedText
                        {
                            Text = "Visual Studio Extensions may installed within Visual Studio via the 'Tools' > 'Extensions and Updates...' menu, or by downloading the .vsix file and opening it directly."
                        }
                    }
                }
            };
        }
        /// <summary>
        /// Splits on '/': "MyExt/1.0" gives name "MyExt" and version "1.0", "MyExt" alone gives a
        /// null version, and three or more segments throw FormatException.
        /// </summary>
        public override UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier)
        {
            string[] parts = urlPackageVersionIdentifier.Split('/');
            if (parts.Length < 1 || parts.Length > 2)
                throw new FormatException("Package name and version is invalid.");

            return new UnifiedPackageId
            {
                Name = parts[0],
                Version = parts.Length > 1 ? parts[1] : null
            };
        }
        /// <summary>
        /// Uses System.Version parsing, so text such as "1.2.3" parses while malformed text throws.
        /// </summary>
        public override object ParseVersion(string versionText)
        {
            return Version.Parse(versionText);
        }
    }
}

/*
 * Turns Helm chart records into unified package views. Identifiers from URLs are either "name" or
 * "name/version", and versions are semantic versions. Package details load every version of one
 * chart, then build that version's view plus the version list and the latest versions. Search
 * loads all charts, keeps the highest version of each name and takes up to count of them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.UrlRouting;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.WebApplication.Pages.Helm.Charts;
using Privobex.ProGet.WebApplication.Pages.Helm.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds
{
    internal sealed class HelmFeedDataFactory : UnifiedFeedDataFactory<HelmFeed>
    {
        /// <summary>
        /// Only the add-chart link is set here, with no feeds-list URL.
        /// </summary>
        public override UnifiedBrowseFeedData GetBrowseData(HelmFeed feed)
        {
            return new UnifiedBrowseFeedData(feed)
            {
                AddPackageUrl = AddHelmChartPage.BuildUrl(feed.FeedId)
            };
        }

        public override async Task<UnifiedPackageInfo> GetPackageAsync(HelmFeed feed, UnifiedPackageId packageId)
        {
            // The requested version is parsed first so it can be matched against the charts'
            // parsed versions with == rather than as text.
            var version = SemanticVersion2.Parse(packageId.Version);
            var charts = await feed.GetChartsAsync(packageId.Name);
            var chart = charts.FirstOrDefault(c => c.Version == version);
            if (chart == null)
                return null;

            // Releases are versions without a prerelease tag. With 1.0.0 and 1.1.0-beta,
            // LatestVersion is 1.0.0 and AbsoluteLatestVersion is 1.1.0-beta. If there are only
            // prereleases, LatestVersion is null.
            var releaseVersions = charts.Select(c => c.Version).Where(v => v.Prerelease == null);
            // The download URL follows name/version/name-version.tgz under the feed API, e.g.
            // chart web at 1.2.0 gives web/1.2.0/web-1.2.0.tgz. A container image gets a link only
            // when its feed name is known; otherwise it shows as plain repository:tag text.
            return new UnifiedPackageInfo
            {
                Id = chart.Name,
                Name = chart.Name,
                Title = chart.Name,
                Version = chart.Version,
                LatestVersion = releaseVersions.Any() ? releaseVersions.Max() : null,
                AbsoluteLatestVersion = charts.Max(c => c.Version),
                Description = new FormattedText { Format = TextFormat.PlainText, Text = chart.Description },
                PackageIdentifier = chart,
                ImageUrl = chart.Icon,
                ProjectUrl = chart.Home,
                LastUpdatedDate = chart.PublishedDate?.UtcDateTime,
                Local = chart.Connector == null,
                Cached = chart.Cached,
                DownloadCount = chart.DownloadCount,
                DeleteUrl = DeleteHelmChartPage.BuildUrl(feed.FeedId, chart.Name, chart.Version.ToString("U")),
                PullUrl = PullHelmChartPage.BuildUrl(feed.FeedId, chart.Name, chart.Version.ToString()),
                OtherVersions = charts.OrderByDescending(c => c.Version).Select(c => new UnifiedPackageVersion
                {
                    VersionNumber = c.Version.ToString(),
                    ViewPackageUrl = xOldPackageVersionPage.BuildHelmUrl(feed.FeedName, c.Name, c.Version),
                    DownloadCount = c.DownloadCount
                }),
                DownloadUrl = feed.RelativeFeedApiUrl + chart.Name + "/" + chart.Version.ToString("U") + "/" + chart.Name + "-" + chart.Version.ToString("U") + ".tgz",
                InstallationInstructions = new[]
                {
                    new InstallationInstructions
                    {
                        // The command is rendered as HTML, so the chart name is encoded and <br />
                        // separates the two commands. It installs through a repository named
                        // proget.
                        TabTitle = "helm",
                        CommandText = new FormattedText
                        {
                            Format = TextFormat.Html,
                            Text = "helm repo update<br />helm install proget/" + HttpUtility.HtmlEncode(chart.Name) + " --version " + chart.Version.ToString("U")
                        },
                        ConfigurationHelpUrl = HelmSetupHelpPage.BuildUrl(feed.FeedId)
                    }
                },
                ContainerLinks = chart.ContainerImages?.Count > 0 ? chart.ContainerImages?.Select(ci => new Link
                {
                    Text = ci.FeedName == null ? $"{ci.RepositoryName}:{ci.Tag}" : Feed.GetFeed((FeedId)ci.FeedId).ProGetBaseUrl + ci.RepositoryName + ":" + ci.Tag,
                    Href = ci.FeedName == null ? null : TagOverviewPage.BuildUrl((FeedId)ci.FeedId, ci.RepositoryName, ci.Tag)
                }) : null
            };
        }

        public override async Task<GetPackagesResult> GetPackagesAsync(HelmFeed feed, string searchTerm, int count)
        {
            // Filtering happens in memory. A null search term becomes empty and matches every
            // name, and Contains is case-sensitive. Take applies after grouping, so count limits
            // distinct chart names, and the kept version may be a prerelease.
            var items = await feed.GetChartsAsync();
            return new GetPackagesResult
            {
                Packages = items
                    .Where(c => c.Name.Contains(searchTerm ?? string.Empty))
                    .GroupBy(c => c.Name)
                    .Select(v => v.OrderByDescending(c => c.Version).First())
                    .Select(c => new UnifiedPackageData
                    {
                        Title = c.Name,
                        Version = c.Version.ToString("U"),
                        Description = c.Description,
                        DescriptionTextFormat = TextFormat.PlainText,
                        Local = c.Connector == null,
                        DetailsUrl = PackageOverviewPage.BuildUrl(feed, null, c.Name, c.Version.ToString()),
                        ImageUrl = c.Icon
                    })
                    .Take(count)
            };
        }
        public override async Task<string> GetLatestVersionAsync(HelmFeed feed, UnifiedPackageId packageId, bool stable)
        {
            // The await queries the feed once. Each Max below enumerates the loaded list again.
            var versions = (await feed.GetChartsAsync(packageId.Name)).Select(c => c.Version);
            if (stable)
            {
                // DefaultIfEmpty gives one null when no stable version exists, so Max returns null
                // and control falls through to the any-version result.
                var latestStable = versions.Where(v => v.Prerelease == null).DefaultIfEmpty().Max();
                if (latestStable != null)
                    return latestStable.ToString("U");
            }

            // Returns null when the chart has no versions at all.
            return versions.DefaultIfEmpty().Max()?.ToString("U");
        }

        public override UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier)
        {
            // "web/1.2.0" gives Name web and Version 1.2.0, while "a/b/c" has too many segments
            // and yields null.
            var parts = urlPackageVersionIdentifier.Split('/');
            if (parts.Length > 2)
                return null;

            var id = new UnifiedPackageId
            {
                Name = parts[0]
            };

            if (parts.Length > 1)
            {
                // The segment is converted from its URL form and rejected if it isn't a valid
                // semantic version.
                id.Version = SemanticVersion2.FromUri(parts[1]);
                if (SemanticVersion2.TryParse(id.Version) == null)
                    return null;
            }

            return id;
        }

        /// <summary>
        /// Parse is used here, not TryParse, so invalid text is not turned into null.
        /// </summary>
        public override object ParseVersion(string versionText) => SemanticVersion2.Parse(versionText);
    }
}

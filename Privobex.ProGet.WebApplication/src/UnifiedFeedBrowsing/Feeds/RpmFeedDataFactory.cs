/*
 * Adapts an RPM feed to the unified package-browsing model shared by other feed types. It supplies
 * browse data with an add-package link, a search listing of summary rows, and a detailed view of
 * one package with a yum command, change log, other versions and requires/provides groups. It also
 * parses the URL identifier that the detail lookup receives. The package's architecture fills the
 * unified "group" slot throughout, so identifiers take the form architecture/name/version.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.ExecutionEngine;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.WebApplication.Pages.Rpm.Packages;
using Privobex.ProGet.WebApplication.Pages.Packages;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds
{
    internal sealed class RpmFeedDataFactory : UnifiedFeedDataFactory<RpmFeed>
    {
        public override UnifiedBrowseFeedData GetBrowseData(RpmFeed feed)
        {
            return new UnifiedBrowseFeedData(feed)
            {
                AddPackageUrl = AddRpmPackagePage.BuildUrl(feed.FeedId)
            };
        }

        /// <summary>
        /// The search goes to the feed; results are projected lazily with Select, so the mapping
        /// runs when the caller enumerates them. Each row is marked local, and its architecture is
        /// its only tag.
        /// </summary>
        public override async System.Threading.Tasks.Task<GetPackagesResult> GetPackagesAsync(RpmFeed feed, string searchTerm, int count)
        {
            var packages = await feed.SearchPackagesAsync(searchTerm, count);

            return new GetPackagesResult
            {
                Packages = packages.Select(
                        p => new UnifiedPackageData
                        {
                            Title = p.Name,
                            Version = p.FullVersion.ToString(),
                            Local = true,
                            Description = p.Summary,
                            Tags = new[] { p.Architecture },
                            DetailsUrl = PackageOverviewPage.BuildUrl(feed, p.Architecture, p.Name, p.FullVersion.ToString())
                        }
                    )
            };
        }

        public override async System.Threading.Tasks.Task<UnifiedPackageInfo> GetPackageAsync(RpmFeed feed, UnifiedPackageId packageId)
        {
            // Group here is the architecture produced by ParsePackageIdentifier. A missing package
            // yields null rather than an exception, leaving the not-found handling to the caller.
            var package = await feed.TryGetPackage(packageId.Group, packageId.Name, packageId.Version);

            if (package == null)
                return null;

            return new UnifiedPackageInfo
            {
                Id = package.Architecture + "/" + package.Name,
                Name = package.Name,
                Group = package.Architecture,
                Title = string.Format("{0} ({1}) {2}", package.Name, package.Architecture, package.FullVersion),
                Version = package.FullVersion,
                Description = new FormattedText
                {
                    Text = AH.CoalesceString(package.FullMetadata.Description, package.Summary)
                },
                ProjectUrl = package.FullMetadata.Url,
                DownloadCount = package.DownloadCount,
                Local = true,
                SHA1Hash = package.SHA1,
                Licenses = new[] { package.FullMetadata.License },
                LastUpdatedDate = package.Published,
                DownloadUrl = feed.RelativeFeedApiUrl + "packages/" + package.LocalFileName,
                DeleteUrl = DeleteRpmPackagePage.BuildUrl(feed.FeedId, package.Architecture, package.Name, package.FullVersion.ToString()),
                HideFileBrowser = true,
                InstallationInstructions = new[]
                {
                    new InstallationInstructions
                    {
                        TabTitle = "yum",
                        ConfigurationHelpUrl = Pages.Help.YumConfigHelpPage.BuildUrl(feed.FeedId),
                        Caption = "To install " + package.Name + " using yum, run the following command after adding the repo:",
                        CommandText = new FormattedText
                        {
                            Text = string.Format("yum install {0}-{1}", package.Name, package.FullVersion)
                        }
                    }
                },
                AdditionalInformation = new[]
                {
                    new TitledText
                    {
                        Title = "Change Log",
                        Text = new FormattedText
                        {
                            Format = TextFormat.Markdown,
                            Text = string.Join(Environment.NewLine, package.FullMetadata.ChangeLog.OrderByDescending(c => c.Timestamp).Select(c => c.Text))
                        }
                    }
                },
                OtherVersions = package.AllVersions.OrderByDescending(v => v).Select(
                        v => new UnifiedPackageVersion
                        {
                            VersionNumber = v.ToString(),
                            ViewPackageUrl = package.FullVersion.Equals(v)
                                ? null
                                : xOldPackageVersionPage.BuildRpmUrl(feed.FeedName, package.Architecture, package.Name, v.ToString())
                        }
                    ),
                DependencyGroups = new[]
                {
                    new DependencyGroup()
                    {
                        // Requires and Provides each become a dependency group whose entries show
                        // only the name as link text, plus the version.
                        Title = "Requires",
                        Dependencies = package.FullMetadata.Requires.Select(r => new Dependency
                        {
                            Link = new Link { Text = r.Name },
                            Version = r.Version
                        })
                    },
                    new DependencyGroup()
                    {
                        Title = "Provides",
                        Dependencies = package.FullMetadata.Provides.Select(r => new Dependency
                        {
                            Link = new Link { Text = r.Name },
                            Version = r.Version
                        })
                    }
                }
            };
        }

        public override UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier)
        {
            // Empty segments are removed, so leading, trailing or doubled slashes are ignored.
            // Each segment is unescaped after the split, so an encoded slash stays inside its
            // segment. For example, "x86_64/nginx" gives Group "x86_64", Name "nginx" and Version
            // null, and a third segment becomes the version. Fewer than two segments throw.
            var ids = urlPackageVersionIdentifier.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (ids.Length < 2)
                throw new FormatException("Invalid RPM package id.");

            return new UnifiedPackageId
            {
                Group = Uri.UnescapeDataString(ids[0]),
                Name = Uri.UnescapeDataString(ids[1]),
                Version = ids.Length > 2 ? Uri.UnescapeDataString(ids[2]) : null
            };
        }
    }
}

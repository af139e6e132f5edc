/*
 * Adapts npm feeds to the unified feed-browsing pages by building browse data, search hit lists,
 * package detail views and latest-version lookups from NpmFeed queries. A regex splits each URL
 * identifier into scope, name and version. GetPackageAsync then passes those parts through
 * ParsePackageInfoAsync, which loads the package metadata and switches it to the requested
 * version. The private PackageInfo type carries the parsed name and version with the feed so the
 * tarball download URL can be built from them. Page URL builders supply the pull, edit, delete,
 * statistics and other-version links.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Pages.Npm.Packages;
using Privobex.ProGet.WebApplication.Pages.Help;
using Privobex.ProGet.WebApplication.Pages.Packages;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds
{
    /// <summary>
    /// npm Data Factory Implementation
    /// </summary>
    internal sealed class NpmFeedDataFactory : UnifiedFeedDataFactory<NpmFeed>
    {
        private static readonly LazyRegex PackageIdRegex = new LazyRegex(@"^((?<1>@[^/]+)/)?(?<2>[^/]+)(/(?<3>[^/]+))?$", RegexOptions.ExplicitCapture | RegexOptions.Compiled);

        /// <summary>
        /// Gets browsing data.
        /// </summary>
        /// <param name="feed">Feed.</param>
        /// <returns>Data.</returns>
        public override UnifiedBrowseFeedData GetBrowseData(NpmFeed feed)
        {
            // Only the add-package link is specific to npm; everything else comes from the base
            // data built from the feed.
            return new UnifiedBrowseFeedData(feed)
            {
                AddPackageUrl = AddNpmPackagePage.BuildUrl(feed.FeedId)
            };
        }

        /// <summary>
        /// Performs search.
        /// </summary>
        /// <param name="feed">Feed.</param>
        /// <param name="searchTerm">Search term.</param>
        /// <param name="count">Result count.</param>
        /// <returns>Hits.</returns>
        public override async Task<GetPackagesResult> GetPackagesAsync(NpmFeed feed, string searchTerm, int count)
        {
            // The feed does the matching and limits the result to count. This method only maps
            // each hit into the unified shape.
            var results = await feed.SearchAsync(searchTerm, count);
            return new GetPackagesResult
            {
                Packages = (
                    from p in results
                    select new UnifiedPackageData
                    {
                        // A hit counts as local only if it is local and not a cached copy, so
                        // cached remote packages are not shown as local.
                        Title = p.ScopedName,
                        Version = p.Version.ToString(),
                        Local = p.IsLocal && !p.IsCached,

                        Description = p.Description,
                        Tags = p.Keywords,

                        DetailsUrl = PackageOverviewPage.BuildUrl(
                            feed,
                            p.Scope,
                            p.Name,
                            p.Version.ToString()
                        )

                    }
                ).ToList()
            };
        }

        /// <summary>
        /// Parses package identifier
        /// </summary>
        /// <param name="urlPackageVersionIdentifier">Serialized package identifier</param>
        /// <returns>Package identifier</returns>
        public override UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier)
        {
            // Input with four or more segments, or with empty segments, fails the match and raises
            // FormatException.
            var match = PackageIdRegex.Match(urlPackageVersionIdentifier);
            if (!match.Success)
                throw new FormatException("Invalid npm package id.");

            // An unmatched optional group has an empty Value, so an empty string is turned into
            // null rather than an empty scope.
            string scope = null;
            if (!string.IsNullOrEmpty(match.Groups[1].Value))
                scope = Uri.UnescapeDataString(match.Groups[1].Value);
            // Scope and name are URL-unescaped, but the version segment is left for
            // SemanticVersion2.FromUri to decode.
            var name = Uri.UnescapeDataString(match.Groups[2].Value);
            string version = null;
            if (!string.IsNullOrEmpty(match.Groups[3].Value))
                version = Privobex.ProGet.Feeds.SemanticVersion2.FromUri(match.Groups[3].Value);

            return new UnifiedPackageId
            {
                Group = scope,
                Name = name,
                Version = version
            };
        }

        /// <summary>
        /// Gets package data.
        /// </summary>
        /// <param name="feed">Feed</param>
        /// <param name="packageId">Package ID segments.</param>
        /// <returns>Data.</returns>
        public override async Task<UnifiedPackageInfo> GetPackageAsync(NpmFeed feed, UnifiedPackageId packageId)
        {
            // Throws if the identifier parts fail npm name or version parsing. A missing package
            // comes back as a null Package rather than an exception.
            var info = await ParsePackageInfoAsync(feed, packageId);

            var package = info.Package;
            // Returns null both when the package is unknown and when the requested version is not
            // among its versions. After ChangeVersion, CurrentVersion is the requested version.
            if (package == null || !package.AllVersions.Contains(package.CurrentVersion))
                return null;

            // Because the current version is known to be in AllVersions, the indexers below and
            // the AbsoluteLatestVersion Max always have at least one element to work with.
            var unifiedPackage = new UnifiedPackageInfo
            {
                Id = info.Name.ToString(),
                Name = info.Name.Name,
                Group = info.Name.Scope,
                Title = info.Name + " " + info.Version?.ToString(),
                Version = info.Version,
                LatestVersion = (
                    from p in package.AllVersions.AsEnumerable()
                    let v = p.Version
                    where string.IsNullOrEmpty(v.Prerelease)
                    select v
                ).Max(),
                AbsoluteLatestVersion = (
                    from p in package.AllVersions.AsEnumerable()
                    select p.Version
                ).Max(),
                PackageIdentifier = package.AllVersions[package.CurrentVersion],
                Description = new FormattedText
                {
                    // Shown as plain formatted text, unlike the readme below, which is marked as
                    // Markdown.
                    Text = package.Description
                },
                ProjectUrl = package.Homepage,
                DownloadCount = package.DownloadCount,
                Local = package.IsLocal,
                Cached = package.IsCached,
                SHA1Hash = package.AllVersions[package.CurrentVersion].SHA1?.ToByteArray(),
                PullUrl = PullNpmPackagePage.BuildUrl(feed.FeedId, info.Name.ToString(), info.Version.ToString()),
                EditUrl = EditNpmPackagePage.BuildUrl(feed.FeedId, info.Name.ToString(), info.Version.ToString()),
                DeleteUrl = DeleteNpmPackagePage.BuildUrl(feed.FeedId, info.Name.ToString(), info.Version.ToString()),
                DownloadUrl = info.TarballUrl,
                StatisticsUrl = xOldPackageVersionStatisticsPage.BuildUrl(feed.FeedId, info.Name.ToString(), info.Version.ToString(), package.AllVersions.Count),
                Licenses = package.Licenses,
                InstallationInstructions = new[]
                {
                    new InstallationInstructions
                    {
                        TabTitle = "Install with npm",
                        ConfigurationHelpUrl = NpmConfigHelpPage.BuildUrl(feed.FeedName),
                        Caption = $"To install {info.Name}, run the following command after configuring npm:",
                        CommandText = new FormattedText
                        {
                            Text = $"npm install {info.Name}@{info.Version}"
                        }
                    },
                    new InstallationInstructions
                    {
                        TabTitle = "Add with yarn",
                        Caption = $"To add {info.Name}, run the following command after configuring yarn:",
                        CommandText = new FormattedText
                        {
                            Text = $"yarn add {info.Name}@{info.Version}"
                        }
                    }
                },
                AdditionalInformation = new[]
                {
                    new TitledText
                    {
                        Title = "Readme",
                        Text = new FormattedText
                        {
                            Text = package.Readme,
                            Format = TextFormat.Markdown
                        }
                    }
                },
                LastUpdatedDate = package.Published,
                DependencyGroups = new[]
                {
                    new DependencyGroup
                    {
                        // The dependency projection is deferred and is evaluated when the page
                        // enumerates it. Each dependency name links to its package page on the
                        // same feed, and its version range is shown as stored.
                        Dependencies = package.Dependencies
                                        .Select(
                                            d => new Dependency
                                            {
                                                Link = new Link
                                                {
                                                    Text = d.Key,
                                                    Href = xOldPackageVersionPage.BuildNpmUrl(feed.FeedName, d.Key)
                                                },
                                                Version = d.Value
                                            }
                                        )
                    }
                },
                OtherVersions =
                    from v in package.AllVersions.AsEnumerable().Reverse()
                    select new UnifiedPackageVersion
                    {
                        // The version being viewed gets a null link so it is not linked to itself.
                        // The list is AllVersions in reverse order, and the query stays deferred.
                        VersionNumber = v.Version.ToString(),
                        ViewPackageUrl = v.Version != package.CurrentVersion
                            ? xOldPackageVersionPage.BuildNpmUrl(feed.FeedName, info.Name.ToString(), v.Version.ToString())
                            : null,
                        DownloadCount = v.DownloadCount
                    }
            };

            return unifiedPackage;
        }

        /// <summary>
        /// Loads the package directly instead of going through ParsePackageInfoAsync, since no
        /// particular version is requested. Returns null when the package does not exist.
        /// </summary>
        public override async Task<string> GetLatestVersionAsync(NpmFeed feed, UnifiedPackageId packageId, bool stable)
        {
            var package = await feed.TryGetPackageAsync(new NpmPackageId(packageId.Name, packageId.Group), true);
            if (package != null)
            {
                // Assumes every element of AllVersions is an NpmPackage. Cast throws if one is
                // not.
                var items = package.AllVersions.Cast<NpmPackage>().Select(p => p.Version);
                if (stable)
                {
                    // Treats only versions with a null Prerelease as stable. When none qualify,
                    // DefaultIfEmpty makes Max return null, and the method falls through to the
                    // highest of all versions.
                    var stableVersion = items.Where(v => v.Prerelease == null).DefaultIfEmpty().Max();
                    if (stableVersion != null)
                        return stableVersion.ToString();
                }

                // If AllVersions is empty, Max sees a single default value and the method returns
                // null.
                return items.DefaultIfEmpty().Max()?.ToString();
            }

            return null;
        }

        private static async Task<PackageInfo> ParsePackageInfoAsync(NpmFeed feed, UnifiedPackageId id)
        {
            NpmPackageId packageName;
            NpmVersion packageVersion;
            if (id.Group != null)
            {
                packageName = NpmPackageId.Parse(id.Group + "/" + id.Name);
                packageVersion = NpmVersion.Parse(id.Version);
            }
            else
            {
                packageName = NpmPackageId.Parse(id.Name);
                packageVersion = NpmVersion.Parse(id.Version);
            }

            // The metadata is switched to the requested version so that CurrentVersion and the
            // version-specific fields describe that version. A null package is passed on
            // unchanged, and GetPackageAsync checks for it.
            var package = await feed.TryGetPackageAsync(packageName, true);
            if (package != null)
                package = package.ChangeVersion(packageVersion);

            return new PackageInfo(feed, packageName, packageVersion, package);
        }

        /// <summary>
        /// Gives callers an npm-specific version object so versions compare by npm rules.
        /// </summary>
        public override object ParseVersion(string versionText)
        {
            return NpmVersion.Parse(versionText);
        }

        /// <summary>
        /// Immutable holder that keeps the feed, parsed name, parsed version and metadata together
        /// for building the detail view.
        /// </summary>
        private sealed class PackageInfo
        {
            public PackageInfo(NpmFeed feed, NpmPackageId name, NpmVersion version, NpmPackageMetadata package)
            {
                this.Feed = feed;
                this.Name = name;
                this.Version = version;
                this.Package = package;
            }

            public NpmFeed Feed { get; }
            public NpmPackageId Name { get; }
            public NpmVersion Version { get; }
            public NpmPackageMetadata Package { get; }
            public string TarballUrl
            {
                get
                {
                    // Built on each access by appending to the feed's relative API URL, with every
                    // segment URL-escaped. Unscoped "lodash" 4.17.21 yields
                    // "lodash/-/lodash-4.17.21.tgz". A scoped package yields
                    // "@scope/name/-/name-version.tgz", with the "@" written before the escaped
                    // scope.
                    var url = this.Feed.RelativeFeedApiUrl;
                    if (string.IsNullOrEmpty(this.Name.Scope))
                        url += string.Format("{0}/-/{0}-{1}.tgz", Uri.EscapeDataString(this.Name.Name), Uri.EscapeDataString(this.Version.ToString()));
                    else
                        url += string.Format("@{0}/{1}/-/{1}-{2}.tgz", Uri.EscapeDataString(this.Name.Scope), Uri.EscapeDataString(this.Name.Name), Uri.EscapeDataString(this.Version.ToString()));
                    return url;
                }
            }
        }
    }
}

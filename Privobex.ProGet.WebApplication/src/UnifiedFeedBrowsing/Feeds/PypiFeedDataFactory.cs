/*
 * Adapts a PyPI feed to the unified package browsing pages. It supplies browse-page links, a
 * detailed package model, search or recent-update listings, latest-version lookup, and parsing of
 * URL identifiers and version text. GetPackageAsync fetches the full package info once and
 * projects it, picking release files by the requested version or, when none is given, by the
 * info's own version. The class declares no fields, so each call works only from the feed passed
 * in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Pages.Pypi.Packages;
using Privobex.ProGet.WebApplication.Pages.Packages;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds
{
    internal sealed class PypiFeedDataFactory : UnifiedFeedDataFactory<PypiFeed>
    {
        public override UnifiedBrowseFeedData GetBrowseData(PypiFeed feed)
        {
            // "simple" is appended with no separator, so this index URL and the one in the pip
            // command are well-formed only when ProGetBaseUrl ends with a slash.
            return new UnifiedBrowseFeedData(feed)
            {
                AddPackageUrl = AddPypiPackagePage.BuildUrl(feed.FeedId),
                ApiEndpointUrl = feed.ProGetBaseUrl + "simple"
            };
        }
        public override async Task<UnifiedPackageInfo> GetPackageAsync(PypiFeed feed, UnifiedPackageId packageId)
        {
            var packageInfo = await feed.GetFullPackageInfoAsync(packageId.Name, packageId.Version).ConfigureAwait(false);
            // A package the feed cannot find is passed back as null rather than as an empty model.
            if (packageInfo == null)
                return null;

            // A blank requested version falls back to the info's version; otherwise the text is
            // parsed, e.g. "2.0" becomes the PypiVersion key that picks that release's files for
            // the download count and dependency groups, and that leaves its own OtherVersions
            // entry without a link.
            var currentVersion = !string.IsNullOrWhiteSpace(packageId.Version) ? PypiVersion.Parse(packageId.Version) : packageInfo.Info.Version;
            // Local is true if any file is not remote, and Cached only if every file is cached, so
            // with no files Local is false and Cached is true. The upload date falls back to the
            // default value when there are no files, and download counts skip negative values.
            // Each dependency string is split at its first space, so "requests >=2.0" gives name
            // "requests" and version ">=2.0", while "six" gets an empty version. A release without
            // metadata gets null dependencies. A description is plain text only when its content
            // type contains text/plain; otherwise it is HTML.
            return new UnifiedPackageInfo
            {
                Id = packageInfo.Info.Name,
                Name = packageInfo.Info.Name,
                Title = packageInfo.Info.Name,
                Version = packageInfo.Info.Version,
                Local = !packageInfo.Urls.All(f => f.IsRemote),
                Cached = packageInfo.Urls.All(f => f.IsCached),
                PackageIdentifier = packageInfo.Info,
                LastUpdatedDate = packageInfo.Urls.Select(f => f.UploadTime).DefaultIfEmpty().Max(),
                DownloadCount = (int)packageInfo.Releases[currentVersion].Where(r => r.Downloads >= 0).Sum(r => r.Downloads),
                Tags = packageInfo.Info.Keywords?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(k => new Link { Text = k }),
                DeleteUrl = DeletePypiPackagePage.BuildUrl(feed.FeedId, packageInfo.Info.Name, packageInfo.Info.Version.OriginalString),
                PullUrl = PullPypiPackagePage.BuildUrl(feed.FeedId, packageInfo.Info.Name, packageInfo.Info.Version.OriginalString),
                DependencyGroups = packageInfo.Releases[currentVersion].Select(r => new DependencyGroup
                {
                    Title = r.FileName,
                    Dependencies = r.PackageMetadata == null ? null : PypiPackageMetadata.FromBytes(r.PackageMetadata).Dependencies.Select(d => d.Contains(" ") ? d.Split(new[] { ' ' }, 2) : new[] { d, "" }).Select(d => new Dependency
                    {
                        Link = new Link { Href = xOldPackageVersionPage.BuildPypiUrl(feed.FeedName, d[0]), Text = d[0] },
                        Version = d[1]
                    })
                }),
                HideFileBrowser = true,
                InstallationInstructions = new[]
                {
                    new InstallationInstructions()
                    {
                        // The pip command pins the exact original version string and points -i at
                        // the feed's simple index.
                        TabTitle = "pip",
                        Caption = "To install " + packageInfo.Info.Name + " using pip, run the following command:",
                        CommandText = new FormattedText { Text = "pip install " + packageInfo.Info.Name + "==" + packageInfo.Info.Version.OriginalString + " -i " + feed.ProGetBaseUrl + "simple "}
                    }
                },
                Description = new FormattedText
                {
                    Text = packageInfo.Info.Description,
                    Format = packageInfo.Info.DescriptionContentType?.Contains("text/plain") == true ? TextFormat.PlainText : TextFormat.Html
                },
                Licenses = packageInfo.Info.License != null ? new[] { packageInfo.Info.License } : null,
                ProjectUrl = packageInfo.Info.Homepage,
                PackageFiles = packageInfo.Urls.Select(f => new PackageFile
                {
                    File = new Link
                    {
                        Text = f.FileName,
                        Href = f.Url
                    },
                    Size = AH.FormatSize(f.Size),
                    UpdatedDate = WUtil.FormatUtcDateTime(f.UploadTime, DateTimeFormat.Full),
                }),
                OtherVersions = packageInfo.Releases
                    .OrderByDescending(r => r.Key)
                    .Select(r => new { r.Key, r.Value })
                    .Select(a => new UnifiedPackageVersion
                    {
                        VersionNumber = a.Key.OriginalString,
                        ViewPackageUrl = a.Key == currentVersion ? null : xOldPackageVersionPage.BuildPypiUrl(feed.FeedName, packageInfo.Info.Name, a.Key.ToString()),
                        DownloadCount = a.Value.Sum(d => (int)d.Downloads)
                    })
                    ,
                AdditionalInformation = TitleTextList(
                    new TitledText { Title = "Author", Text = new FormattedText { Format = TextFormat.PlainText, Text = packageInfo.Info.Author } },
                    new TitledText { Title = "Maintainer", Text = new FormattedText { Format = TextFormat.PlainText, Text = packageInfo.Info.Maintainer } }
                )
            };
        }

        /// <summary>
        /// A blank search term lists recent package updates instead of searching; either way, count
        /// is passed to the feed as the limit.
        /// </summary>
        public override async Task<GetPackagesResult> GetPackagesAsync(PypiFeed feed, string searchTerm, int count)
        {
            IReadOnlyCollection<PypiPackageInfo> packages;
            if (string.IsNullOrWhiteSpace(searchTerm))
                packages = await feed.ListPackageUpdatesAsync(count).ConfigureAwait(false);
            else
                packages = await feed.SearchPackagesAsync(searchTerm, count).ConfigureAwait(false);

            // Count is the number of packages returned, not a total match count. Entries without a
            // version link to the old per-name page, others to the overview page for that exact
            // version.
            return new GetPackagesResult
            {
                Count = packages.Count,
                Packages = packages.Select(
                    p => new UnifiedPackageData
                    {
                        Title = p.Name,
                        DetailsUrl = p.Version == null
                            ? xOldPackageVersionPage.BuildUrl(feed.FeedName, p.Name)
                            : PackageOverviewPage.BuildUrl(feed, null, p.Name, p.Version.ToString()),
                        Local = !p.FromConnector,
                        Version = p.Version,
                        Description = p.Summary
                    }
                )
            };
        }
        public override Task<string> GetLatestVersionAsync(PypiFeed feed, UnifiedPackageId packageId, bool stable)
        {
            return feed.GetLatestPackageVersionAsync(packageId.Name);
        }

        public override UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier)
        {
            // The identifier is split on '/': "requests/2.31.0" gives name "requests" and version
            // "2.31.0", a bare "requests" gives a null version, and three or more segments return
            // null. Only the version part is URL-unescaped.
            var split = urlPackageVersionIdentifier.Split('/');
            if (split.Length < 1 || split.Length > 2)
                return null;

            return new UnifiedPackageId
            {
                Name = split[0],
                Version = split.Length > 1 ? Uri.UnescapeDataString(split[1]) : null
            };
        }

        public override object ParseVersion(string versionText)
        {
            // Version text becomes a PypiVersion, the same type GetPackageAsync uses as the
            // release key.
            return PypiVersion.Parse(versionText);
        }
    }
}

/*
 * Adapts NuGet-style feeds (native NuGet, Chocolatey gallery and PowerShell module feed types) to
 * the unified package-browsing pages. It builds browse-page data, runs searches, parses
 * "name/version" URL identifiers, assembles package detail models, looks up latest versions and
 * reads repackaging history from the stored package archive. The two detail builders follow the
 * same sequence: fetch extended info and a symbols flag, render release notes according to feed
 * type, optionally add a repository table, then fill a UnifiedPackageInfo with display data and
 * action URLs. The private helpers GetImageUrl and EnumerateInstallationInstructions are shared by
 * the search and detail paths, so a change there affects every page that lists or shows a package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex;
using Privobex.Feeds;
using Privobex.IO;
using Privobex.ProGet;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V2;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.ProGet.WebApplication.Pages.NuGet.Feeds;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds
{
    /// <summary>
    /// Each override receives an already-resolved NuGetFeed, and the feed's FeedType (Native,
    /// Gallery, Module) selects the formats, tabs and tag handling used below.
    /// </summary>
    internal sealed class NuGetFeedDataFactory : UnifiedFeedDataFactory<NuGetFeed>
    {
        /// <summary>
        /// The endpoint shown on the browse page is the feed's base URL, with "v3/index.json"
        /// appended whenever the v3 API is enabled, whatever the feed type. The suffix is
        /// concatenated with no separator, so the base URL's own trailing character decides the
        /// join. For example, a base of ".../nuget/Feed/" becomes ".../nuget/Feed/v3/index.json".
        /// </summary>
        public override UnifiedBrowseFeedData GetBrowseData(NuGetFeed feed)
        {
            var searchUrl = feed.ProGetBaseUrl;
            if (feed.ApiV3Enabled)
                searchUrl += "v3/index.json";

            return new UnifiedBrowseFeedData(feed)
            {
                AddPackageUrl = AddPackagePage.BuildUrl(feed.FeedId),
                ApiEndpointUrl = searchUrl
            };
        }
        /// <summary>
        /// Searches through the v3 search call, starting at offset 0 and asking for at most count
        /// results, then maps each hit to a lightweight list entry that carries its detail-page
        /// link, icon and tags.
        /// </summary>
        public override async Task<GetPackagesResult> GetPackagesAsync(NuGetFeed feed, string searchTerm, int count)
        {
            var results = await feed.SearchV3Async(searchTerm, 0, count, true).ConfigureAwait(false);

            // Count echoes the requested count, not the number of packages actually returned.
            return new GetPackagesResult
            {
                Count = count,
                Packages = results.Select(p => new UnifiedPackageData
                {
                    Title = p.Id,
                    Description = AH.CoalesceString(p.Summary, p.Description.Length > 300 ? p.Description.Substring(0, 297) + "..." : p.Description, p.Title),
                    DetailsUrl = PackageOverviewPage.BuildUrl(feed, null, p.Id, p.Version.ToString()),
                    Local = !p.Remote,
                    ImageUrl = GetImageUrl(feed, p),
                    Tags = feed.FeedType == ProGetFeedType.Module ? null : p.Tags,
                    Version = p.Version.UniquePart
                })
            };
        }
        /// <summary>
        /// Splits on '/'. "Foo/1.2.3" gives Name "Foo" with a version parsed from "1.2.3", "Foo"
        /// alone gives a null Version, and "a/b/c" has three parts and throws FormatException.
        /// </summary>
        public override UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier)
        {
            var arr = urlPackageVersionIdentifier.Split('/');

            if (arr.Length < 1 || arr.Length > 2)
                throw new FormatException("Package name and version is invalid.");

            return new UnifiedPackageId
            {
                Name = arr[0],
                Version = (arr.Length > 1) ? SemanticVersion2.FromUri(arr[1]) : null
            };
        }
        /// <summary>
        /// Loads every version of the package, picks the one that was asked for, and builds the
        /// full detail model, including version-wide data such as latest versions, the
        /// other-versions list and statistics.
        /// </summary>
        public override async Task<UnifiedPackageInfo> GetPackageAsync(NuGetFeed feed, UnifiedPackageId packageId)
        {
            var selectedVersion = NuGetVersion.Parse(packageId.Version);
            string apiUrl = feed.ProGetBaseUrl;
            // Unlike GetBrowseData, only Native feeds get the v3 index suffix here. Gallery and
            // Module install commands therefore receive the bare base URL.
            if (feed.FeedType == ProGetFeedType.Native && feed.ApiV3Enabled)
                apiUrl += "v3/index.json";

            // Materialized into a list because it is enumerated several times below: to select the
            // package, to compute the version maxima, to build OtherVersions and to take the
            // count.
            var allPackages = (await feed.GetPackageV3Async(packageId.Name).ConfigureAwait(false)).ToList();
            // If no entry matches the requested version, the last entry in the returned sequence
            // is used instead. An empty sequence leaves package null and leads to the exception
            // below.
            var package = allPackages.FirstOrDefault(p => p.Version == selectedVersion) ?? allPackages.LastOrDefault();
            // A lazy projection over the list; it is enumerated twice, once for LatestVersion and
            // once for AbsoluteLatestVersion.
            var allVersions = allPackages.Select(p => p.Version);
            if (package == null)
                throw new InvalidOperationException("Package could not be found.");

            var extraData = await feed.GetExtendedPackageInfoAsync(package.Id, package.Version);
            // The symbols flag is true when any database row for this feed, name and requested
            // version text has Symbols_Indicator set to true. The lookup is keyed by
            // packageId.Version, not by the version of the package that was selected.
            bool hasSymbols = (await new DB.Context().NuGetPackagesV2_GetPackageAsync(feed.FeedId, packageId.Name, packageId.Version)).Any(p => p.Symbols_Indicator == true);

            var feedName = feed.FeedName;

            var feedType = feed.FeedType;

            // Every segment is percent-escaped. For example, feed "My Feed", id "Foo" and version
            // "1.0.0" give "/nuget/My%20Feed/package/Foo/1.0.0".
            var downloadUrl = $"/nuget/{Uri.EscapeDataString(feedName)}/package/{Uri.EscapeDataString(packageId.Name)}/{Uri.EscapeDataString(packageId.Version)}";

            FormattedText releaseNotes;
            // Gallery release notes are passed through unchanged as Markdown. The other feed types
            // get one HTML paragraph per non-blank line.
            if (feedType == ProGetFeedType.Gallery)
            {
                releaseNotes = new FormattedText {
                    Text = extraData?.ReleaseNotes ?? string.Empty,
                    Format = TextFormat.Markdown
                };
            }
            else
            {
                // Splits on LF or CRLF, drops lines that are whitespace only, and trims the rest.
                // For example, "Fixed A\r\n\r\n  Added B " yields ["Fixed A", "Added B"], which
                // becomes a div holding two p elements.
                var parsedReleaseNotes = Regex.Split(extraData?.ReleaseNotes ?? string.Empty, @"\r?\n")
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n.Trim())
                    .ToList();
                string releaseNoteHtml;
                if (parsedReleaseNotes.Count > 0)
                    releaseNoteHtml = new Div(parsedReleaseNotes.Select(n => new P(n))).ToString();
                else
                    releaseNoteHtml = "<p><em>This package has no release notes.</em></p>";

                releaseNotes = new FormattedText
                {
                    Text = releaseNoteHtml,
                    Format = TextFormat.Html
                };
            }

            var additionalInfo = new List<TitledText>
            {
                new TitledText { Title = "Authors", Text = new FormattedText { Format = TextFormat.PlainText, Text = string.Join(", ", package.Authors) } },
                new TitledText { Title = "Release Notes", Text = releaseNotes }
            };

            // The repository section appears only when extended info exists and has repository
            // data. Each row is hidden when its value is null or empty, and the URL row links to
            // itself with the URL as its text.
            if (extraData?.Repository != null)
            {
                additionalInfo.Add(
                    new TitledText
                    {
                        Title = "Repository Information",
                        Text = new FormattedText
                        {
                            Format = TextFormat.Html,
                            Text = new StyledTable
                            {
                                Rows =
                                { 
                                    new StyledTableRow(new B("Type"), extraData.Repository.Type) { Visible = !string.IsNullOrEmpty(extraData.Repository.Type) },
                                    new StyledTableRow(new B("URL"), new A(extraData.Repository.Url, extraData.Repository.Url)) { Visible = !string.IsNullOrEmpty(extraData.Repository.Url) },
                                    new StyledTableRow(new B("Branch"), extraData.Repository.Branch) { Visible = !string.IsNullOrEmpty(extraData.Repository.Branch) },
                                    new StyledTableRow(new B("Commit"), extraData.Repository.Commit) { Visible = !string.IsNullOrEmpty(extraData.Repository.Commit) }
                                }
                            }.ToString()
                        }
                    }
                );
            }

            // A license expression value takes precedence over a license URL. When both are null,
            // Licenses is null rather than an empty array.
            string license = package.LicenseValue ?? package.LicenseUrl;
            // The title is the package title (falling back to the id) followed by a space and the
            // original version text. LatestVersion is the highest non-prerelease version and
            // AbsoluteLatestVersion the highest of all. In OtherVersions, the selected version
            // gets a null ViewPackageUrl so it does not link to itself. StatisticsUrl receives the
            // total number of versions. UnlistUrl passes the opposite of Listed, so the same link
            // toggles the state, and ListOrUnlist supplies the matching label.
            var model = new UnifiedPackageInfo
            {
                Id = package.Id,
                Name = package.Id,
                Title = AH.CoalesceString(package.Title, package.Id) + " " + package.Version.OriginalUniquePart,
                Version = package.Version,
                LatestVersion = allVersions.Where(v => !v.IsPrerelease).Max(),
                AbsoluteLatestVersion = allVersions.Max(),
                PackageIdentifier = package,
                Description = new FormattedText
                {
                    Text = AH.CoalesceString(package.Description, package.Summary),
                    Format = feedType == ProGetFeedType.Gallery ? TextFormat.Markdown : TextFormat.PlainText
                },
                DownloadCount = package.Downloads,
                LastUpdatedDate = package.Published,
                ImageUrl = GetImageUrl(feed, package),
                ProjectUrl = package.ProjectUrl,
                Licenses = license != null ? new[] { license } : null,
                Local = !package.Remote,
                Cached = package.Cached,
                HasSymbols = hasSymbols,
                InstallationInstructions = EnumerateInstallationInstructions(apiUrl, feedType, feedName, packageId.Name, packageId.Version),
                Tags = feed.FeedType == ProGetFeedType.Module ? null : package.Tags.Select(t => new Link { Text = t }),
                SHA1Hash = package.GetPackageHash(PackageHashAlgorithm.SHA1),
                ViewSymbolsUrl = xOldPackageSymbolsPage.BuildUrl(feed.FeedId, packageId.Name, packageId.Version),
                DependencyGroups = package.DependencyGroups.Select(
                   g => new DependencyGroup
                   {
                       Title = g.TargetFramework,
                       Dependencies = g.Dependencies.Select(
                           d => new Dependency
                           {
                               Version = d.Range.ToString(),
                               Link = new Link
                               {
                                   Text = d.Id,
                                   Href = xOldPackageVersionPage.BuildNuGetUrl(feedName, d.Id)
                               }
                           }
                        )
                   }
                ),
                OtherVersions = allPackages.Select(v => new UnifiedPackageVersion
                {
                    VersionNumber = v.Version.OriginalUniquePart,
                    ViewPackageUrl = (v.Version == selectedVersion ? null : xOldPackageVersionPage.BuildNuGetUrl(feedName, packageId.Name, v.Version.OriginalUniquePart)),
                    DownloadCount = v.Downloads
                }),
                AdditionalInformation = additionalInfo,
                RepackageUrl = RepackageNuGetPackagePage.BuildUrl(feed.FeedId, package.Id, package.Version.ToString()),
                DeleteUrl = DeletePackagePage.BuildUrl(feed.FeedId, packageId.Name, packageId.Version),
                DownloadUrl = downloadUrl,
                DownloadWithSymbolsUrl = downloadUrl + "?includeSymbols=y",
                PullUrl = PullFromRepositoryPage.BuildUrl(feed.FeedId, packageId.Name, package.Version.OriginalString),
                StatisticsUrl = xOldPackageVersionStatisticsPage.BuildUrl(feed.FeedId, packageId.Name, packageId.Version, allPackages.Count),
                UnlistUrl = SetPackageListedStatusPage.BuildUrl(feed.FeedId, packageId.Name, packageId.Version, !package.Listed),
                ListOrUnlist = package.Listed ? "Unlist" : "List"
            };

            return model;
        }

        /// <summary>
        /// Builds the same detail model from a single already-loaded package, without fetching its
        /// sibling versions. For that reason LatestVersion, AbsoluteLatestVersion, OtherVersions
        /// and StatisticsUrl are left unset, and edits to the shared steps in GetPackageAsync need
        /// to be repeated here.
        /// </summary>
        public static async Task<UnifiedPackageInfo> GetUnifiedPackageInfoAsync(NuGetFeed feed, NuGetPackageV3 package)
        {
            // The identifier comes from the package itself, so the symbols lookup, download URL
            // and action URLs all use the package's own id and version string.
            var packageId = new UnifiedPackageId { Name = package.Id, Version = package.Version.ToString() };

            var selectedVersion = NuGetVersion.Parse(packageId.Version);
            string apiUrl = feed.ProGetBaseUrl;
            // Same rule as GetPackageAsync: only Native feeds with v3 enabled advertise the
            // service index in their install commands.
            if (feed.FeedType == ProGetFeedType.Native && feed.ApiV3Enabled)
                apiUrl += "v3/index.json";
            var extraData = await feed.GetExtendedPackageInfoAsync(package.Id, package.Version);
            // True only when a database row for this exact id and version has Symbols_Indicator
            // set to true.
            bool hasSymbols = (await new DB.Context().NuGetPackagesV2_GetPackageAsync(feed.FeedId, packageId.Name, packageId.Version)).Any(p => p.Symbols_Indicator == true);

            var feedName = feed.FeedName;

            var feedType = feed.FeedType;

            var downloadUrl = $"/nuget/{Uri.EscapeDataString(feedName)}/package/{Uri.EscapeDataString(packageId.Name)}/{Uri.EscapeDataString(packageId.Version)}";

            FormattedText releaseNotes;
            // Release notes use the same per-feed-type rendering as GetPackageAsync: raw Markdown
            // for Gallery, one paragraph per line otherwise.
            if (feedType == ProGetFeedType.Gallery)
            {
                releaseNotes = new FormattedText
                {
                    Text = extraData?.ReleaseNotes ?? string.Empty,
                    Format = TextFormat.Markdown
                };
            }
            else
            {
                var parsedReleaseNotes = Regex.Split(extraData?.ReleaseNotes ?? string.Empty, @"\r?\n")
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n.Trim())
                    .ToList();
                string releaseNoteHtml;
                if (parsedReleaseNotes.Count > 0)
                    releaseNoteHtml = new Div(parsedReleaseNotes.Select(n => new P(n))).ToString();
                else
                    releaseNoteHtml = "<p><em>This package has no release notes.</em></p>";

                releaseNotes = new FormattedText
                {
                    Text = releaseNoteHtml,
                    Format = TextFormat.Html
                };
            }

            var additionalInfo = new List<TitledText>
            {
                new TitledText { Title = "Authors", Text = new FormattedText { Format = TextFormat.PlainText, Text = string.Join(", ", package.Authors) } },
                new TitledText { Title = "Release Notes", Text = releaseNotes }
            };

            // Repository rows with empty values are hidden, exactly as in the per-request path.
            if (extraData?.Repository != null)
            {
                additionalInfo.Add(
                    new TitledText
                    {
                        Title = "Repository Information",
                        Text = new FormattedText
                        {
                            Format = TextFormat.Html,
                            Text = new StyledTable
                            {
                                Rows =
                                { 
                                    new StyledTableRow(new B("Type"), extraData.Repository.Type) { Visible = !string.IsNullOrEmpty(extraData.Repository.Type) },
                                    new StyledTableRow(new B("URL"), new A(extraData.Repository.Url, extraData.Repository.Url)) { Visible = !string.IsNullOrEmpty(extraData.Repository.Url) },
                                    new StyledTableRow(new B("Branch"), extraData.Repository.Branch) { Visible = !string.IsNullOrEmpty(extraData.Repository.Branch) },
                                    new StyledTableRow(new B("Commit"), extraData.Repository.Commit) { Visible = !string.IsNullOrEmpty(extraData.Repository.Commit) }
                                }
                            }.ToString()
                        }
                    }
                );
            }

            // A license expression value wins over a license URL, and both being null leaves
            // Licenses null.
            string license = package.LicenseValue ?? package.LicenseUrl;
            var model = new UnifiedPackageInfo
            {
                Id = package.Id,
                Name = package.Id,
                Title = AH.CoalesceString(package.Title, package.Id) + " " + package.Version.OriginalUniquePart,
                Version = package.Version,
                PackageIdentifier = package,
                Description = new FormattedText
                {
                    Text = AH.CoalesceString(package.Description, package.Summary),
                    Format = feedType == ProGetFeedType.Gallery ? TextFormat.Markdown : TextFormat.PlainText
                },
                DownloadCount = package.Downloads,
                LastUpdatedDate = package.Published,
                ImageUrl = GetImageUrl(feed, package),
                ProjectUrl = package.ProjectUrl,
                Licenses = license != null ? new[] { license } : null,
                Local = !package.Remote,
                Cached = package.Cached,
                HasSymbols = hasSymbols,
                InstallationInstructions = EnumerateInstallationInstructions(apiUrl, feedType, feedName, packageId.Name, packageId.Version),
                Tags = feed.FeedType == ProGetFeedType.Module ? null : package.Tags.Select(t => new Link { Text = t }),
                SHA1Hash = package.GetPackageHash(PackageHashAlgorithm.SHA1),
                ViewSymbolsUrl = xOldPackageSymbolsPage.BuildUrl(feed.FeedId, packageId.Name, packageId.Version),
                DependencyGroups = package.DependencyGroups.Select(
                   g => new DependencyGroup
                   {
                       Title = g.TargetFramework,
                       Dependencies = g.Dependencies.Select(
                           d => new Dependency
                           {
                               Version = d.Range.ToString(),
                               Link = new Link
                               {
                                   Text = d.Id,
                                   Href = xOldPackageVersionPage.BuildNuGetUrl(feedName, d.Id)
                               }
                           }
                        )
                   }
                ),
                AdditionalInformation = additionalInfo,
                RepackageUrl = RepackageNuGetPackagePage.BuildUrl(feed.FeedId, package.Id, package.Version.ToString()),
                DeleteUrl = DeletePackagePage.BuildUrl(feed.FeedId, packageId.Name, packageId.Version),
                DownloadUrl = downloadUrl,
                DownloadWithSymbolsUrl = downloadUrl + "?includeSymbols=y",
                PullUrl = PullFromRepositoryPage.BuildUrl(feed.FeedId, packageId.Name, package.Version.OriginalString),
                UnlistUrl = SetPackageListedStatusPage.BuildUrl(feed.FeedId, packageId.Name, packageId.Version, !package.Listed),
                ListOrUnlist = package.Listed ? "Unlist" : "List"
            };

            return model;
        }
        /// <summary>
        /// Asks the feed's find-by-id query for the first package matching the "IsLatestVersion"
        /// filter when stable is requested, or the "IsAbsoluteLatestVersion" filter otherwise. It
        /// returns that package's original version text, or null when nothing matches or the
        /// package has no version.
        /// </summary>
        public override async Task<string> GetLatestVersionAsync(NuGetFeed feed, UnifiedPackageId packageId, bool stable)
        {
            var results = await feed.FindPackagesByIdAsync(
                new NuGetQueryOptions { Filter = stable ? "IsLatestVersion" : "IsAbsoluteLatestVersion" },
                packageId.Name
            ).ConfigureAwait(false);

            var package = results.FirstOrDefault();
            if (package == null)
                return null;

            return package.Version?.OriginalUniquePart;
        }
        /// <summary>
        /// Reads repackaging history stored inside the package file itself, as a JSON entry in the
        /// zip archive. It returns null when the package file is absent or the archive has no such
        /// entry.
        /// </summary>
        public override async Task<UnifiedPackageHistory> GetHistoryAsync(NuGetFeed feed, UnifiedPackageId packageId)
        {
            const string repackageHistoryEntryName = ".progetRepackageHistory.json";

            // The group part of the identifier is null, and the feed maps the name and version to
            // its package-store identifier before the store is opened.
            var packageStorePackageId = feed.TransformPackageStoreId(new PackageStorePackageId(null, packageId.Name, packageId.Version));
            JArray historyParsed;
            using (var stream = await feed.PackageStore.OpenPackageAsync(packageStorePackageId).ConfigureAwait(false))
            {
                if (stream == null)
                    return null;

                // leaveOpen is true, so disposing the archive leaves the package stream open; the
                // outer using block is responsible for closing it.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
                using (var repackageHistoryStream = zip.GetEntry(repackageHistoryEntryName)?.Open())
                {
                    if (repackageHistoryStream == null)
                        return null;

                    var parsedJson = await JToken.ReadFromAsync(new Newtonsoft.Json.JsonTextReader(new StreamReader(new UndisposableStream(repackageHistoryStream), PrivobexLib.UTF8Encoding)));
                    // If the JSON root is not an array, historyParsed becomes null and is passed
                    // on as null.
                    historyParsed = parsedJson as JArray;
                }
            }

            return UniversalFeedDataFactory.FormatHistory(
                historyParsed,
                idVersion => {
                    // History entries name packages as "id:version", split only at the first
                    // colon. For example, "Foo:1.0:x" gives id "Foo" and version "1.0:x", while a
                    // value with no colon produces no link.
                    var splitId = idVersion.Split(new char[] { ':' }, 2);
                    if (splitId.Length != 2)
                        return null;

                    var id = splitId[0];
                    var version = splitId[1];

                    return new A(xOldPackageVersionPage.BuildNuGetUrl(feed.FeedName, id, version), version);
                }
            );
        }

        /// <summary>
        /// Picks the icon URL for a package. proxyIcon is true only for remote packages that are
        /// not cached. The feed's own icon endpoint is used when the feed proxies all icons, or
        /// when the package is local or cached and has an embedded icon. Otherwise the package's
        /// IconUrl is used, falling back to the bundled NuGet icon.
        /// </summary>
        private static string GetImageUrl(NuGetFeed feed, NuGetPackageV3 p)
        {
            bool proxyIcon = !p.Cached && p.Remote;
            if (feed.ProxyIcons || (!proxyIcon && !string.IsNullOrEmpty(p.Icon)))
            {
                // Builds the feed-relative icon endpoint URL, for example RelativeFeedApiUrl +
                // "icon/Foo/1.0.0", with the id and version URI-escaped.
                return feed.RelativeFeedApiUrl + "icon/" + Uri.EscapeUriString(p.Id) + "/" + Uri.EscapeUriString(p.Version.UniquePart);
            }
            else
            {
                return AH.CoalesceString(p.IconUrl, "/resources/images/icons/package-nuget.svg");
            }
        }
        /// <summary>
        /// An iterator, so nothing here runs until the caller enumerates the result. The shared
        /// argument string is "Foo -Version 1.0.0 -Source url" for Native and Module feeds and "Foo
        /// --version 1.0.0 --source url" for Gallery feeds. Native feeds yield three tabs, Gallery
        /// feeds one and Module feeds two; any other feed type yields none.
        /// </summary>
        private static IEnumerable<InstallationInstructions> EnumerateInstallationInstructions(string url, ProGetFeedType feedType, string feedName, string packageId, string packageVersion)
        {
            var args = new StringBuilder();
            args.Append(packageId);
            args.Append(' ');
            if (feedType == ProGetFeedType.Gallery)
                args.Append("--version ");
            else
                args.Append("-Version ");
            args.Append(packageVersion);
            args.Append(' ');
            if (feedType == ProGetFeedType.Gallery)
                args.Append("--source ");
            else
                args.Append("-Source ");
            args.Append(url);
            // Native NuGet clients are pointed at the v3 service index when the feed serves it;
            // the caller passes that URL in. Chocolatey gets the bare base URL.

            if (feedType == ProGetFeedType.Native)
            {
                yield return new InstallationInstructions
                {
                    TabTitle = "Nuget.exe Client",
                    Caption = "To install " + packageId + " from the command line, run the following command:",
                    CommandText = new FormattedText { Text = "nuget install " + args.ToString() }
                };

                yield return new InstallationInstructions
                {
                    TabTitle = "Package Manager Console",
                    Caption = "To install " + packageId + " from the Package Manager Console within Visual Studio, run the following command:",
                    CommandText = new FormattedText { Text = "Install-Package " + args.ToString() }
                };

                // The PackageReference snippet uses the raw id and version text rather than the
                // command-line argument string.
                yield return new InstallationInstructions
                {
                    TabTitle = "PackageReference",
                    Caption = " For projects that support PackageReference, copy this XML node into the project file to reference the package.",
                    CommandText = new FormattedText { Text = @"<PackageReference Include=""" + packageId + @""" Version=""" + packageVersion + @""" />" }
                };
            }
            else if (feedType == ProGetFeedType.Gallery)
            {
                yield return new InstallationInstructions
                {
                    TabTitle = "Chocolatey Client",
                    Caption = "To install " + packageId + " from the command line, run the following command:",
                    CommandText = new FormattedText { Text = "choco install " + args.ToString() }
                };
            }
            else if (feedType == ProGetFeedType.Module)
            {
                // Module commands do not use the shared argument string; they quote the id,
                // version and repository name individually and assume the feed is registered under
                // its feed name.
                yield return new InstallationInstructions
                {
                    TabTitle = "Module",
                    Caption = "To install " + packageId + " from PowerShell, run the following command after registering this feed as a PowerShell repository (see the Repository tab):",
                    CommandText = new FormattedText { Text = "Install-Module -Name \"" + packageId + @""" -RequiredVersion """ + packageVersion + @""" -Repository """ + feedName + "\"" }
                };

                // Registers the feed under its own name, which is the repository name the Module
                // install command above refers to. Module feeds never get the v3 suffix, so url is
                // the bare base URL.
                yield return new InstallationInstructions
                {
                    TabTitle = "Repository",
                    Caption = "To register the " + feedName + " feed with PowerShell as a repository, run the following command:",
                    CommandText = new FormattedText { Text = "Register-PSRepository -Name \"" + feedName + @""" -SourceLocation """ + url + "\"" }
                };
            }
        }
        /// <summary>
        /// Returns the parsed NuGetVersion boxed as object, so callers can compare versions without
        /// knowing this is a NuGet feed.
        /// </summary>
        public override object ParseVersion(string versionText) => NuGetVersion.Parse(versionText);
    }
}

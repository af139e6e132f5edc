/*
 * Adapts universal feeds to the unified package-browsing pages. ParsePackageIdentifier turns a URL
 * path into a group, name and optional version, and GetPackageAsync, GetLatestVersionAsync and
 * GetHistoryAsync look packages up from that identifier. GetPackagesAsync maps a search result or
 * the popular list into summary rows. GetPackageAsync gathers one version and all its sibling
 * versions, then derives every URL, the install commands and the virtual-content tables from the
 * same escaped group, name and version, so those pieces stay consistent with each other.
 * FormatHistory turns the exported repackage history into a table, and GetHistoryAsync supplies it
 * with a link builder for the feed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Newtonsoft.Json.Linq;

#nullable enable

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds
{
    /// <summary>
    /// Feed-specific implementation for universal feeds; stateless, so every method works only from
    /// the feed and identifiers passed in.
    /// </summary>
    internal sealed class UniversalFeedDataFactory : UnifiedFeedDataFactory<UniversalFeed>
    {
        /// <summary>
        /// The browse page gets an add-package link that is keyed by the feed id.
        /// </summary>
        public override UnifiedBrowseFeedData GetBrowseData(UniversalFeed feed)
        {
            return new(feed) { AddPackageUrl = Pages.Universal.Packages.AddPackagePage.BuildUrl(feed.FeedId) };
        }
        /// <summary>
        /// An empty or null search term asks the feed for popular packages limited to count. A
        /// search returns an unbounded set, so the Take at the end is what caps both paths to count
        /// rows.
        /// </summary>
        public override async Task<GetPackagesResult> GetPackagesAsync(UniversalFeed feed, string searchTerm, int count)
        {
            var packages = string.IsNullOrEmpty(searchTerm) ? await feed.GetPopularPackagesAsync(count) : await feed.SearchPackagesAsync(searchTerm);
            // The projection is lazy and runs only when ToList materializes the capped sequence,
            // so only the taken packages are mapped. Group is escaped with EscapeUriString, which
            // keeps slashes, so a nested group stays a path; e.g. group "a/b", name "pkg", latest
            // 1.0.0 gives the API url plus "icons/a/b/pkg/1.0.0".
            var mapped = packages.Select(
                p => new UnifiedPackageData
                {
                    Title = AH.CoalesceString(p.Title, AH.ConcatNE(p.Group, "/") + p.Name),
                    Description = p.Description,
                    DescriptionTextFormat = TextFormat.Markdown,
                    Local = p.IsLocal,
                    Virtual = p.IsVirtual,
                    ImageUrl = feed.RelativeFeedApiUrl + "icons/" + (!string.IsNullOrEmpty(p.Group) ? Uri.EscapeUriString(p.Group) + '/' : "") + Uri.EscapeUriString(p.Name) + "/" + Uri.EscapeUriString(p.LatestVersion.ToString()),
                    Version = p.LatestVersion.ToString(),
                    DetailsUrl = PackageOverviewPage.BuildUrl(feed, p.Group, p.Name, p.LatestVersion.ToString()),
                    Tags = p.Tags
                }
            );
            return new() { Packages = mapped.Take(count).ToList() };
        }
        public override UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier)
        {
            // Leading and trailing slashes are trimmed and each segment is unescaped separately,
            // so escaped slashes inside a segment do not create extra tokens.
            var tokens = urlPackageVersionIdentifier.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();

            if (tokens.Length < 1)
                throw new ArgumentException("Invalid URL format.");

            string name;
            var group = string.Empty;

            string? version = null;
            // A single segment is a bare name with no group and a null version.
            if (tokens.Length == 1)
            {
                name = tokens[0];
            }
            else
            {
                // With two or more segments the last one is converted from its URL form and tested
                // as a version to decide whether the path ends in a version.
                version = SemanticVersion2.FromUri(tokens[tokens.Length - 1]);

                // When the last segment is not a version, the whole path is group plus name and
                // the version is an empty string rather than null. For example, "grp/sub/pkg"
                // gives group "grp/sub" and name "pkg".
                if (UniversalPackageVersion.TryParse(version) == null)
                {
                    version = string.Empty;
                    name = tokens[tokens.Length - 1];
                    group = string.Join("/", tokens.Take(tokens.Length - 1));
                }
                else
                {
                    // When the last segment is a version, the one before it is the name and
                    // anything earlier is the group. For example, "grp/sub/pkg/1.2.3" gives group
                    // "grp/sub", name "pkg" and version "1.2.3", while "pkg/1.2.3" leaves the
                    // group empty.
                    name = tokens[tokens.Length - 2];
                    if (tokens.Length > 2)
                        group = string.Join("/", tokens.Take(tokens.Length - 2));
                }
            }

            return new() { Group = group, Name = name, Version = version };
        }
        /// <summary>
        /// Returns null when the requested version does not exist; otherwise all versions of the
        /// package are also loaded for the latest-version fields, the other-versions list and the
        /// statistics link.
        /// </summary>
        public override async Task<UnifiedPackageInfo?> GetPackageAsync(UniversalFeed feed, UnifiedPackageId packageId)
        {
            var package = await feed.TryGetPackageVersionAsync(packageId.Group, packageId.Name, UniversalPackageVersion.Parse(packageId.Version), true);
            if (package == null)
                return null;
            var versions = await feed.GetPackageVersionsAsync(package.Group, package.Name);
            // An empty group adds no path segment. Otherwise the group keeps its slashes through
            // EscapeUriString, while name and version go through EscapeDataString, which does
            // escape a slash, so each stays a single segment.
            var groupSlash = package.Group.Length == 0 ? string.Empty : Uri.EscapeUriString(package.Group) + '/';
            var imageUrl = feed.RelativeFeedApiUrl + "icons/" + groupSlash + Uri.EscapeDataString(package.Name) + "/" + Uri.EscapeDataString(package.Version.ToUniqueString());
            var downloadUrl = feed.RelativeFeedApiUrl + "download/" + groupSlash + Uri.EscapeDataString(package.Name) + "/" + Uri.EscapeDataString(package.Version.ToUniqueString());
            // Only virtual packages get a download-vpack URL; its being non-null is also what
            // hides the file browser below.
            var downloadMetadataUrl = package.IsVirtual ? (feed.RelativeFeedApiUrl + "download-vpack/" + groupSlash + Uri.EscapeDataString(package.Name) + "/" + Uri.EscapeDataString(package.Version.ToUniqueString())) : null;
            var qualifiedPackageName = package.Group.Length == 0 ? package.Name : package.Group + "/" + package.Name;
            var qualifiedPackageNameAndVersion = qualifiedPackageName + " " + package.Version;
            // A name containing a space is quoted so the generated shell commands pass it as one
            // argument.
            var qualifiedPackageNameQuoted = qualifiedPackageName.Contains(" ") ? ("\"" + qualifiedPackageName + "\"") : qualifiedPackageName;

            var additionalInformation = new List<TitledText>();
            // Virtual packages are read through UniversalPackageMetadata to show their contents
            // and meta contents as two extra HTML tables.
            if (package.IsVirtual)
            {
                var metadata = (UniversalPackageMetadata)package;
                additionalInformation.Add(
                    new()
                    {
                        Title = "Contents",
                        Text = GetVirtualPackageContentsHtml(metadata.Contents)
                    }
                );
                additionalInformation.Add(
                    new()
                    {
                        Title = "Meta Contents",
                        Text = GetVirtualPackageContentsHtml(metadata.Metacontents)
                    }
                );
            }

            // Id is group/name, or just the name with no group. LatestVersion takes the highest
            // version whose prerelease label is null or empty, while AbsoluteLatestVersion
            // includes prereleases. Other versions are listed newest first, and the version being
            // shown gets no view link.
            return new()
            {
                Id = (package.Group.Length == 0 ? string.Empty : package.Group + "/") + package.Name,
                Name = package.Name,
                Group = package.Group,
                Title = string.IsNullOrEmpty(package.Title) ? qualifiedPackageNameAndVersion : (package.Title + " " + package.Version),
                Version = package.Version,
                LatestVersion = versions.Select(p => p.Version).Where(p => string.IsNullOrEmpty(p.Prerelease)).Max(),
                AbsoluteLatestVersion = versions.Select(p => p.Version).Max(),
                Cached = package.IsCached,
                Local = package.IsLocal,
                Virtual = package.IsVirtual,
                Description = new() { Text = package.Description, Format = TextFormat.Markdown },
                LastUpdatedDate = package.PublishedDate,
                DownloadCount = package.DownloadCount,
                SHA1Hash = package.Hash,
                ImageUrl = imageUrl,
                DownloadUrl = downloadUrl,
                DownloadMetadataUrl = downloadMetadataUrl,
                HideFileBrowser = downloadMetadataUrl != null,
                HideVulnerabilityList = true,
                PullUrl = package.IsLocal ? null : Pages.Universal.Packages.PullUniversalPackagePage.BuildUrl(feed.FeedId, package.Group, package.Name, package.Version.ToString()),
                RepackageUrl = Pages.Universal.Packages.RepackageUniversalPackagePage.BuildUrl(feed.FeedId, package.Group, package.Name, package.Version.ToString()),
                DeleteUrl = Pages.Universal.Packages.DeletePackagePage.BuildUrl(feed.FeedId, package.Group, package.Name, package.Version.ToString()),
                StatisticsUrl = Pages.Packages.xOldPackageVersionStatisticsPage.BuildUrl(feed.FeedId, package.Name, package.Version.ToString(), versions.Count),
                OtherVersions = versions.OrderByDescending(v => v.Version).Select(
                    v =>
                        new UnifiedPackageVersion
                        {
                            VersionNumber = v.Version.ToString(),
                            ViewPackageUrl = v.Version != package.Version ? Pages.Packages.xOldPackageVersionPage.BuildUniversalUrl(feed.FeedName, package.Group, package.Name, v.Version.ToString()) : null,
                            DownloadCount = v.DownloadCount
                        }
                ),
                DependencyGroups = [
                    new DependencyGroup
                    {
                        // Dependencies are sorted by group, then name, and shown as one group. A
                        // dependency without a version gets no link and the text "any"; with a
                        // group its label is group/name.
                        Dependencies = package.Dependencies.OrderBy(d => d.PackageGroup).ThenBy(d => d.PackageName).Select(d => new { d, fullName = string.IsNullOrEmpty(d.PackageGroup) ? d.PackageName : (d.PackageGroup + "/" + d.PackageName) })
                            .Select(
                                v =>
                                new
                                {
                                    v,
                                    href = v.d.PackageVersion != null ? Pages.Packages.xOldPackageVersionPage.BuildUniversalUrl(feed.FeedName, v.d.PackageGroup, v.d.PackageName, v.d.PackageVersion.ToString()) : null
                                }
                            )
                            .Select(
                                a =>
                                new Dependency
                                {
                                    Link = new Link { Text = a.v.fullName, Href = a.href },
                                    Version = a.v.d.PackageVersion?.ToString() ?? "any"
                                }
                            )
                    }
                ],
                InstallationInstructions = GetInstructions(),
                Metadata = package.GetMetadata(),
                AdditionalInformation = additionalInformation
            };

            // Renders virtual content entries as an HTML table with four header columns: type,
            // virtual path, source and an unlabeled detail column.
            FormattedText GetVirtualPackageContentsHtml(IEnumerable<VirtualPackageContent> contents)
            {
                return new()
                {
                    Format = TextFormat.Html,
                    Text = new StyledTable(
                        new StyledTableHeaderRow("Type", "Virtual Path", "Source", ""),
                        contents.Select(c => GetVirtualPackageContentRow(c))
                    ).ToString()
                };
            }

            // Builds one table row per content entry. Every branch normalizes the virtual path to
            // exactly one leading slash.
            StyledTableRow GetVirtualPackageContentRow(VirtualPackageContent content)
            {
                // An invalid entry puts its error message in a cell spanning the three columns
                // after "Error".
                if (!content.IsValid)
                {
                    return new StyledTableRow(
                        "Error",
                        new StyledTableCell(InfoBox.Error(content.ErrorMessage)) { ColumnSpan = 3 }
                    );
                }

                // A source with a URL wins over any file or package details, and its link spans
                // both the source and detail columns.
                if (!string.IsNullOrEmpty(content.Source.Url))
                {
                    return new StyledTableRow(
                        content.IsFile ? "File" : "Directory",
                        "/" + content.VirtualPath.TrimStart('/'),
                        new StyledTableCell(new A(content.Source.Url, "URL: " + content.Source.Url)) { ColumnSpan = 2 }
                    );
                }

                // Otherwise the source is treated as a file or a package. A file URL, if present,
                // is used for both the link text and the target. Failing that, the link points to
                // the referenced package version. The detail column shows the package path and
                // hash only when they are non-empty.
                var packageSource = content.Source as VirtualPackageSource;
                var fileSource = content.Source as VirtualFileSource;
                return new StyledTableRow(
                    content.IsFile ? "File" : "Package",
                    "/" + content.VirtualPath.TrimStart('/'),
                    new StyledTableCell(
                        new A
                        {
                            InnerText = fileSource?.Url ?? (AH.ConcatNE(packageSource?.Group, "/") + packageSource?.Name + " " + packageSource?.Version),
                            Href = fileSource?.Url ?? Pages.Packages.xOldPackageVersionPage.BuildUniversalUrl(feed.FeedName, packageSource?.Group, packageSource?.Name, packageSource?.Version)
                        }
                    ),
                    new StyledTableCell(
                        new Div(new B("Package Path:"), packageSource?.PackagePath) { Visible = !string.IsNullOrEmpty(packageSource?.PackagePath) },
                        new Div(new B("Hash:"), new Element("code", content.Source.Hash ?? string.Empty)) { Visible = !string.IsNullOrEmpty(content.Source.Hash) }
                    )
                );
            }

            // Iterator local function, so the instructions are produced only when the consumer
            // enumerates them, using the values captured above. The Romp tab appears only for
            // feeds whose type is Universal; the upack, cURL and PowerShell tabs always appear.
            // The server URL has its trailing slash trimmed so "--source" ends without one.
            IEnumerable<InstallationInstructions> GetInstructions()
            {
                if (feed.FeedType == ProGetFeedType.Universal)
                {
                    yield return new()
                    {
                        TabTitle = "Install with Romp",
                        Caption = "To install " + qualifiedPackageNameAndVersion + " from the romp command line executable, run the following command:",
                        CommandText = new() { Text = string.Format("romp install {0} --version={1} --source={2}", qualifiedPackageNameQuoted, package.Version, feed.ProGetBaseUrl.TrimEnd('/')) }
                    };
                }

                yield return new()
                {
                    TabTitle = "Install with upack Client",
                    Caption = "To install " + qualifiedPackageNameAndVersion + " from the upack.exe command line executable, run the following command:",
                    CommandText = new() { Text = string.Format("upack install {0} {1} --source={2} --target=<directory> --user=<user>:<password>", qualifiedPackageNameQuoted, package.Version, feed.ProGetBaseUrl.TrimEnd('/')) }
                };

                // The download URL already carries the escaped group path. Bracketed options and
                // the angle-bracket credentials are placeholders left for the reader to fill in.
                yield return new()
                {
                    TabTitle = "Download with cURL",
                    Caption = "To download " + qualifiedPackageNameAndVersion + " from cURL, run the following command:",
                    CommandText = new() { Text = string.Format("curl {0}[?contentOnly=[zip|tgz]] --output {1}.{2}.[zip|tgz] --user <user>:<password>", downloadUrl, package.Name, package.Version) }
                };

                // Doubled braces in the format string emit literal braces for the PowerShell
                // hashtable, and the header value is Basic followed by the base64 encoding of
                // "user:password".
                yield return new()
                {
                    TabTitle = "Download with PowerShell",
                    Caption = "To download " + qualifiedPackageNameAndVersion + " from PowerShell, run the following command:",
                    CommandText = new() { Text = string.Format("Invoke-WebRequest {0}[?contentOnly=[zip|tgz]] -Headers @{{\"AUTHORIZATION\"=\"Basic \" + [System.Convert]::ToBase64String([System.Text.Encoding]::UTF8.GetBytes(\"<user>:<password>\"))}} -OutFile {1}.{2}.[zip|tgz]", downloadUrl, package.Name, package.Version) }
                };
            }
        }
        /// <summary>
        /// A null group is looked up as an empty group. Returns null when the package is unknown.
        /// </summary>
        public override async Task<string?> GetLatestVersionAsync(UniversalFeed feed, UnifiedPackageId packageId, bool stable)
        {
            var package = await feed.TryGetPackageAsync(packageId.Group ?? string.Empty, packageId.Name);
            if (package == null)
                return null;

            if (stable)
            {
                // In stable mode only versions whose Prerelease is null count. DefaultIfEmpty
                // yields null when none exist, and the method then falls through to the package's
                // overall latest version.
                var version = package.Versions.Where(v => v.Prerelease == null).DefaultIfEmpty().Max();
                if (version != null)
                    return version.ToUniqueString();
            }

            return package.LatestVersion?.ToUniqueString();
        }
        public override async Task<UnifiedPackageHistory?> GetHistoryAsync(UniversalFeed feed, UnifiedPackageId packageId)
        {
            // An identifier whose version does not parse has no history, so the method returns
            // null before touching the feed.
            var version = UniversalPackageVersion.TryParse(packageId.Version);
            if (version == null)
                return null;

            var package = await feed.TryGetPackageVersionAsync(packageId.Group ?? string.Empty, packageId.Name, version, false);
            if (package == null)
                return null;

            // The history is read from the package's exported JSON under "repackageHistory". Each
            // entry id is parsed as a dependency string, and its version becomes both the link
            // text and the target version.
            var export = package.Export();

            return FormatHistory(export.Property("repackageHistory")?.Value as JArray, id =>
            {
                var dep = UniversalPackageDependency.Parse(id);
                return new A(Pages.Packages.xOldPackageVersionPage.BuildUniversalUrl(feed.FeedName, dep.PackageGroup, dep.PackageName, dep.PackageVersion.ToString()), dep.PackageVersion.ToString());
            });
        }
        /// <summary>
        /// Builds a five-column history table from the exported JSON array, using the caller's
        /// callback to turn each entry id into a version link. It returns null both for a missing
        /// array and when no entry yields a row, so callers can treat the two cases the same.
        /// </summary>
        internal static UnifiedPackageHistory? FormatHistory(JArray? repackageHistory, Func<string, A> getVersionLink)
        {
            if (repackageHistory != null)
            {
                var result = new UnifiedPackageHistory("Version", "By", "Tool", "Notes", "");
                foreach (JObject item in repackageHistory)
                {
                    // Any failure while reading an entry skips only that entry. Examples are the
                    // callback throwing on its id or a missing or unparseable date. The by, using
                    // and reason fields are optional and may be null.
                    try
                    {
                        var parsedVersion = getVersionLink(item.Value<string>("id")!);
                        var parsedDate = DateTimeOffset.Parse((string?)item.Property("date")?.Value!);
                        var by = (string?)item.Property("by")?.Value;
                        var tool = (string?)item.Property("using")?.Value;
                        var reason = (string?)item.Property("reason")?.Value;
                        var url = (string?)item.Property("url")?.Value;
                        // A non-empty url becomes a "More information" link; otherwise the last
                        // column is left empty.
                        var link = string.IsNullOrEmpty(url) ? null : new A(url, "More information");
                        result.Add(parsedDate, parsedVersion, by, tool, reason, link);
                    }
                    catch { }
                }
                if (result.Rows.Count > 0)
                    return result;
            }

            return null;
        }
        /// <summary>
        /// Returns the parsed universal version boxed as an object for callers that work with
        /// versions generically.
        /// </summary>
        public override object? ParseVersion(string versionText)
        {
            return UniversalPackageVersion.Parse(versionText);
        }
    }
}

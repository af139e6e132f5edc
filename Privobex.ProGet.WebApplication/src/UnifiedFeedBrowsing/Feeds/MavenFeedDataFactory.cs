/*
 * Adapts a Maven feed to the unified feed-browsing pages. It supplies browse data, lists
 * top-downloaded or searched artifacts, and turns slash-separated URL identifiers into group, name
 * and version. It then builds a detailed package view with files, versions, dependencies and
 * people. ParsePackageIdentifier produces the UnifiedPackageId that GetPackageAsync and
 * GetLatestVersionAsync consume. GetPackageAsync relies on GetPackageFilesAsync to pair each
 * stored file with its access policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.WebApplication.Pages.Maven.Artifacts;
using Privobex.ProGet.WebApplication.Pages.Packages;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds
{
    internal sealed class MavenFeedDataFactory : UnifiedFeedDataFactory<MavenFeed>
    {
        /// <summary>
        /// Besides the feed itself, the only extra browse data is the link to the page for adding
        /// an artifact to this feed.
        /// </summary>
        public override UnifiedBrowseFeedData GetBrowseData(MavenFeed feed)
        {
            return new UnifiedBrowseFeedData(feed)
            {
                AddPackageUrl = AddMavenArtifactPage.BuildUrl(feed.FeedId)
            };
        }
        /// <summary>
        /// Select is lazy, so Take(count) stops the projection, and the enumeration of the
        /// underlying artifacts, once count items have been built.
        /// </summary>
        public override async Task<GetPackagesResult> GetPackagesAsync(MavenFeed feed, string searchTerm, int count)
        {
            IEnumerable<MavenArtifact> packages;

            // A null or empty term lists top downloads instead of searching.
            if (string.IsNullOrEmpty(searchTerm))
            {
                packages = feed.EnumerateTopDownloads();
            }
            else
            {
                packages = await feed.SearchAsync(searchTerm);
            }

            var packageData = packages.Select(a => new UnifiedPackageData
            {
                Title = AH.CoalesceString(a.Name, a.ArtifactId),
                Description = a.Description,
                Local = a.IsLocal,
                Version = a.LatestVersion?.OriginalString,
                DetailsUrl = PackageOverviewPage.BuildUrl(feed, a.GroupId, a.ArtifactId, a.LatestVersion?.OriginalString)
            });

            return new GetPackagesResult
            {
                Packages = packageData.Take(count).ToList()
            };
        }

        /// <summary>
        /// Segments are unescaped after splitting, so an escaped slash stays inside its segment.
        /// For "org/apache/commons/commons-lang3/3.12.0" the group is "org.apache.commons", the
        /// name is "commons-lang3" and the version is "3.12.0". Fewer than two segments makes the
        /// index lookups throw.
        /// </summary>
        public override UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier)
        {
            var split = urlPackageVersionIdentifier.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => Uri.UnescapeDataString(p)).ToList();

            var group = string.Join(".", split.Take(split.Count - 2));
            var name = split[split.Count - 2];
            var version = split[split.Count - 1];

            // A last segment not starting with a digit is read as a versionless identifier. For
            // "org/apache/commons/commons-lang3" the first pass gives group "org.apache", name
            // "commons" and version "commons-lang3". This branch shifts that to group
            // "org.apache.commons", name "commons-lang3" and version null.
            if (!char.IsDigit(version[0]))
            {
                group = AH.ConcatNE(group, ".") + name;
                name = version;
                version = null;
            }

            return new UnifiedPackageId
            {
                Group = group,
                Name = name,
                Version = version
            };
        }
        public override async Task<UnifiedPackageInfo> GetPackageAsync(MavenFeed feed, UnifiedPackageId packageId)
        {
            // A missing version yields null for the whole result, before any file or version
            // lookups run.
            var artifact = await feed.GetArtifactVersionAsync(packageId.Group, packageId.Name, packageId.Version);
            if (artifact == null)
                return null;

            var packageFiles = await GetPackageFilesAsync(feed, artifact);

            // These versions feed LatestVersion, AbsoluteLatestVersion and the OtherVersions list.
            // LatestVersion counts only standard versions without a qualifier, while
            // AbsoluteLatestVersion takes the highest of all.
            var otherVersions = (await feed.GetAllArtifactVersionsAsync(packageId.Group, packageId.Name).ConfigureAwait(false)).Versions;

            // LastUpdatedDate is the newest file timestamp, or the current UTC time when the
            // artifact has no files. OtherVersions are newest first and give no link for the
            // version being viewed. Dependencies without a scope are grouped under "compile".
            return new UnifiedPackageInfo
            {
                Id = artifact.GroupId + ":" + artifact.ArtifactId,
                Name = artifact.ArtifactId,
                Group = artifact.GroupId,
                Title = AH.CoalesceString(artifact.Name, artifact.ArtifactId) + " " + artifact.Version,
                Version = artifact.Version,
                LatestVersion = otherVersions.Where(v => v is MavenVersion.StandardVersion sv && string.IsNullOrEmpty(sv.Qualifier)).Max(),
                AbsoluteLatestVersion = otherVersions.Max(),
                Description = new FormattedText { Text = artifact.Description },
                LastUpdatedDate = artifact.Packages.Select(p => p.Updated).OrderByDescending(p => p).DefaultIfEmpty(DateTime.UtcNow).First(),
                Local = artifact.IsLocal,
                Organization = new Link
                {
                    Text = artifact.OrganizationName,
                    Href = artifact.OrganizationUrl
                },
                Licenses = artifact.Licenses.Select(a => a.Name),
                PullUrl = PullMavenArtifactPage.BuildUrl(feed.FeedId, packageId.Group, packageId.Name, packageId.Version),
                DeleteUrl = DeleteMavenArtifactPage.BuildUrl(feed.FeedId, packageId.Group, packageId.Name, packageId.Version),
                PackageFiles = packageFiles,
                HideFileBrowser = true,
                OtherVersions = otherVersions
                    .OrderByDescending(v => v)
                    .Select(v => new UnifiedPackageVersion
                    {
                        VersionNumber = v.OriginalString,
                        ViewPackageUrl = (v.ToString() == packageId.Version) ? null : xOldPackageVersionPage.BuildMavenUrl(feed.FeedName, packageId.Group, packageId.Name, v.ToString())
                    }),

                DependencyGroups = artifact.Dependencies.GroupBy(d => AH.CoalesceString(d.Scope, "compile"))
                .Select(scope => new DependencyGroup
                {
                    Title = scope.Key,
                    Dependencies = scope.Select(d => new Dependency
                    {
                        Link = new Link
                        {
                            Href = xOldPackageVersionPage.BuildMavenUrl(feed.FeedName, d.GroupId, d.ArtifactId, d.Version),
                            Text = $"{d.GroupId}:{d.ArtifactId}"
                        },
                        Version = AH.CoalesceString(d.Version, "(not specified in pom)") + (d.Optional ? " (optional)" : string.Empty)
                    })
                }),

                AdditionalInformation = new[]
                {
                    new TitledText
                    {
                        // Developers and contributors are rendered through GetListOrEmptyMessage,
                        // which takes each person's name and a message to use when the list is
                        // empty.
                        Title = "Developers",
                        Text = GetListOrEmptyMessage(artifact.Developers, d => d.Name, "There are no developers for this artifact.")
                    },
                    new TitledText
                    {
                        Title = "Contributors",
                        Text = GetListOrEmptyMessage(artifact.Contributors, c => c.Name, "There are no contributors for this artifact.")
                    }
                }
            };
        }
        /// <summary>
        /// A short-form id arrives as group "org.example.lib" with the version in Name, such as
        /// "1.0". The last dot splits it into group "org.example" and artifact "lib", and that
        /// version is looked up. If it exists, packageId is changed in place so the caller sees the
        /// corrected group and name, and "1.0" is returned directly.
        /// </summary>
        public override async Task<string> GetLatestVersionAsync(MavenFeed feed, UnifiedPackageId packageId, bool stable)
        {
            // Sometimes Maven users will attempt to use Gradle "short-form" notation
            // instead of the traditional hierarchical dot-delimited notation for specifying a group.
            var lastDotInGroup = packageId.Group.LastIndexOf('.');
            if (lastDotInGroup != -1)
            {
                var nonCanonicalGroup = packageId.Group.Substring(0, lastDotInGroup);
                var nonCanonicalName = packageId.Group.Substring(lastDotInGroup + 1);
                var nonCanonicalVersion = packageId.Name;

                var isValid = lastDotInGroup != -1;
                if (isValid)
                {
                    var nonCanonicalArtifact = await feed.GetArtifactVersionAsync(nonCanonicalGroup, nonCanonicalName, nonCanonicalVersion);
                    isValid = nonCanonicalArtifact != null;
                }

                if (isValid)
                {
                    packageId.Group = nonCanonicalGroup;
                    packageId.Name = nonCanonicalName;
                    return nonCanonicalVersion;
                }
            }

            // Otherwise the id is taken as group and artifact name. The result is the artifact's
            // LatestVersion, or null when the artifact or its latest version is missing.
            var artifact = await feed.GetArtifactAsync(packageId.Group, packageId.Name).ConfigureAwait(false);
            return artifact?.LatestVersion?.ToString();
        }

        public override object ParseVersion(string versionText)
        {
            return MavenVersion.Parse(versionText);
        }

        /// <summary>
        /// All policy lookups start before any is awaited, so they run concurrently. Task.WhenAll
        /// returns results in task order, which lets Zip pair each package with its own policy.
        /// </summary>
        private static async Task<IEnumerable<PackageFile>> GetPackageFilesAsync(MavenFeed feed, FullMavenArtifactVersionInfo artifact)
        {
            var tasks = new List<Task<Extensibility.PackageAccessRules.PackageAccessPolicy>>();
            foreach (var package in artifact.Packages)
            {
                tasks.Add(feed.GetPackageAccessPolicyAsync(package).AsTask());
            }

            var policies = (await Task.WhenAll(tasks).ConfigureAwait(false));

            return artifact.Packages.Zip(
                policies,
                (package, policy) =>
                {
                    // The path follows the Maven repository layout, so group "org.example" becomes
                    // "org/example". Snapshot versions use GenericSnapshot when one is set, and
                    // the file name is joined directly with the package Type.
                    var packageLink = $"/maven2/{Uri.EscapeUriString(feed.FeedName)}/{Uri.EscapeUriString(artifact.GroupId).Replace('.','/')}/{Uri.EscapeUriString(artifact.ArtifactId)}/{Uri.EscapeUriString((artifact.Version.GenericSnapshot ?? artifact.Version).ToString())}/{Uri.EscapeUriString(package.FileName ?? string.Empty)}{Uri.EscapeUriString(package.Type)}";

                    // Files the policy forbids downloading get no link, and the policy description
                    // is shown as the link title instead.
                    return new PackageFile
                    {
                        Size = AH.FormatSize(package.Size),
                        UpdatedDate = WUtil.FormatUtcDateTime(package.Updated, DateTimeFormat.Full),
                        File = new Link
                        {
                            Text = package.FileName + package.Type,
                            Href = policy.CanDownload ? packageLink : null,
                            Title = !policy.CanDownload ? policy.Description : null
                        }
                    };
                });
        }
    }
}

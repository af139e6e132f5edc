/*
 * Serves a Maven 2 package feed: it validates artifacts before they are stored, imports artifacts
 * from a drop folder, and builds the maven-metadata.xml documents that Maven clients request.
 * Release metadata lists an artifact's versions. Snapshot metadata describes the newest build of
 * one -SNAPSHOT version. Plugin metadata lists the plugins in a group. Each metadata method first
 * builds an XDocument from the feed's own packages. Unless includeConnectors is false, it then
 * fetches the same document from each connector and merges the remote values into the local one,
 * or starts from the first remote document when nothing exists locally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.Web;
using Microsoft.AspNetCore.Http;

namespace Privobex.ProGet.Feeds.Maven2
{
    /// <summary>
    /// Each version of an artifact can hold several stored files (pom, jar, classifier files). They
    /// are told apart by the PUrl qualifier, whose "type" value is read when snapshot metadata is
    /// built.
    /// </summary>
    public sealed class Maven2Feed : PackageFeed<Data.Tables.MavenFeedPackageVersions_Extended, Maven2Version, PomFile, IMaven2Artifact, Maven2Connector>
    {
        public Maven2Feed(Data.Tables.Feeds f)
            : base(f)
        {
        }

        public override IEnumerable<string> PackageFileExtensions => [""];
        /// <summary>
        /// When no storage path is configured on the feed itself, files go under the Maven artifact
        /// library path from the ProGet storage settings.
        /// </summary>
        public override string DefaultRootStoragePath => ProGetConfig.Storage.MavenArtifactLibrary;
        /// <summary>
        /// The cast succeeds because CreateFeedConfig passes the base config through
        /// EnsureType&lt;Maven2FeedConfig&gt;. Reading this property before then is not covered by
        /// that guarantee.
        /// </summary>
        public Maven2FeedConfig FeedConfig => (Maven2FeedConfig)base.FeedConfig;
        public override bool HasMultiplePackagesPerVersion => true;

        private protected override FeedConfig CreateFeedConfig(Data.Tables.Feeds f) => base.CreateFeedConfig(f).EnsureType<Maven2FeedConfig>();

        /// <summary>
        /// Wraps a database row so that the shared feed code can treat it as an IMaven2Artifact.
        /// The POM is read lazily from the row's stored bytes.
        /// </summary>
        protected override IMaven2Artifact GetLocalPackage(Data.Tables.MavenFeedPackageVersions_Extended row)
        {
            return new LocalMavenArtifact(row);
        }
        /// <summary>
        /// Builds a storage path of the form group/artifact/version/file, with the group kept as
        /// written. For example, group "com.example", name "lib" and version "1.0" give
        /// "com.example/lib/1.0/" plus the file name taken from the PUrl. Connector requests, by
        /// contrast, turn dots into slashes.
        /// </summary>
        protected override string GetStoragePath(PackageVersionId purl)
        {
            return $"{purl.Name.Group}/{purl.Name.Name}/{purl.Version}/{IMaven2Artifact.GetFileNameFromPurl(purl)}";
        }

        /// <summary>
        /// Returns null instead of throwing when no feed has this id, so callers must check the
        /// result.
        /// </summary>
        public static Maven2Feed GetMaven2Feed(int feedId)
        {
            var feed = ProGet.Data.DB.Feeds_GetFeed(feedId);
            if (feed == null)
                return null;

            return new Maven2Feed(feed);
        }
        /// <summary>
        /// Looks the feed up by name only; the id argument is passed as null. It returns null when
        /// no feed has that name.
        /// </summary>
        public static Maven2Feed GetMaven2Feed(string feedName)
        {
            var feed = ProGet.Data.DB.Feeds_GetFeed(null, feedName);
            if (feed == null)
                return null;

            return new Maven2Feed(feed);
        }

        /// <summary>
        /// Rejects an artifact before it is stored when its PUrl or its version breaks the feed's
        /// rules, then runs the base checks. A config flag that is null counts as not set, because
        /// each check tests for != true.
        /// </summary>
        protected override Task ValidateManifestBeforeAddAsync(PomFile manifest, PackageInstallMetadata? context, InstallPackageOptions options, CancellationToken cancellationToken)
        {
            if (context?.PUrl != null)
            {
                // A qualified PUrl needs either a "type" (a standard file such as ".jar" or
                // "-sources.jar") or a "file" name. With neither, the PUrl is invalid.
                if (!context.PUrl.Qualifier.IsEmpty)
                {
                    if (string.IsNullOrEmpty(context.PUrl.Qualifier["type"]))
                    {
                        if (string.IsNullOrEmpty(context.PUrl.Qualifier["file"]))
                        {
                            throw new InvalidPackageException($"An invalid PUrl was specified: {context.PUrl}");
                        }

                        // A qualifier that has "file" but no "type" means the file name does not
                        // follow the standard pattern. Such a file is accepted only when the feed
                        // allows nonstandard files.
                        if (FeedConfig.AllowNonStandardFiles != true)
                        {
                            throw new InvalidPackageException($"Cannot add {context.PUrl.Qualifier["file"]} to feed because it has a nonstandard name and \"{nameof(FeedConfig.AllowNonStandardFiles)}\" is not configured for this feed.");
                        }
                    }
                }
            }

            // Invalid version strings are accepted in two cases: when the artifact is being cached
            // (InstallPackageOptions.Cache), or when the feed allows invalid versions.
            if (!options.HasFlag(InstallPackageOptions.Cache) && FeedConfig.AllowInvalidVersions != true && !manifest.Version.Valid)
            {
                throw new InvalidPackageException($"An invalid Version was specified: {manifest.Version.OriginalString}  and \"{nameof(FeedConfig.AllowInvalidVersions)}\" is not configured for this feed.");
            }

            return base.ValidateManifestBeforeAddAsync(manifest, context, options, cancellationToken);
        }

        /// <summary>
        /// Stores the release version chosen by the client in the database, keyed by this feed and
        /// the name's database id. GetMetadataXmlForReleaseAsync reads it back when
        /// UseClientManagedReleaseVersion is on.
        /// </summary>
        public Task SetReleaseVersionAsync(PackageNameId nameId, string version)
        {
            return ProGet.Data.DB.Maven_SetReleaseVersionAsync(this.FeedId, nameId.EnsureDatabaseId().Id, version);
        }

        /// <summary>
        /// Returns the stored client-managed release version, or null if none is stored.
        /// </summary>
        public Task<string?> GetReleaseVersionAsync(PackageNameId nameId)
        {
            return ProGet.Data.DB.Maven_GetReleaseVersionAsync(this.FeedId, nameId.EnsureDatabaseId().Id, null);
        }

        /// <summary>
        /// Matches metadata and resolver bookkeeping files, which are not artifacts, so the import
        /// skips them. The comparison ignores case. The last clause also covers variants such as
        /// "maven-metadata-central.xml".
        /// </summary>
        public static bool ShouldIgnoreFileForImport(string fileName)
        {
            return fileName.Equals("maven-metadata.xml", StringComparison.OrdinalIgnoreCase)
                || fileName.Equals("_remote.repositories", StringComparison.OrdinalIgnoreCase)
                || fileName.Equals("resolver-status.properties", StringComparison.OrdinalIgnoreCase)
                || (fileName.StartsWith("maven-metadata", StringComparison.OrdinalIgnoreCase) && fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// Walks every file under dropPath and stores each one that maps to a Maven PUrl. With
        /// deleteAfterImport, it removes imported and ignored files and then prunes empty folders.
        /// Only InvalidPackageException is caught for each file; any other exception ends the whole
        /// import.
        /// </summary>
        public override async Task ImportPackagesAsync(string dropPath, bool deleteAfterImport, bool allowOverwrite, bool _, bool importModifiedDate, CancellationToken cancellationToken)
        {
            foreach (var pomFileName in Directory.EnumerateFiles(dropPath, "*", SearchOption.AllDirectories))
            {
                var pomFile = new FileInfo(pomFileName);

                // The path relative to the drop root is sliced off the full name and normalized to
                // forward slashes. For example, "C:\drop\com\ex\lib\1.0\lib-1.0.jar" under
                // "C:\drop" becomes "/com/ex/lib/1.0/lib-1.0.jar". This slicing assumes the full
                // name starts with dropPath.
                var parsedPath = new ParsedMavenPath(pomFile.FullName[dropPath.Length..].Replace('\\', '/'));

                if (ShouldIgnoreFileForImport(pomFile.Name))
                {
                    if (deleteAfterImport)
                    {
                        this.LogDebug($"Removing {pomFileName}...");
                        pomFile.Delete();
                        continue;
                    }
                    else
                    {
                        this.LogDebug($"Ignoring {pomFileName}...");
                        continue;
                    }
                }

                // A non-null HashExtension marks a checksum file. These are never imported, and
                // they are deleted only when deleteAfterImport is set.
                if (parsedPath.HashExtension != null)
                {
                    if (deleteAfterImport)
                    {
                        this.LogDebug($"Removing {pomFileName}, hash files are generated by ProGet...");
                        pomFile.Delete();
                        continue;
                    }
                    else
                    {
                        this.LogDebug($"Ignoring {pomFileName}...");
                        continue;
                    }
                }

                // Files whose path cannot be turned into a group, name and version are always left
                // in place, even with deleteAfterImport.
                if (!parsedPath.TryGetPUrl(out var purl))
                {
                    this.LogDebug("Ignoring " + pomFileName + ", could not parse name and version.");
                    continue;
                }

                // Without overwrite, an existing package is skipped with a warning before any file
                // is opened. The CreateOnly option passed below is a second guard on the same
                // rule.
                if (!allowOverwrite && await this.GetPackageAsync(purl, false, cancellationToken) != null)
                {
                    this.LogWarning($"{purl.Name} {purl.Version} already exists and cannot overwrite.");
                    continue;
                }

                try
                {
                    this.LogInformation("Importing artifact " + pomFileName);
                    using (var stream = pomFile.OpenRead())
                    {
                        await AddPackageAsync(stream, allowOverwrite ? InstallPackageOptions.None : InstallPackageOptions.CreateOnly, new PackageInstallMetadata
                        {
                            FileName = pomFile.Name,
                            PUrl = purl,
                            Published = importModifiedDate ? pomFile.LastWriteTimeUtc : null
                        }, cancellationToken);
                    }

                    // The file is deleted only after AddPackageAsync has finished, so a failed add
                    // leaves the file in the drop folder.
                    if (deleteAfterImport)
                    {
                        pomFile.Delete();
                    }
                }
                catch (InvalidPackageException ex)
                {
                    this.LogError("Error importing " + pomFileName + ": " + ex.Message, ex);
                    continue;
                }
            }

            // Empty directories are pruned from the bottom up, stopping at the drop root. The root
            // is compared by full path with any trailing separator removed.
            if (deleteAfterImport)
            {
                // For each leaf folder that is empty, the loop deletes it and then climbs its
                // parents, deleting each parent that has become empty. It stops at the first
                // parent that still has content, or at the drop root, which is itself never
                // deleted.
                foreach (var childDir in Directory.EnumerateDirectories(dropPath, "*", SearchOption.AllDirectories))
                {
                    var childDirInfo = new DirectoryInfo(childDir);
                    if (childDirInfo.EnumerateFiles().Any() || childDirInfo.EnumerateDirectories().Any())
                        continue;

                    Directory.Delete(childDir);
                    for (var parentDir = childDirInfo.Parent; parentDir != null && Path.TrimEndingDirectorySeparator(parentDir.FullName) != Path.TrimEndingDirectorySeparator(Path.GetFullPath(dropPath)); parentDir = parentDir.Parent)
                    {
                        if (parentDir.EnumerateFiles().Any() || parentDir.EnumerateDirectories().Any())
                            break;

                        Directory.Delete(parentDir.FullName);
                    }
                }

            }
        }

        /// <summary>
        /// Builds the artifact-level maven-metadata.xml (latest, release, versions, lastUpdated).
        /// When includeConnectors is true, it merges each connector's document for the same
        /// artifact so that remote versions are listed too.
        /// </summary>
        public async Task<XDocument?> GetMetadataXmlForReleaseAsync(PackageNameId nameId, bool includeConnectors = true, CancellationToken cancellationToken = default)
        {
            // Returns null when the feed holds no packages under this name, which lets the caller
            // fall back to a connector's document.
            static async Task<XDocument?> GetMetadataXmlForReleaseInternalAsync(Maven2Feed feed, PackageNameId nameId, CancellationToken cancellationToken = default)
            {
                var artifacts = await feed.GetPackagesAsync(nameId, null, false, cancellationToken).ToListAsync(cancellationToken);
                if (artifacts.Count == 0)
                    return null;

                // Latest means the most recently published artifact, not the highest version. In a
                // descending sort of nullable dates, artifacts with no Published value come last.
                var latestArtifact = artifacts.OrderByDescending(p => p.Published).First();
                var snapshotVersions = new HashSet<string>();

                return new XDocument(
                    new XElement("metadata",
                        new XElement("groupId", nameId.Group),
                        new XElement("artifactId", nameId.Name),
                        new XElement("versioning",
                            new XElement("latest",
                                latestArtifact.Version.IsPrerelease
                                ? (latestArtifact.Version.OriginalString[..latestArtifact.Version.OriginalString.IndexOf('-')] + "-SNAPSHOT")
                                : latestArtifact.Version.OriginalString
                            ),
                            (
                                feed.FeedConfig.UseClientManagedReleaseVersion == true
                                ? await feed.GetReleaseVersionAsync(nameId).ConfigureAwait(false)
                                : artifacts.OrderByDescending(p => p.Published).FirstOrDefault(p => !p.Version.IsPrerelease)?.Version.OriginalString
                            ) is string release && !string.IsNullOrEmpty(release) ? new XElement("release", release) : null,
                            new XElement("versions",
                                from ver in artifacts.Select(p => (PackageVersion<Maven2Version>)p.Version).Distinct()
                                let snapshot = ver.ParsedVersion is { IsSnapshot: true }
                                    ? (ver.OriginalString[..ver.OriginalString.IndexOf('-')] + "-SNAPSHOT")
                                    : null
                                where snapshot == null || snapshotVersions.Add(snapshot)
                                select new XElement("version", snapshot ?? ver.OriginalString)
                            ),
                            latestArtifact.Published is DateTime published ? new XElement("lastUpdated", published.ToString("yyyyMMddHHmmss")) : null
                        )
                    )
                );

            }

            // Reads latest, release, lastUpdated and versions back out of a metadata document.
            // Each missing or unparsable element yields null, or an empty list for versions, so
            // local and remote documents can be compared field by field.
            static (PackageVersion<Maven2Version>?, PackageVersion<Maven2Version>?, DateTime?, IEnumerable<PackageVersion<Maven2Version>>) SelectMetadata(XDocument? metadataXml)
            {
                if (!PackageVersion<Maven2Version>.TryParse(metadataXml?.Root?.Element("versioning")?.Element("latest")?.Value, null, out var latest))
                    latest = null;

                if (!PackageVersion<Maven2Version>.TryParse(metadataXml?.Root?.Element("versioning")?.Element("release")?.Value, null, out var release))
                    release = null;

                // The time is read as UTC. A failed parse leaves default(DateTime), which is then
                // passed to NullIf on return.
                if (!DateTime.TryParseExact(metadataXml?.Root?.Element("versioning")?.Element("lastUpdated")?.Value, "yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var lastUpdated))
                    lastUpdated = default;

                var versions = metadataXml?.Root?.Element("versioning")?.Element("versions")?.Elements("version")?.Where(v => !string.IsNullOrEmpty(v?.Value))?.Select(static v => PackageVersion<Maven2Version>.Parse(v!.Value))
                    ?? [];

                // ToList fixes the parsed versions now, so the enumerable the caller later
                // combines with Concat does not re-read or re-parse the XML.
                return (latest, release, lastUpdated.NullIf(default(DateTime?)), versions.ToList());
            }

            // Writes the merged values into an existing metadata document. It fills or adds each
            // element and rebuilds the versions list. A document without a versioning element is
            // left untouched.
            static void UpdateMetadata(XDocument metadataXml, PackageVersion<Maven2Version>? latest, PackageVersion<Maven2Version>? release, DateTime? lastUpdated, IEnumerable<PackageVersion<Maven2Version>> versions)
            {
                var versioning = metadataXml?.Root?.Element("versioning");
                if (versioning == null)
                    return;

                if (latest != null)
                {
                    var latestElement = versioning.Element("latest");
                    if (latestElement != null)
                    {
                        latestElement.Value = latest.OriginalString;
                    }
                    else
                    {
                        versioning.Add(new XElement("latest", latest.ParsedVersion?.GetUnresolvedSnapshot() ?? latest.OriginalString));
                    }
                }

                // A snapshot is never written as the release value, even when it compared higher
                // during the merge.
                if (release != null && release.ParsedVersion?.IsSnapshot != true)
                {
                    var releaseElement = versioning.Element("release");
                    if (releaseElement != null)
                    {
                        releaseElement.Value = release.OriginalString;
                    }
                    else
                    {
                        versioning.Add(new XElement("release", release.OriginalString));
                    }
                }

                if (lastUpdated != null)
                {
                    var lastUpdatedElement = versioning.Element("lastUpdated");
                    if (lastUpdatedElement != null)
                    {
                        lastUpdatedElement.Value = lastUpdated.Value.ToString("yyyyMMddHHmmss");
                    }
                    else
                    {
                        versioning.Add(new XElement("lastUpdated", lastUpdated.Value.ToString("yyyyMMddHHmmss")));
                    }
                }

                var versionsElement = versioning.Element("versions");
                if (versionsElement == null)
                {
                    versionsElement = new XElement("versions");
                    versioning.Add(versionsElement);
                }
                // The versions list is cleared and rebuilt from the merged sequence. Invalid
                // versions sort before valid ones (false orders before true), then by version.
                // Grouping by the unresolved snapshot form keeps one entry for each snapshot base
                // and one for each distinct version string.
                versionsElement.RemoveAll();
                versionsElement.Add(
                    from ver in versions.OrderBy(v => v.Valid).ThenBy(v => v)
                    group ver by ver.ParsedVersion?.GetUnresolvedSnapshot() ?? ver.OriginalString into distinctVers
                    let ver = distinctVers.First()
                    select new XElement("version", ver)
                );
            }

            // The local document is built first. Its values are the starting point that each
            // connector's values are compared against.
            var metadataXml = await GetMetadataXmlForReleaseInternalAsync(this, nameId, cancellationToken).ConfigureAwait(false);

            if (!includeConnectors)
                return metadataXml;

            var (latest, release, lastUpdated, versions) = SelectMetadata(metadataXml);
            foreach (var connector in Connectors)
            {
                if (connector.IsPackageIncluded(nameId.ToReadableName()))
                {
                    // Connector metadata is requested by repository path, with the group's dots
                    // turned into slashes. For example, group "com.example" and name "lib" give
                    // "com.example" → "com/example/lib".
                    var metadataXml2 = await connector.GetMetadataXmlAsync((nameId.Group?.Replace('.', '/')) + "/" + nameId.Name, cancellationToken).ConfigureAwait(false);
                    if (metadataXml2 != null)
                    {
                        // With no local document, the first remote document becomes the base.
                        // Later connectors are merged into that same object.
                        if (metadataXml == null)
                        {
                            metadataXml = metadataXml2;
                        }

                        var (latest2, release2, lastUpdated2, versions2) = SelectMetadata(metadataXml2);

                        // Comparisons on nullable values are false when either side is null. So a
                        // null latest or release is replaced by whatever the connector has, and
                        // otherwise the higher version wins.
                        if (latest == null || latest2 > latest)
                        {
                            latest = latest2;
                        }
                        if (release == null || release2 > release)
                        {
                            release = release2;
                        }
                        if (lastUpdated2 == null || lastUpdated2 > lastUpdated)
                        {
                            lastUpdated = lastUpdated2;
                        }
                        // Concat only chains the sequences. Duplicate versions from different
                        // sources are merged later by the grouping in UpdateMetadata.
                        versions = versions.Concat(versions2);
                    }
                }
            }

            // The document is rewritten only when connectors exist. A purely local feed returns
            // its generated document unchanged.
            if (metadataXml != null && Connectors.Count > 0)
            {
                UpdateMetadata(metadataXml, latest, release, lastUpdated, versions);
            }

            return metadataXml;
        }

        /// <summary>
        /// Builds the version-level maven-metadata.xml for one "&lt;versionPrefix&gt;-SNAPSHOT". It
        /// describes the newest snapshot build and one snapshotVersion entry for each file of that
        /// build, then merges connector documents that are newer or describe the same build.
        /// </summary>
        public async Task<XDocument?> GetMetadataXmlForSnapshotsAsync(PackageNameId nameId, string versionPrefix, bool includeConnectors = true, CancellationToken cancellationToken = default)
        {
            static async Task<XDocument?> GetMetadataXmlForSnapshotsInternalAsync(Maven2Feed feed, PackageNameId nameId, string versionPrefix, CancellationToken cancellationToken = default)
            {
                // Only snapshot versions whose text starts with versionPrefix are kept. For
                // example, prefix "1.0" matches the timestamped builds of "1.0-SNAPSHOT".
                var artifacts = await feed.GetPackagesAsync(nameId, null, false, cancellationToken)
                    .Where(p => p.Version.OriginalString.StartsWith(versionPrefix) && ((PackageVersion<Maven2Version>)p.Version).ParsedVersion?.IsSnapshot == true)
                    .ToListAsync(cancellationToken);

                if (artifacts.Count == 0)
                    return null;

                // The newest build is chosen by published date. Then every stored file of that
                // exact version is collected, since one version can hold a pom, a jar and
                // classifier files.
                var latestSnapshotVersion = artifacts.OrderByDescending(p => p.Published).First().Version;
                var latestSnapshotArtifacts = artifacts.Where(p => p.Version == latestSnapshotVersion);
                var latestSnapshotArtifact = latestSnapshotArtifacts.First();

                return new XDocument(
                    new XElement("metadata",
                        new XElement("groupId", nameId.Group),
                        new XElement("artifactId", nameId.Name),
                        new XElement("version", versionPrefix + "-SNAPSHOT"),
                        new XElement("versioning",
                            new XElement("snapshot",
                                (latestSnapshotVersion as PackageVersion<Maven2Version>)?.ParsedVersion is { } latestSnapshotVersion2 && latestSnapshotVersion2.GetDateFromQualifier() is DateTime date
                                ?   new XElement("timestamp", date.ToString("yyyyMMdd'.'HHmmss"))
                                :   null,
                                (latestSnapshotVersion as PackageVersion<Maven2Version>)?.ParsedVersion is { } latestSnapshotVersion3 && latestSnapshotVersion3.GetBuildNumberFromQualifier() is BigInteger buildNumber
                                ?   new XElement("buildNumber", buildNumber.ToString())
                                :   null
                            ),
                            latestSnapshotArtifact.Published is DateTime published ? new XElement("lastUpdated", published.ToString("yyyyMMddHHmmss")) : null,
                            new XElement("snapshotVersions", 
                                from artifact in latestSnapshotArtifacts
                                where artifact.PUrl.Qualifier.IsEmpty || (artifact.PUrl.Qualifier.TryGetValue("type", out var type) && !string.IsNullOrWhiteSpace(type))
                                let parsed = artifact.PUrl.Qualifier.IsEmpty ? ".pom" : artifact.PUrl.Qualifier["type"]
                                let artifactType =
                                    parsed.StartsWith('.')
                                    ? new { extension = parsed[1..], classifier = (string?)null }
                                    : (parsed.StartsWith('-') && parsed.IndexOf('.') is > 0 and int classifierIndex
                                        ? new { extension = parsed[(classifierIndex + 1)..], classifier = parsed[1..classifierIndex] }
                                        : null
                                    )
                                where artifactType != null
                                select new XElement("snapshotVersion",
                                    new XElement("extension", artifactType.extension),
                                    artifactType.classifier == null ? null : new XElement("classifier", artifactType.classifier),
                                    new XElement("value", artifact.Version.OriginalString),
                                    !artifact.Published.HasValue ? null : new XElement("updated", artifact.Published.Value.ToString("yyyyMMddHHmmss"))
                                )
                            )
                        )
                    )
                );
            }

            // Reads lastUpdated, the snapshot timestamp and the build number. MinValue and
            // int.MinValue stand in for a failed parse, and NullIf turns them into null on return.
            static (DateTime?, DateTime?, BigInteger?) SelectMetadata(XDocument? metadataXml)
            {
                if (!DateTime.TryParseExact(metadataXml?.Root?.Element("versioning")?.Element("lastUpdated")?.Value, "yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var lastUpdated))
                    lastUpdated = DateTime.MinValue;

                if (!DateTime.TryParseExact(metadataXml?.Root?.Element("versioning")?.Element("snapshot")?.Element("timestamp")?.Value, "yyyyMMdd'.'HHmmss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var timestamp))
                    timestamp = DateTime.MinValue;

                if (!BigInteger.TryParse(metadataXml?.Root?.Element("versioning")?.Element("snapshot")?.Element("buildNumber")?.Value, out var buildNumber))
                    buildNumber = int.MinValue;

                return (lastUpdated.NullIf(DateTime.MinValue), timestamp.NullIf(DateTime.MinValue), buildNumber.NullIf((BigInteger)int.MinValue));
            }

            // Replaces the named child of the local versioning element with the remote one. The
            // remote element is moved to the end of the parent's children, and the local one is
            // removed. Nothing changes unless both documents have the element.
            static void UpdateMetadata(XDocument metadataXml, XDocument remoteXml, string name)
            {
                var local = metadataXml.Root?.Element("versioning")?.Element(name);
                var remote = remoteXml.Root?.Element("versioning")?.Element(name);

                if (local != null && remote != null)
                {
                    remote.Remove();
                    local.Parent?.Add(remote);
                    local.Remove();
                }
            }
            // Adds each remote snapshotVersion whose classifier:extension pair is not already
            // listed locally. For example, a remote "sources:jar" entry is added when the local
            // list only has ":pom" and ":jar".
            static void UpdateSnapshotVersions(XDocument metadataXml, XDocument remoteXml)
            {
                var snapshotVersions = metadataXml.Root?.Element("versioning")?.Element("snapshotVersions");
                var remoteSnapshotVersions = remoteXml.Root?.Element("versioning")?.Element("snapshotVersions");

                if (snapshotVersions == null || remoteSnapshotVersions == null)
                    return;

                var allVersions = snapshotVersions.Elements().Select(ver => ver.Element("classifier")?.Value + ":" + ver.Element("extension")?.Value).ToHashSet();

                // The remote entries are copied to a list first, because each Remove detaches an
                // element from the collection being read.
                var toImport = remoteSnapshotVersions.Elements().ToList();
                for (int i = 0; i < toImport.Count; i++)
                {
                    var remoteSnapshot = toImport[i];
                    var sig = $"{remoteSnapshot.Element("classifier")?.Value}:{remoteSnapshot.Element("extension")?.Value}";
                    if (!allVersions.Contains(sig))
                    {
                        remoteSnapshot.Remove();
                        snapshotVersions.Add(remoteSnapshot);
                    }
                }
            }

            // The local document is built first. Its lastUpdated, timestamp and build number are
            // the values each connector must beat.
            var metadataXml = await GetMetadataXmlForSnapshotsInternalAsync(this, nameId, versionPrefix, cancellationToken).ConfigureAwait(false);

            if (!includeConnectors)
                return metadataXml;

            var (lastUpdated, timestamp, buildNumber) = SelectMetadata(metadataXml);
            foreach (var connector in Connectors)
            {
                if (connector.IsPackageIncluded(nameId.ToReadableName()))
                {
                    // The connector path adds the snapshot version folder to the artifact path.
                    // For example, "com/example/lib/1.0-SNAPSHOT".
                    var metadataXml2 = await connector.GetMetadataXmlAsync(nameId.Group?.Replace('.', '/') + "/" + nameId.Name + "/" + versionPrefix + "-SNAPSHOT", cancellationToken).ConfigureAwait(false);
                    if (metadataXml2 != null)
                    {
                        if (metadataXml == null)
                        {
                            metadataXml = metadataXml2;
                        }

                        var (lastUpdated2, timestamp2, buildNumber2) = SelectMetadata(metadataXml2);

                        // A newer remote lastUpdated replaces only the lastUpdated element. The
                        // snapshot details are decided separately below.
                        if (lastUpdated2 > lastUpdated)
                        {
                            lastUpdated = lastUpdated2;
                            UpdateMetadata(metadataXml, metadataXml2, "lastUpdated");
                        }

                        // A newer timestamp, or the same timestamp with a higher build number,
                        // means the remote build is newer. Its snapshot and snapshotVersions
                        // elements then replace the local ones together, so they stay consistent.
                        if (timestamp2 > timestamp || (timestamp2 == timestamp && buildNumber2 > buildNumber))
                        {
                            timestamp = timestamp2;
                            buildNumber = buildNumber2;
                            UpdateMetadata(metadataXml, metadataXml2, "snapshot");
                            UpdateMetadata(metadataXml, metadataXml2, "snapshotVersions");
                        }
                        else if (timestamp2 == timestamp && buildNumber2 == buildNumber)
                        {
                            // When both sides describe the same build, the file listings are
                            // combined instead of replaced.
                            UpdateSnapshotVersions(metadataXml, metadataXml2);
                        }
                    }
                }
            }

            return metadataXml;
        }

        /// <summary>
        /// Builds the group-level maven-metadata.xml that lists the plugins in a group, then adds
        /// connector plugins whose artifactId is not yet listed.
        /// </summary>
        public async Task<XDocument?> GetMetadataXmlForPluginsAsync(string groupName, bool includeConnectors = true, CancellationToken cancellationToken = default)
        {
            // Strips "maven-" from the front and "-plugin" and "-maven" from the end. For example,
            // "maven-compiler-plugin" gives "compiler", and "foo-maven-plugin" gives "foo-maven"
            // and then "foo".
            static string GetPluginPrefix(string artifactId)
            {
                // it's a total guess that most plugin names follow <prefix>-maven-plugin
                var name = artifactId.AsSpan();
                if (name.StartsWith("maven-", StringComparison.OrdinalIgnoreCase))
                    name = name["maven-".Length..];
                if (name.EndsWith("-plugin", StringComparison.OrdinalIgnoreCase))
                    name = name[..name.IndexOf("-plugin".AsSpan())];
                if (name.EndsWith("-maven", StringComparison.OrdinalIgnoreCase))
                    name = name[..name.IndexOf("-maven".AsSpan())];

                return name.ToString();
            }

            static XDocument? GetMetadataXmlForPluginsInternal(Maven2Feed feed, string groupName)
            {
                var feedId = feed.FeedId;
                var feedType = ProGet.Data.Domains.FeedTypes.ToPUrlPackageType(feed.FeedType);
                // Only rows without a qualifier (the main POM) and with a group that matches
                // case-insensitively are considered. Of those, only artifacts whose POM packaging
                // is "maven-plugin" are listed.
                var artifacts = ProGet.Data.Tables.MavenFeedPackageVersions_Extended.EnumerateRows(feedId, feedType, group: groupName)
                    .Where(r => r.Qualifier_Text == null && (r.PackageGroup_Name?.Equals(groupName, StringComparison.OrdinalIgnoreCase) ?? false))
                    .Select(feed.GetLocalPackage)
                    .Where(p =>
                        p.TryGetProperty("packaging", out var packaging) && string.Equals(packaging?.ToString(), "maven-plugin", StringComparison.OrdinalIgnoreCase)
                    )
                    .ToList();

                if (artifacts.Count == 0)
                    return null;

                return new XDocument(
                    new XElement("metadata",
                        new XElement("plugins",
                            from pluginPom in artifacts
                            select new XElement("plugin",
                                new XElement("name", (pluginPom.TryGetProperty("name", out var pluginName) ? pluginName : pluginPom.Name)?.ToString()),
                                new XElement("prefix", GetPluginPrefix(pluginPom.PUrl.Name.Name)),
                                new XElement("artifactId", pluginPom.PUrl.Name.Name)
                            )
                        )
                    )
                );
            }

            var metadataXml = GetMetadataXmlForPluginsInternal(this, groupName);

            if (!includeConnectors)
                return metadataXml;

            // An empty metadata document is created so remote plugins have somewhere to go even
            // when the feed has none of its own.
            metadataXml ??= new XDocument(
                new XElement("metadata",
                    new XElement("plugins")
                )
            );

            // Every connector is queried here with the group path alone, without the
            // IsPackageIncluded check used for release and snapshot metadata.
            foreach (var connector in Connectors)
            {
                if (await connector.GetMetadataXmlAsync(groupName.Replace('.', '/'), cancellationToken).ConfigureAwait(false) is XDocument metadataXml2)
                {
                    if (metadataXml2?.Root?.Element("plugins") != null)
                    {
                        // The query runs in full before Add. Each remote plugin is checked against
                        // the local plugins as they stood before this connector's plugins were
                        // added. The match on artifactId is exact and case-sensitive.
                        metadataXml.Root.Element("plugins").Add([..
                            from plugin in metadataXml2.Root.Element("plugins").Elements("plugin")
                            where !metadataXml.Root.Element("plugins").Elements("plugin").Any(md => md.Element("artifactId").Value.Equals(plugin.Element("artifactId").Value))
                            select plugin
                        ]);
                    }

                }
            }

            return metadataXml;
        }

        /// <summary>
        /// Exposes a stored row as an IMaven2Artifact, building its POM from bytes kept in the
        /// database.
        /// </summary>
        private sealed class LocalMavenArtifact(Data.Tables.MavenFeedPackageVersions_Extended row)
            : LocalPackageMetadata(row), IMaven2Artifact
        {
            /// <summary>
            /// Prefers the row's own manifest bytes and falls back to the POM file's manifest
            /// bytes. When both are null, PomFile is null.
            /// </summary>
            private byte[]? PomFileBytes => Row.Manifest_Bytes ?? Row.PomFile_Manifest_Bytes;
            /// <summary>
            /// Each read of PomFile builds a new PomFile over a fresh MemoryStream, so callers
            /// should keep the result rather than read it again.
            /// </summary>
            PomFile? IMaven2Artifact.PomFile => PomFileBytes == null ? (PomFile?)null : new PomFile(new MemoryStream(PomFileBytes), this.PUrl);
        }
    }
}

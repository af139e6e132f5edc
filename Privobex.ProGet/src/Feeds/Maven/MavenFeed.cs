/*
 * Serves a Maven feed by combining artifacts recorded in the database and files in the feed's file
 * system with results from the feed's connectors. Single-item lookups read the local database
 * first and fall back to connectors, while search and version listing merge local and connector
 * results. Installing a file copies it into storage under group/artifact/version/fileName,
 * computes SHA1, SHA256, SHA512 and MD5 in the same pass, reads name and description from a .pom
 * where it can, and upserts the database row with a recomputed latest version. Files fetched from
 * a connector can be cached through that same install path with the Cache option, and
 * ClearCacheAsync later removes those cached rows and then their files. Deletes update the
 * database and storage and can write deletion records used for replication.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.IO;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Maven
{
    /// <summary>
    /// Binds the legacy feed base to MavenConnector, so the Connectors sequence used throughout
    /// holds the Maven connectors that GetFeedConnector builds.
    /// </summary>
    public sealed class MavenFeed : LegacyFeed<MavenConnector>
    {
        public MavenFeed(Data.Tables.Feeds feed) : base(feed)
        {
        }

        /// <summary>
        /// Root storage location used when the feed row does not supply its own.
        /// </summary>
        public override string DefaultRootStoragePath => ProGetConfig.Storage.MavenArtifactLibrary;

        /// <summary>
        /// Returns null when no feed row matches the id; this method wraps whatever row comes back
        /// without checking its feed type.
        /// </summary>
        public static MavenFeed? GetMavenFeed(int feedId)
        {
            var feedInfo = DB.Feeds_GetFeed(feedId);
            return feedInfo != null ? new MavenFeed(feedInfo) : null;
        }
        /// <summary>
        /// Same as the id overload, but looks the feed up by name and passes a null id.
        /// </summary>
        public static MavenFeed? GetMavenFeed(string feedName)
        {
            var feedInfo = DB.Feeds_GetFeed(null, feedName);
            return feedInfo != null ? new MavenFeed(feedInfo) : null;
        }

        /// <summary>
        /// Ranks only the feed's local artifacts by download count, highest first; connectors are
        /// not consulted. The ordering and wrapping are deferred until the result is enumerated.
        /// </summary>
        public IEnumerable<MavenArtifact> EnumerateTopDownloads()
        {
            return DB.Context.Default.MavenArtifacts_GetArtifacts(this.FeedId, null, null)
                .OrderByDescending(a => a.Download_Count)
                .Select(a => new MavenArtifact(a, null, null));
        }

        /// <summary>
        /// Loads every local artifact row into a set. The two InstancePool objects are shared
        /// across all rows so repeated group and artifact strings can be pooled, and rows that
        /// MavenArtifact treats as equal collapse into one entry.
        /// </summary>
        public ISet<MavenArtifact> GetLocalArtifacts()
        {
            var groupInterner = new InstancePool<string>();
            var artifactInterner = new InstancePool<string>();
            var matches = new HashSet<MavenArtifact>();

            using (var db = new DB.Context())
            {
                var artifacts = db.MavenArtifacts_GetArtifacts(this.FeedId, null, null);
                foreach (var artifact in artifacts)
                {
                    matches.Add(new MavenArtifact(artifact, groupInterner, artifactInterner));
                }
            }

            return matches;
        }

        public async Task<IEnumerable<MavenArtifact>> SearchAsync(string searchTerm)
        {
            // Null and empty terms both throw ArgumentNullException; whitespace-only terms are
            // accepted.
            if (string.IsNullOrEmpty(searchTerm))
                throw new ArgumentNullException(nameof(searchTerm));

            var matches = new HashSet<MavenArtifact>();

            using (var db = new DB.Context())
            {
                var artifacts = await db.MavenArtifacts_GetArtifactsAsync(this.FeedId, null, null).ConfigureAwait(false);
                // Local rows match when the term occurs anywhere in the artifact id or group id.
                // Rows that map to equal MavenArtifact values are grouped and folded pairwise
                // through the two-argument constructor, so an artifact spread over several rows
                // yields one merged entry.
                matches = artifacts
                    .Where(a => a.ArtifactId_Text.IndexOf(searchTerm) >= 0 || a.GroupId_Text.IndexOf(searchTerm) >= 0)
                    .Select(a => new
                    {
                        a,
                        artifact = new MavenArtifact(a, null, null)
                    })
                    .GroupBy(a => a.artifact, a => a.artifact)
                    .Select(grouped => grouped.Aggregate((a, b) => new MavenArtifact(a, b)))
                    .ToHashSet();
            }

            // All connectors are searched in parallel and Task.WhenAll rethrows if any of them
            // fails. Connector hits go into the local set, and HashSet.Add keeps the existing
            // element, so a connector result equal to a local artifact leaves the local one in
            // place.
            var connectorResults = await Task.WhenAll(this.Connectors.Select(c => c.SearchAsync(searchTerm))).ConfigureAwait(false);
            foreach (var connectorResult in connectorResults)
            {
                foreach (var match in connectorResult)
                {
                    matches.Add(match);
                }
            }

            // Sort keys in priority order are exact artifact id match, exact group id match (both
            // case-insensitive), local before remote, then download count. For the term junit, an
            // artifact whose id is junit outranks one whose group is junit, which outranks
            // substring matches. The two nested projections are why the final Select unwraps
            // a.a.a.
            return matches.Select(a => new
                {
                    a,
                    exactArtifactId = string.Equals(a.ArtifactId, searchTerm, StringComparison.OrdinalIgnoreCase)
                })
                .Select(a => new
                {
                    a,
                    exactGroupId = string.Equals(a.a.GroupId, searchTerm, StringComparison.OrdinalIgnoreCase)
                })
                .OrderByDescending(a => a.a.exactArtifactId)
                .ThenByDescending(a => a.exactGroupId)
                .ThenByDescending(a => a.a.a.IsLocal)
                .ThenByDescending(a => a.a.a.Downloads)
                .Select(a => a.a.a);
        }

        /// <summary>
        /// Looks up one artifact in three tiers: the local database, then each connector's
        /// GetArtifactAsync, then each connector's GetArtifactDirectAsync. Connectors are awaited
        /// one at a time in order and the first non-null result wins; nothing here catches a
        /// connector exception.
        /// </summary>
        public async Task<MavenArtifact?> GetArtifactAsync(string? groupId, string? artifactId)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                throw new ArgumentNullException(nameof(groupId));
            if (string.IsNullOrWhiteSpace(artifactId))
                throw new ArgumentNullException(nameof(artifactId));

            // Only the first matching database row is used.
            var infos = await DB.MavenArtifacts_GetArtifactsAsync(this.FeedId, groupId, artifactId).ConfigureAwait(false);
            var info = infos.FirstOrDefault();
            if (info != null)
                return new MavenArtifact(info, null, null);

            foreach (var connector in this.Connectors)
            {
                if (await connector.GetArtifactAsync(groupId, artifactId).ConfigureAwait(false) is MavenArtifact cachedArtifact)
                    return cachedArtifact;
            }

            // This second pass starts only after every connector's first call returned null, so
            // direct lookups happen only when no connector had the artifact.
            foreach (var connector in this.Connectors)
            {
                if (await connector.GetArtifactDirectAsync(groupId, artifactId).ConfigureAwait(false) is MavenArtifact cachedArtifact)
                    return cachedArtifact;
            }

            return null;
        }

        /// <summary>
        /// Local version info is returned when the database holds at least one file for that exact
        /// version; otherwise connectors are asked.
        /// </summary>
        public async Task<FullMavenArtifactVersionInfo?> GetArtifactVersionAsync(string? groupId, string? artifactId, string? version)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                throw new ArgumentNullException(nameof(groupId));
            if (string.IsNullOrWhiteSpace(artifactId))
                throw new ArgumentNullException(nameof(artifactId));
            if (string.IsNullOrWhiteSpace(version))
                throw new ArgumentNullException(nameof(version));

            if (version != null)
            {
                using var db = new DB.Context();

                var info = await db.MavenArtifacts_GetArtifactFilesAsync(this.FeedId, groupId, artifactId, version).ConfigureAwait(false);
                if (info.Any())
                {
                    var artifactInfo = (await db.MavenArtifacts_GetArtifactsAsync(this.FeedId, groupId, artifactId).ConfigureAwait(false)).FirstOrDefault();
                    return await FullMavenArtifactVersionInfo.LoadAsync(artifactInfo, info).ConfigureAwait(false);
                }
            }

            // Select is lazy, so each connector's call starts only when the loop reaches its task;
            // connectors are therefore queried one after another and the first non-null answer is
            // returned. A connector that throws is skipped and the next one is tried.
            var tasks = this.Connectors.Select(c => c.GetArtifactVersionAsync(groupId, artifactId, version!));
            foreach (var task in tasks)
            {
                try
                {
                    if (await task.ConfigureAwait(false) is FullMavenArtifactVersionInfo versionInfo)
                        return versionInfo;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the version list from the local artifact row, if any, and merges in every
        /// connector's list.
        /// </summary>
        public async Task<MavenArtifactVersions?> GetAllArtifactVersionsAsync(string? groupId, string? artifactId)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                throw new ArgumentNullException(nameof(groupId));
            if (string.IsNullOrWhiteSpace(artifactId))
                throw new ArgumentNullException(nameof(artifactId));

            MavenArtifactVersions? allVersions = null;

            using (var db = new DB.Context())
            {
                var infos = await db.MavenArtifacts_GetArtifactsAsync(this.FeedId, groupId, artifactId).ConfigureAwait(false);
                var artifactInfo = infos.FirstOrDefault();
                if (artifactInfo != null)
                {
                    // Stored version strings are parsed with MavenVersion.Parse; the release
                    // version is set only when the stored text is not blank.
                    var versions = (await db.MavenArtifacts_GetArtifactVersionsAsync(this.FeedId, groupId, artifactId).ConfigureAwait(false)).Select(t => MavenVersion.Parse(t.Version_Text));
                    allVersions = new MavenArtifactVersions(
                        groupId,
                        artifactId,
                        versions,
                        artifactInfo.Updated_Date,
                        !string.IsNullOrWhiteSpace(artifactInfo.ReleaseVersion_Text) ? MavenVersion.Parse(artifactInfo.ReleaseVersion_Text) : null
                    );
                }
            }

            // Connector lists are fetched in parallel and folded in with
            // MavenArtifactVersions.Union in connector order, skipping null results. If there is
            // no local row and every connector returns null, the method returns null.
            foreach (var versionsResult in await Task.WhenAll(this.Connectors.Select(c => c.GetAllArtifactVersionsAsync(groupId, artifactId))).ConfigureAwait(false))
            {
                if (versionsResult != null)
                {
                    if (allVersions != null)
                        allVersions = MavenArtifactVersions.Union(allVersions, versionsResult);
                    else
                        allVersions = versionsResult;
                }
            }

            return allVersions;
        }

        /// <summary>
        /// All four identifiers must be non-blank. The package is the extension including its dot,
        /// as the ".pom" check in InstallPackageInternalAsync shows.
        /// </summary>
        public async Task<Stream?> OpenFileAsync(string groupId, string artifactId, string version, string? package, string? fileNameOverride = null)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                throw new ArgumentNullException(nameof(groupId));
            if (string.IsNullOrWhiteSpace(artifactId))
                throw new ArgumentNullException(nameof(artifactId));
            if (string.IsNullOrWhiteSpace(version))
                throw new ArgumentNullException(nameof(version));
            if (string.IsNullOrWhiteSpace(package))
                throw new ArgumentNullException(nameof(package));

            var matches = await DB.MavenArtifacts_GetArtifactFilesAsync(this.FeedId, groupId, artifactId, version, package, fileNameOverride).ConfigureAwait(false);
            var file = matches.FirstOrDefault();
            if (file != null)
            {
                // The stored name plus the extension gives the file name, e.g. group com.acme,
                // artifact lib, version 1.0, stored name lib-1.0 and package .jar give
                // com.acme/lib/1.0/lib-1.0.jar.
                var path = GetStoragePath(groupId, artifactId, version, file.FileName_Text + package);
                return await this.FileSystem.OpenReadAsync(path).ConfigureAwait(false);
            }

            // Connectors are tried in order and any exception moves on to the next one; the first
            // connector that returns without throwing ends the loop.
            foreach (var connector in this.Connectors)
            {
                try
                {
                    var stream = await connector.OpenFileAsync(groupId, artifactId, version, package!, fileNameOverride).ConfigureAwait(false);
                    // With connector caching on, the downloaded stream is installed as a cached
                    // file and the caller gets a new read stream over the stored copy. Without
                    // fileNameOverride the stored base name is artifactId-version, e.g. lib-1.0.
                    if (this.Data.Cache_Connectors_Indicator)
                        stream = await this.CacheConnectorPackageAsync(groupId, artifactId, version, package, fileNameOverride ?? (artifactId + "-" + version), stream!).ConfigureAwait(false);

                    return stream;
                }
                catch
                {
                }
            }

            return null;
        }
        /// <summary>
        /// Opens a stored file straight from a file row, with no database or connector lookup; the
        /// row supplies group, artifact, version, name and type.
        /// </summary>
        public Task<Stream> OpenFileAsync(MavenArtifactFiles_Extended file)
        {
            var path = GetStoragePath(file.GroupId_Text, file.ArtifactId_Text, file.Version_Text, file.FileName_Text + file.File_Type);
            return this.FileSystem.OpenReadAsync(path);
        }

        /// <summary>
        /// Returns the stored digest of a local file for the chosen algorithm; any algorithm value
        /// other than SHA1, SHA256 and SHA512 falls through to MD5.
        /// </summary>
        public async Task<byte[]?> GetArtifactHashAsync(string groupId, string artifactId, string version, string package, MavenArtifactHashAlgorithm algorithm, string? fileNameOverride = null)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                throw new ArgumentNullException(nameof(groupId));
            if (string.IsNullOrWhiteSpace(artifactId))
                throw new ArgumentNullException(nameof(artifactId));
            if (string.IsNullOrWhiteSpace(version))
                throw new ArgumentNullException(nameof(version));
            if (string.IsNullOrWhiteSpace(package))
                throw new ArgumentNullException(nameof(package));

            var matches = await DB.MavenArtifacts_GetArtifactFilesAsync(this.FeedId, groupId, artifactId, version, package, fileNameOverride).ConfigureAwait(false);
            var file = matches.FirstOrDefault();
            if (file != null)
            {
                var hash = algorithm switch
                {
                    MavenArtifactHashAlgorithm.SHA1 => file.File_SHA1_Bytes,
                    MavenArtifactHashAlgorithm.SHA256 => file.File_SHA256_Bytes,
                    MavenArtifactHashAlgorithm.SHA512 => file.File_SHA512_Bytes,
                    _ => file.File_MD5_Bytes,
                };

                // A row can lack SHA256 or SHA512; those are computed from the stored file on
                // demand and written back so later calls read them from the database. A missing
                // SHA1 or MD5 is returned as null.
                if (hash == null)
                {
                    if (algorithm == MavenArtifactHashAlgorithm.SHA256 || algorithm == MavenArtifactHashAlgorithm.SHA512)
                    {
                        // figure out the missing hashes
                        using var sha256 = HashFactory.GetSHA256();
                        using var sha512 = HashFactory.GetSHA512();
                        // Both digests come from one pass over the file, so asking for SHA256 also
                        // fills in SHA512.
                        await MultiHasher.ComputeHashesAsync(await this.OpenFileAsync(file.GroupId_Text, file.ArtifactId_Text, file.Version_Text, file.File_Type, file.FileName_Text), sha256, sha512).ConfigureAwait(false);
                        var sha256Bytes = sha256.Hash;
                        var sha512Bytes = sha512.Hash;

                        var artifactInfo = (await DB.MavenArtifacts_GetArtifactsAsync(this.FeedId, groupId, artifactId).ConfigureAwait(false)).FirstOrDefault();
                        // The upsert reuses the file row's SHA1, MD5, size, date and cached flag
                        // alongside the two newly computed digests, plus description and latest
                        // version from the artifact row.
                        await DB.MavenArtifacts_CreateOrUpdateArtifactAsync(
                            this.FeedId,
                            file.GroupId_Text,
                            file.ArtifactId_Text,
                            file.Version_Text,
                            file.File_Type,
                            file.FileName_Text,
                            file.File_SHA1_Bytes,
                            sha256Bytes,
                            sha512Bytes,
                            file.File_MD5_Bytes,
                            file.File_Size,
                            file.Updated_Date,
                            file.Cached_Indicator,
                            file.FileName_Text,
                            artifactInfo.Description_Text,
                            artifactInfo.LatestVersion_Text
                        ).ConfigureAwait(false);

                        hash = algorithm == MavenArtifactHashAlgorithm.SHA256 ? sha256Bytes : sha512Bytes;
                    }
                }

                return hash;
            }

            // With no local file, connectors are tried in order; the first that returns without
            // throwing decides the result, even when that result is null.
            foreach (var connector in this.Connectors)
            {
                try
                {
                    return await connector.GetArtifactHashAsync(groupId, artifactId, version, package, algorithm, fileNameOverride).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            return null;
        }
 

        /// <summary>
        /// The default base file name is artifactId-version, e.g. lib-1.0 for artifact lib at
        /// version 1.0.
        /// </summary>
        public Task InstallPackageAsync(string groupId, string artifactId, string version, string package, Stream packageStream)
        {
            return this.InstallPackageAsync(groupId, artifactId, version, package, artifactId + "-" + version, packageStream);
        }
        /// <summary>
        /// Installs as a non-cached file, then, once the install has finished, calls
        /// DeletePackageDeletionRecordAsync for that version on the same context.
        /// </summary>
        public async Task InstallPackageAsync(string groupId, string artifactId, string version, string package, string baseFileName, Stream packageStream)
        {
            using var db = new DB.Context();
            await this.InstallPackageInternalAsync(db, groupId, artifactId, version, package, baseFileName, packageStream, InstallPackageOptions.Default).ConfigureAwait(false);
            await this.DeletePackageDeletionRecordAsync(db, groupId, artifactId, version, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes ownership of the connector stream and disposes it after installing, then reopens
        /// the stored file so the caller reads local storage rather than the already consumed
        /// connector stream.
        /// </summary>
        private async Task<Stream> CacheConnectorPackageAsync(string groupId, string artifactId, string version, string package, string baseFileName, Stream packageStream)
        {
            using (packageStream)
            {
                using var db = new DB.Context();
                await this.InstallPackageInternalAsync(db, groupId, artifactId, version, package, baseFileName, packageStream, InstallPackageOptions.Cache).ConfigureAwait(false);
            }

            var path = GetStoragePath(groupId, artifactId, version, baseFileName + package);
            return await this.FileSystem.OpenReadAsync(path).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared install path for uploads and cached connector downloads; the caller owns and
        /// disposes the database context. Every string must be non-blank and the stream non-null.
        /// </summary>
        internal async Task InstallPackageInternalAsync(DB.Context db, string groupId, string artifactId, string version, string package, string baseFileName, Stream packageStream, InstallPackageOptions options)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                throw new ArgumentNullException(nameof(groupId));
            if (string.IsNullOrWhiteSpace(artifactId))
                throw new ArgumentNullException(nameof(artifactId));
            if (string.IsNullOrWhiteSpace(version))
                throw new ArgumentNullException(nameof(version));
            if (string.IsNullOrWhiteSpace(package))
                throw new ArgumentNullException(nameof(package));
            if (string.IsNullOrWhiteSpace(baseFileName))
                throw new ArgumentNullException(nameof(baseFileName));
            if (packageStream == null)
                throw new ArgumentNullException(nameof(packageStream));

            var path = GetStoragePath(groupId, artifactId, version, baseFileName + package);

            // The created file is wrapped in PositionStream, and its Position after the copy is
            // taken as the file length.
            var fileStream = await this.FileSystem.CreateFileAsync(path);
            using var packageFileStream = new PositionStream(fileStream);

            Stream? streamToScrapePomMetadata = null;
            // A POM must be read twice, once for copying and hashing and once for XML parsing. A
            // seekable input is simply rewound later; otherwise the content is buffered in memory
            // and that buffer replaces the input, rewound to the start for the copy. The extension
            // check ignores case.
            if (string.Equals(package, ".pom", StringComparison.OrdinalIgnoreCase))
            {
                if (packageStream.CanSeek)
                {
                    streamToScrapePomMetadata = packageStream;
                }
                else
                {
                    streamToScrapePomMetadata = new MemoryStream();
                    packageStream.CopyTo(streamToScrapePomMetadata);
                    packageStream = streamToScrapePomMetadata;
                    packageStream.Position = 0;
                }
            }


            using var sha1 = HashFactory.GetSHA1();
            using var sha256 = HashFactory.GetSHA256();
            using var sha512 = HashFactory.GetSHA512();
            using var MD5 = HashFactory.GetMD5();

            // One pass writes the file to storage and feeds all four hash algorithms.
            await MultiHasher.CopyAndComputeHashesAsync(packageStream, packageFileStream, sha1, sha256, sha512, MD5).ConfigureAwait(false);

            var sha1Bytes = sha1.Hash;
            var sha256Bytes = sha256.Hash;
            var sha512Bytes = sha512.Hash;
            var md5Bytes = MD5.Hash;
            var fileLength = packageFileStream.Position;

            byte[]? descripionText = null;
            string? nameText = null;
            // Name and description come from the project element's name and description children
            // in the root namespace. Values are trimmed and blank ones ignored; the description is
            // stored as UTF-8 without a byte order mark. Any parse error leaves both null and the
            // install still completes.
            if (streamToScrapePomMetadata != null)
            {
                try
                {
                    streamToScrapePomMetadata.Position = 0;
                    var pom = XDocument.Load(streamToScrapePomMetadata);
                    var ns = pom.Root!.Name.Namespace;
                    var project = pom.Element(ns + "project");
                    if (project != null)
                    {
                        var name = (string?)project.Element(ns + "name");
                        if (!string.IsNullOrWhiteSpace(name))
                            nameText = name.Trim();

                        var desc = (string?)project.Element(ns + "description");
                        if (!string.IsNullOrWhiteSpace(desc))
                            descripionText = new UTF8Encoding(false).GetBytes(desc.Trim());
                    }
                }
                catch
                {
                }
            }

            var existingVersions = await db.MavenArtifacts_GetArtifactVersionsAsync(this.FeedId, groupId, artifactId).ConfigureAwait(false);
            // The latest version is taken from the versions already in the database. This read
            // happens before the upsert, so on the first upload of an artifact the list is empty
            // and the version being installed becomes the latest. The version being installed is
            // compared against the existing versions, so a higher upload becomes the latest.
            var latestVersion = existingVersions
                .Select(v => MavenVersion.Parse(v.Version_Text))
                .Append(MavenVersion.Parse(version))
                .OrderByDescending(v => v)
                .First();

            // The cached flag comes from the Cache option, so InstallPackageAsync uploads are
            // stored as non-cached and copies made by CacheConnectorPackageAsync as cached.
            await db.MavenArtifacts_CreateOrUpdateArtifactAsync(
                this.FeedId,
                groupId,
                artifactId,
                version,
                package,
                baseFileName,
                sha1Bytes,
                sha256Bytes,
                sha512Bytes,
                md5Bytes,
                fileLength,
                DateTime.UtcNow,
                options.HasFlag(InstallPackageOptions.Cache),
                nameText,
                descripionText,
                latestVersion.OriginalString
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes the version, then records the deletion when the feed has an active replication
        /// configuration.
        /// </summary>
        public async Task DeleteArtifactVersionAsync(string groupId, string artifactId, string version)
        {
            using var db = new DB.Context();
            await this.DeleteArtifactVersionInternalAsync(db, groupId, artifactId, version).ConfigureAwait(false);
            await this.RecordPackageDeleteAsync(db, groupId, artifactId, version, null).ConfigureAwait(false);
        }

        /// <summary>
        /// The new latest version is the highest remaining version once the one being deleted is
        /// excluded by a case-insensitive text match; it is null when no other version remains. For
        /// versions 1.0, 1.1 and 2.0, deleting 2.0 yields 1.1.
        /// </summary>
        internal async Task DeleteArtifactVersionInternalAsync(DB.Context db, string groupId, string artifactId, string version)
        {
            var versions = await db.MavenArtifacts_GetArtifactVersionsAsync(this.FeedId, groupId, artifactId).ConfigureAwait(false);
            var newLatestVersion = versions
                .Select(v => new { v, parsed = MavenVersion.Parse(v.Version_Text) })
                .Where(a => !string.Equals(a.parsed.OriginalString, version, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(a => a.parsed)
                .Select(a => a.parsed)
                .Select(a => a.OriginalString)
                .FirstOrDefault();

            await db.MavenArtifacts_DeleteArtifactAsync(this.FeedId, groupId, artifactId, version, null, newLatestVersion).ConfigureAwait(false);

            try
            {
                // An empty file name gives the version folder with a trailing slash, e.g.
                // com.acme/lib/1.0/, which is trimmed before the recursive delete. A failure is
                // only logged because the database rows are already removed.
                var deletePath = GetStoragePath(groupId, artifactId, version, string.Empty).TrimEnd('/');
                await this.FileSystem.DeleteDirectoryAsync(deletePath, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this.LogWarning("Could not remove package file: " + ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Each connector row is wrapped in a MavenConnector.
        /// </summary>
        internal override Connector GetFeedConnector(Connectors c)
        {
            return new MavenConnector(c);
        }


        /// <summary>
        /// Per-file values marked for slim serialization: update time, download count, last
        /// download time and file type.
        /// </summary>
        [SlimSerializable]
        private sealed class FeedSyncData
        {
            [SlimSerializable]
            public DateTime UpdatedDate { get; set; }
            [SlimSerializable]
            public int DownloadCount { get; set; }
            [SlimSerializable]
            public DateTime? LastDownloadedDate { get; set; }
            [SlimSerializable]
            public string? FileType { get; set; }
        }

        /// <summary>
        /// Purging performs no work for this feed type; the returned task is already complete.
        /// </summary>
        internal override Task PurgeFeedAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Database deletes for all cached rows run in one transaction; the matching files are
        /// removed afterwards, outside it.
        /// </summary>
        public override async Task ClearCacheAsync()
        {
            List<(MavenArtifactFiles_Extended file, string newLatestVersion)>? cachedPackages;

            using (var db = new DB.Context())
            {
                db.BeginTransaction();

                // find cached packages 
                var matches = await db.MavenArtifacts_GetArtifactFilesAsync(this.FeedId, null, null, null, null, null).ConfigureAwait(false);

                // Rows are grouped per group and artifact so that each cached row carries the
                // latest version of its own artifact. Only non-cached rows are considered, so the
                // result is the highest version that remains after the cached rows are deleted.
                cachedPackages = matches
                    .GroupBy(v => (v.GroupId_Text, v.ArtifactId_Text))
                    .SelectMany(p => p.Where(pv => pv.Cached_Indicator == true), (p, pv) => (p, pv))
                    .Select(a => (
                        a.pv,
                        newLatestVersion: a.p.Where(lv => lv.Cached_Indicator != true)
                            .OrderByDescending(lv => MavenVersion.Parse(lv.Version_Text))
                            .Select(lv => lv.Version_Text)
                            .FirstOrDefault()
                    ))
                    .ToList();

                foreach (var package in cachedPackages)
                {
                    // Each call names both the version and the file type of the cached row, and
                    // passes the new latest version computed above.
                    await db.MavenArtifacts_DeleteArtifactAsync(this.FeedId, package.file.GroupId_Text, package.file.ArtifactId_Text, package.file.Version_Text, package.file.File_Type, package.newLatestVersion).ConfigureAwait(false);
                    // no need to record cache deletes
                }

                db.CommitTransaction();
            }

            // delete cached files (after committing transaction to minimize risk that transaction fails BUT files have been deleted)
            foreach (var package in cachedPackages)
            {
                try
                {
                    // Each file failure is logged and skipped so the remaining cached files are
                    // still removed.
                    await this.FileSystem.DeleteFileAsync(GetStoragePath(package.file.GroupId_Text, package.file.ArtifactId_Text, package.file.Version_Text, package.file.FileName_Text + package.file.File_Type)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    this.LogWarning("Could not delete artifact file: " + ex.Message, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Calls the same routine as RecordPackageDeleteAsync with the same lowercased UTF-8 keys
        /// but a null date, and does so regardless of replication settings. A null group or file
        /// type becomes an empty byte array.
        /// </summary>
        private Task DeletePackageDeletionRecordAsync(DB.Context db, string? group, string name, object? version, string? fileType)
        {
            return db.Packages_RecordPackageDeleteAsync(
                this.FeedId,
                PrivobexLib.UTF8Encoding.GetBytes(group?.ToLowerInvariant() ?? string.Empty),
                PrivobexLib.UTF8Encoding.GetBytes(name.ToLowerInvariant()),
                PrivobexLib.UTF8Encoding.GetBytes(version.ToString()!.ToLowerInvariant()),
                PrivobexLib.UTF8Encoding.GetBytes(fileType?.ToLowerInvariant() ?? string.Empty),
                null);
        }
        /// <summary>
        /// Writes a record only when the feed has active replication. Group, name, version text and
        /// file type are lowercased and UTF-8 encoded, null group or file type becomes an empty
        /// byte array, and the current UTC time is stored.
        /// </summary>
        private Task RecordPackageDeleteAsync(DB.Context db, string? group, string name, object? version, string? fileType)
        {
            if (this.HasActiveReplicationConfiguration)
            {
                return db.Packages_RecordPackageDeleteAsync(
                    this.FeedId,
                    PrivobexLib.UTF8Encoding.GetBytes(group?.ToLowerInvariant() ?? string.Empty),
                    PrivobexLib.UTF8Encoding.GetBytes(name.ToLowerInvariant()),
                    PrivobexLib.UTF8Encoding.GetBytes(version.ToString()!.ToLowerInvariant()),
                    PrivobexLib.UTF8Encoding.GetBytes(fileType?.ToLowerInvariant() ?? string.Empty),
                    DateTime.UtcNow);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Segments are joined with forward slashes without escaping, e.g. com.acme, lib, 1.0 and
        /// lib-1.0.pom give com.acme/lib/1.0/lib-1.0.pom.
        /// </summary>
        private static string GetStoragePath(string group, string name, string version, string fileName) => $"{group}/{name}/{version}/{fileName}";

        /// <summary>
        /// Identifies one artifact version: group and artifact compare case-insensitively, the
        /// version by its == operator.
        /// </summary>
        private readonly struct MavenRetentionKey : IEquatable<MavenRetentionKey>
        {
            public MavenRetentionKey(string? groupId, string? artifactId, PackageVersion<MavenVersion> version)
            {
                this.GroupId = groupId;
                this.ArtifactId = artifactId;
                this.Version = version;
            }

            public string? GroupId { get; }
            public string? ArtifactId { get; }
            public PackageVersion<MavenVersion> Version { get; }

            public bool Equals(MavenRetentionKey other)
            {
                return string.Equals(this.GroupId, other.GroupId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(this.ArtifactId, other.ArtifactId, StringComparison.OrdinalIgnoreCase)
                    && this.Version == other.Version;
            }

            public override bool Equals([NotNullWhen(true)] object? obj) => obj is MavenRetentionKey other && this.Equals(other);

            /// <summary>
            /// Both strings are hashed case-insensitively to match Equals; null strings hash as
            /// empty strings and a null version contributes zero.
            /// </summary>
            public override int GetHashCode()
            {
                return HashCode.Combine(
                    StringComparer.OrdinalIgnoreCase.GetHashCode(this.GroupId ?? string.Empty),
                    StringComparer.OrdinalIgnoreCase.GetHashCode(this.ArtifactId ?? string.Empty),
                    this.Version?.GetHashCode() ?? 0);
            }
        }
    }
}

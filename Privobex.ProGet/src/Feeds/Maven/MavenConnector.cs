/*
 * Reads a remote Maven repository over HTTP and a per-connector SQLite index of artifacts, and
 * turns both into artifact, version, file and hash results. Remote URLs are built from
 * ConnectorUrl by turning the groupId's dots into path segments and adding the artifactId and a
 * version folder. Most requests go through the base class's cached response helpers. Many entry
 * points first screen a "groupId:artifactId" key with IsPackageIncluded and return null or an
 * empty result when it is excluded. Generic snapshot versions are resolved by reading the
 * maven-metadata.xml inside the snapshot's own folder. Each index query opens its own connection,
 * which stays open only while its results are being enumerated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Web;
using Microsoft.Extensions.DependencyInjection;
using String = System.String;

#nullable enable

namespace Privobex.ProGet.Feeds.Maven
{
    public sealed class MavenConnector : Connector
    {
        /// <summary>
        /// Compared against the trimmed ConnectorUrl, so it is written without a trailing slash.
        /// </summary>
        public const string MavenCentralUrl = "https://repo1.maven.org/maven2";

        public MavenConnector(Connectors connector)
            : base(connector)
        {
        }
        public MavenConnector(string? url)
            : base(url, FeedType.Maven)
        {
        }

        public new string? ConnectorUrl=> base.ConnectorUrl?.TrimEnd('/');

        public bool IsMavenCentral => string.Equals(this.ConnectorUrl, MavenCentralUrl, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// An unset configuration value counts as false.
        /// </summary>
        public bool ExactMatchOnly => this.Config.ExactMatchOnly ?? false;

        public override bool IsPublicRepository => this.ConnectorUrl!.Contains("repo1.maven.org");

        /// <summary>
        /// Unlike GetArtifactAsync, this skips the local index and asks the remote repository for
        /// its version list. A null from GetAllArtifactVersionsAsync, which covers any fetch or
        /// parse failure, becomes null here.
        /// </summary>
        public async Task<MavenArtifact?> GetArtifactDirectAsync(string groupId, string artifactId)
        {
            if (!this.IsPackageIncluded(groupId + ":" + artifactId))
                return null;

            if (await this.GetAllArtifactVersionsAsync(groupId, artifactId).ConfigureAwait(false) is MavenArtifactVersions info)
                return new MavenArtifact(info);
            else
                return null;
        }
        /// <summary>
        /// Reads the group-level maven-metadata.xml and returns the plugin entries it lists,
        /// keeping only those whose "groupId:artifactId" key passes IsPackageIncluded. For example,
        /// "org.apache.maven.plugins" is fetched from
        /// ".../org/apache/maven/plugins/maven-metadata.xml".
        /// </summary>
        public async Task<IEnumerable<MavenConnectorPlugin>?> GetGroupMetadataAsync(string groupId)
        {
            try
            {
                var metadataUri = $"{this.ConnectorUrl}/{Uri.EscapeUriString(groupId).Replace('.', '/')}/maven-metadata.xml";
                using var response = await GetCachedResponseAsync(metadataUri).ConfigureAwait(false);
                using var stream = response.GetContentStream();
                var document = XDocument.Load(stream);
                var plugins = from p in document.Root!.Element("plugins")!.Elements("plugin")
                              select new MavenConnectorPlugin
                              {
                                  Name = p.Element("name")!.Value,
                                  Prefix = p.Element("prefix")!.Value,
                                  ArtifactId = p.Element("artifactId")!.Value
                              };

                return plugins.Where(p => this.IsPackageIncluded(groupId + ":" + p.ArtifactId));
            }
            catch
            {
                // An unreachable document, or one whose root or plugins element is missing, yields
                // null rather than an exception.
                return null;
            }
        }
        /// <summary>
        /// Blank IDs throw before any request is made. After that, any failure to fetch or parse
        /// the artifact-level metadata yields null.
        /// </summary>
        public async Task<MavenArtifactVersions?> GetAllArtifactVersionsAsync(string groupId, string artifactId)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                throw new ArgumentNullException(nameof(groupId));
            if (string.IsNullOrWhiteSpace(artifactId))
                throw new ArgumentNullException(nameof(artifactId));

            var metadataUri = $"{this.ConnectorUrl}/{Uri.EscapeUriString(groupId).Replace('.', '/')}/{Uri.EscapeUriString(artifactId)}/maven-metadata.xml";
            try
            {
                using var response = await GetCachedResponseAsync(metadataUri).ConfigureAwait(false);
                using var responseStream = response.GetContentStream();
                using var xmlReader = XmlReader.Create(responseStream);
                var versions = MavenArtifactVersions.FromXml(xmlReader);

                // load metadata for each SNAPSHOT generically
                var genericSnapshotVersions = versions.Versions.OfType<MavenVersion.StandardVersion>()
                    .Where(v => string.Equals(v.Qualifier, "SNAPSHOT") || (v.Qualifier ?? string.Empty).EndsWith("-SNAPSHOT"))
                    .ToArray();
                // Each generic snapshot listed in the artifact metadata is swapped for the
                // versions in that snapshot folder's own metadata. These folders are fetched
                // concurrently.
                if (genericSnapshotVersions.Any())
                {
                    var snapshotVersions = (await Task.WhenAll(
                        genericSnapshotVersions.Select(
                            async v =>
                            {
                                var uri = $"{this.ConnectorUrl}/{Uri.EscapeUriString(groupId).Replace('.', '/')}/{Uri.EscapeUriString(artifactId)}/{Uri.EscapeUriString(v.OriginalString)}/maven-metadata.xml";
                                try
                                {
                                    using var metadataResponse = await GetCachedResponseAsync(uri).ConfigureAwait(false);
                                    using var metadataResponseStream = metadataResponse.GetContentStream();
                                    using var metadataXmlReader = XmlReader.Create(metadataResponseStream);
                                    return MavenArtifactVersions.FromXml(metadataXmlReader).Versions;
                                }
                                catch
                                {
                                    // A snapshot whose folder metadata cannot be read contributes
                                    // nothing, so that snapshot version disappears from the result
                                    // instead of failing the whole call.
                                    return Enumerable.Empty<MavenVersion>();
                                }
                            })).ConfigureAwait(false))
                        .SelectMany(v => v);

                    // Except removes the generic snapshot entries and also collapses duplicate
                    // versions by MavenVersion equality. The resolved snapshot versions are
                    // appended after the remaining ones, and LastUpdated and Release are carried
                    // over unchanged.
                    versions = new MavenArtifactVersions(versions.GroupId, versions.ArtifactId, versions.Versions.Except(genericSnapshotVersions).Concat(snapshotVersions), versions.LastUpdated, versions.Release);
                }

                return versions;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the live response stream, which the caller must dispose. An excluded package
        /// gives null, and errors from building or sending the request propagate.
        /// </summary>
        public async Task<Stream?> OpenFileAsync(string groupId, string artifactId, string version, string packageType, string? fileNameOverride = null)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                throw new ArgumentNullException(nameof(groupId));
            if (string.IsNullOrWhiteSpace(artifactId))
                throw new ArgumentNullException(nameof(artifactId));
            if (string.IsNullOrWhiteSpace(version))
                throw new ArgumentNullException(nameof(version));
            if (string.IsNullOrWhiteSpace(packageType))
                throw new ArgumentNullException(nameof(packageType));

            if (!this.IsPackageIncluded(groupId + ":" + artifactId))
                return null;

            var v = MavenVersion.Parse(version);
            // Timestamped snapshot files live in the folder named after their generic snapshot
            // version, so the folder uses GenericSnapshot while the file name keeps the full
            // version. Non-snapshot versions use the version for both.
            var targetParentVersion = v.GenericSnapshot?.OriginalString ?? version;

            // packageType is appended straight after the file name with no separator. For example,
            // artifactId "core", version "2.1" and packageType ".jar" give
            // ".../core/2.1/core-2.1.jar".
            var remoteFileUrl = string.Format(
                "{0}/{1}/{2}/{3}/{5}{4}",
                this.ConnectorUrl,
                Uri.EscapeUriString(groupId).Replace('.', '/'),
                Uri.EscapeUriString(artifactId),
                Uri.EscapeUriString(targetParentVersion),
                Uri.EscapeUriString(packageType),
                Uri.EscapeUriString(fileNameOverride ?? (artifactId + "-" + version))
                );
            var request = await CreateWebRequestAsync(remoteFileUrl).ConfigureAwait(false);

            var response = await request.GetResponseAsync().ConfigureAwait(false);

            try
            {
                return response.GetResponseStream();
            }
            catch
            {
                // Closes the response only when the stream cannot be obtained, then rethrows. A
                // failure while closing is swallowed so the original exception is the one that
                // surfaces.
                try { response.Close(); } catch { }
                throw;
            }
        }
        /// <summary>
        /// Fetches the checksum file stored beside an artifact file and decodes its hexadecimal
        /// text into bytes.
        /// </summary>
        public async Task<byte[]> GetArtifactHashAsync(
            string groupId,
            string artifactId,
            string version,
            string packageType,
            MavenArtifactHashAlgorithm hashAlgorithm,
            string? fileNameOverride = null
            )
        {
            if (string.IsNullOrWhiteSpace(groupId))
                throw new ArgumentNullException(nameof(groupId));
            if (string.IsNullOrWhiteSpace(artifactId))
                throw new ArgumentNullException(nameof(artifactId));
            if (string.IsNullOrWhiteSpace(version))
                throw new ArgumentNullException(nameof(version));
            if (string.IsNullOrWhiteSpace(packageType))
                throw new ArgumentNullException(nameof(packageType));

            var v = MavenVersion.Parse(version);
            var targetParentVersion = v.GenericSnapshot?.OriginalString ?? version;

            // The checksum URL is the artifact file URL plus "." and the lower-cased enum name of
            // hashAlgorithm. For example, core-2.1 with ".jar" gives a name of the form
            // "core-2.1.jar.<algorithm>".
            var remoteFileUrl = string.Format(
                "{0}/{1}/{2}/{3}/{4}{5}.{6}",
                this.ConnectorUrl,
                Uri.EscapeUriString(groupId).Replace('.', '/'),
                Uri.EscapeUriString(artifactId),
                Uri.EscapeUriString(targetParentVersion),
                Uri.EscapeUriString(fileNameOverride == null ? artifactId + "-" + version : fileNameOverride),
                Uri.EscapeUriString(packageType),
                hashAlgorithm.ToString().ToLowerInvariant()
                );

            using var streamReader = await GetCachedTextReaderAsync(remoteFileUrl).ConfigureAwait(false);

            var s = await streamReader.ReadToEndAsync().ConfigureAwait(false);
            // pad odd-length strings
            if ((s.Length % 2) != 0)
                s = "0" + s;
            return HexString.Parse(s).ToByteArray();
        }
        /// <summary>
        /// Lists the file names in a version folder by scraping the repository's HTML directory
        /// page. It returns an empty array for an excluded package or on any fetch or read failure.
        /// </summary>
        public async Task<string[]> GetFileList(string groupId, string artifactId, string version)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                throw new ArgumentNullException(nameof(groupId));
            if (string.IsNullOrWhiteSpace(artifactId))
                throw new ArgumentNullException(nameof(artifactId));
            if (string.IsNullOrWhiteSpace(version))
                throw new ArgumentNullException(nameof(version));

            if (!this.IsPackageIncluded(groupId + ":" + artifactId))
                return [];

            var v = MavenVersion.Parse(version);
            var targetParentVersion = v.GenericSnapshot?.OriginalString ?? version;

            // The trailing slash asks for the folder itself, which is what returns the listing
            // page.
            var folderUri = string.Format(
                "{0}/{1}/{2}/{3}/",
                this.ConnectorUrl,
                Uri.EscapeUriString(groupId).Replace('.', '/'),
                Uri.EscapeUriString(artifactId),
                Uri.EscapeUriString(targetParentVersion)
                );

            try
            {
                using var response = await GetCachedResponseAsync(folderUri).ConfigureAwait(false);
                using var stream = response.GetContentStream();
                using var TextReader = new StreamReader(stream, PrivobexLib.UTF8Encoding);

                var responseHtml = await TextReader.ReadToEndAsync().ConfigureAwait(false);
                // Captures the text inside each anchor element rather than its href.
                var filePattern = new Regex(@"<a\s+[^>]*?href="".+"".*>(?<file>[^""]*)</a>", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture);

                // The parent-directory link "../" is dropped so only the folder's own entries
                // remain.
                return (from m in filePattern.Matches(responseHtml).Cast<Match>() select m.Groups["file"].Value into f where f != "../" select f).ToArray();
            }
            catch { }

            return [];
        }
        /// <summary>
        /// Builds the artifact from the local index rather than the remote metadata. A missing
        /// index or no matching rows gives null.
        /// </summary>
        public async Task<MavenArtifact?> GetArtifactAsync(string groupId, string artifactId)
        {
            if (!this.IsPackageIncluded(groupId + ":" + artifactId))
                return null;

            var results = (from d in this.GetArtifact(groupId, artifactId) select d).ToList();
            if (results.Count == 0)
                return null;

            return new MavenArtifact(groupId, artifactId, await this.GetMavenArtifactsDataAsync(results).ToListAsync().ConfigureAwait(false));
        }
        /// <summary>
        /// Combines the remote POM with any index rows for the same version. The POM name is
        /// "&lt;artifactId&gt;-&lt;version&gt;.pom", placed under the generic snapshot folder when
        /// there is one.
        /// </summary>
        public async Task<FullMavenArtifactVersionInfo?> GetArtifactVersionAsync(string groupId, string artifactId, string version)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                throw new ArgumentNullException(nameof(groupId));
            if (string.IsNullOrWhiteSpace(artifactId))
                throw new ArgumentNullException(nameof(artifactId));
            if (string.IsNullOrWhiteSpace(version))
                throw new ArgumentNullException(nameof(version));

            if (!this.IsPackageIncluded(groupId + ":" + artifactId))
                return null;

            var v = MavenVersion.Parse(version);
            var targetParentVersion = v.GenericSnapshot?.OriginalString ?? version;

            var descriptorUri = string.Format(
                "{0}/{1}/{2}/{3}/{2}-{4}.pom",
                this.ConnectorUrl,
                Uri.EscapeUriString(groupId).Replace('.', '/'),
                Uri.EscapeUriString(artifactId),
                Uri.EscapeUriString(targetParentVersion),
                Uri.EscapeUriString(version)
                );
            // The index is queried with the folder version, so rows for a timestamped snapshot are
            // looked up under its generic snapshot version.
            var documents = GetArtifactVersion(groupId, artifactId, targetParentVersion).ToList();

            try
            {
                using var response = await GetCachedResponseAsync(descriptorUri).ConfigureAwait(false);
                using var stream = response.GetContentStream();

                // The stream is disposed as soon as this statement completes, so only what the
                // constructor reads from it during construction is kept.
                return new FullMavenArtifactVersionInfo(groupId, artifactId, version, stream, documents);
            }
            catch
            {
                // If the POM cannot be fetched, index rows alone still produce a result. Only when
                // both sources are empty is null returned.
                if (!documents.Any())
                    return null;

                return new FullMavenArtifactVersionInfo(groupId, artifactId, version, null, documents);
            }
        }
        /// <summary>
        /// Matches group IDs containing the term anywhere, using SQLite's LIKE. Any % or _ in the
        /// term acts as a wildcard, and ASCII letters match regardless of case. Because this is an
        /// iterator, the database is opened only when enumeration starts. With no index file, the
        /// sequence is empty.
        /// </summary>
        public IEnumerable<string> SearchGroups(string searchTerm)
        {
            using var db = this.OpenDatabase();
            if (db == null)
                yield break;

            using var command = new SQLiteCommand("SELECT DISTINCT GroupId FROM MavenArtifacts WHERE GroupId LIKE @SearchTerm", db);
            command.Parameters.AddWithValue("@SearchTerm", "%" + searchTerm + "%");
            using var reader = command.ExecuteReader();
            while (reader.Read())
                yield return reader.GetString(0);
        }
        public IEnumerable<string> GetArtifactsInGroup(string groupId)
        {
            using var db = this.OpenDatabase();
            if (db == null)
                yield break;

            using var command = new SQLiteCommand("SELECT ArtifactId FROM MavenArtifacts WHERE GroupId = @GroupId", db);
            // A null groupId is matched as the empty string.
            command.Parameters.AddWithValue("@GroupId", groupId ?? string.Empty);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                yield return reader.GetString(0);
        }
        public async Task<IReadOnlyList<MavenArtifact>> SearchAsync(string searchTerm)
        {
            // Take caps the raw index rows at 1000 before grouping. Several versions of one
            // artifact each use up a row, so fewer than 1000 artifacts may be returned.
            var results = Search(searchTerm ?? string.Empty).Take(1000).GroupBy(r => new { r.GroupId, r.ArtifactId }).Where(g => this.IsPackageIncluded(g.Key.GroupId + ":" + g.Key.ArtifactId)).ToList();
            if (results.Count == 0)
            {
                // When the index finds nothing, the term is treated as "group/artifact". It is
                // lower-cased, split at the first slash and trimmed. For example, "Org.Foo / Bar"
                // becomes "org.foo" and "bar". A term without a slash gives one part, which is
                // then used as both groupId and artifactId.
                var parts = searchTerm?.ToLower()?.Split(['/'], 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts == null)
                    return Array.Empty<MavenArtifact>();

                if (await this.GetArtifactDirectAsync(parts.FirstOrDefault()!, parts.LastOrDefault()!).ConfigureAwait(false) is MavenArtifact a)
                    return new[] { a };
                else
                    return Array.Empty<MavenArtifact>();
            }

            // Version data for each matched artifact is built concurrently, and results keep the
            // order of the grouped index rows.
            var results2 = await Task.WhenAll(results.Select(async g =>
            {
                var groupId = g.Key.GroupId;
                var artifactId = g.Key.ArtifactId;
                return new MavenArtifact(groupId, artifactId, await this.GetMavenArtifactsDataAsync(g).ToListAsync().ConfigureAwait(false));
            })).ConfigureAwait(false);

            return results2;
        }

        private SQLiteConnection? OpenDatabase()
        {
            // Each connector has its own index file under the Maven library storage root, in a
            // folder named "C" plus the connector ID. For example, connector 7 reads
            // ".../C7/index.sqlite3".
            var dbPath = Path.Combine(ProGetConfig.Storage.MavenArtifactLibrary, "C" + this.ConnectorId, "index.sqlite3");
            if (!Privobex.IO.FileEx.Exists(dbPath))
                return null;

            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = dbPath
            };

            // The second constructor argument is set only for paths that begin with a backslash,
            // such as network share paths.
            var db = new SQLiteConnection(builder.ToString(), dbPath.StartsWith('\\'));
            db.Open();

            return db;
        }
        /// <summary>
        /// Runs the term as a full-text MATCH query against MavenArtifactsFTS, so the term is read
        /// with FTS query syntax. It then joins back to MavenArtifacts so each hit carries the full
        /// row that QueryResult expects.
        /// </summary>
        private IEnumerable<QueryResult> Search(string searchTerm)
        {
            using var db = this.OpenDatabase();
            if (db == null)
                yield break;

            using var command = new SQLiteCommand(@"SELECT MA.*
                                                  FROM MavenArtifactsFTS MA_FTS
                                                       INNER JOIN MavenArtifacts MA
                                                               ON MA.GroupId = MA_FTS.GroupId
                                                              AND MA.ArtifactId = MA_FTS.ArtifactId
                                                 WHERE MavenArtifactsFTS MATCH @SearchTerm", db);

            command.Parameters.AddWithValue("@SearchTerm", searchTerm);

            using var reader = command.ExecuteReader();
            while (reader.Read())
                yield return new QueryResult(reader);
        }
        /// <summary>
        /// Returns one row per indexed version of the artifact. The connection stays open until the
        /// caller finishes enumerating.
        /// </summary>
        private IEnumerable<QueryResult> GetArtifact(string groupId, string artifactId)
        {
            using var db = this.OpenDatabase();
            if (db == null)
                yield break;
            
            using var command = new SQLiteCommand("SELECT * FROM MavenArtifacts WHERE GroupId = @GroupId AND ArtifactId = @ArtifactId", db);
            command.Parameters.AddWithValue("@GroupId", groupId ?? string.Empty);
            command.Parameters.AddWithValue("@ArtifactId", artifactId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                yield return new QueryResult(reader);
        }
        /// <summary>
        /// Narrows GetArtifact to a single version string, compared exactly.
        /// </summary>
        private IEnumerable<QueryResult> GetArtifactVersion(string groupId, string artifactId, string version)
        {
            using var db = this.OpenDatabase();
            if (db == null)
                yield break;

            using var command = new SQLiteCommand("SELECT * FROM MavenArtifacts WHERE GroupId = @GroupId AND ArtifactId = @ArtifactId AND Version = @Version", db);
            command.Parameters.AddWithValue("@GroupId", groupId ?? string.Empty);
            command.Parameters.AddWithValue("@ArtifactId", artifactId);
            command.Parameters.AddWithValue("@Version", version);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                yield return new QueryResult(reader);
        }

        /// <summary>
        /// Turns index rows into per-version display data. A version ending in "-SNAPSHOT" is
        /// replaced by the Latest value from that snapshot folder's metadata. A bare "SNAPSHOT"
        /// qualifier is not resolved here.
        /// </summary>
        private async IAsyncEnumerable<MavenArtifact.ConnectorArtifactData> GetMavenArtifactsDataAsync(IEnumerable<QueryResult> docs)
        {
            foreach (var d in docs)
            {
                var packageData = new MavenArtifact.ConnectorArtifactData
                {
                    Version = MavenVersion.Parse(d.Version),
                    Name = d.Name,
                    Description = d.Description
                };

                if (packageData.Version.OriginalString.EndsWith("-SNAPSHOT"))
                {
                    var uri = $"{this.ConnectorUrl}/{Uri.EscapeUriString(d.GroupId).Replace('.', '/')}/{Uri.EscapeUriString(d.ArtifactId)}/{Uri.EscapeUriString(packageData.Version.OriginalString)}/maven-metadata.xml";
                    // A failure here is not caught. It ends the enumeration, and the exception
                    // reaches whoever awaits the list.
                    using var response = await GetCachedResponseAsync(uri).ConfigureAwait(false);
                    using var responseStream = response.GetContentStream();
                    using var xmlReader = XmlReader.Create(responseStream);
                    var metadataVersions = MavenArtifactVersions.FromXml(xmlReader);
                    packageData.Version = metadataVersions.Latest;
                }

                yield return packageData;
            }
        }

        /// <summary>
        /// Maps one MavenArtifacts row by column position, so the table's first ten columns must
        /// stay in this order. Only the first three are read without a null check.
        /// </summary>
        internal sealed class QueryResult
        {
            public QueryResult(SQLiteDataReader r)
            {
                this.GroupId = r.GetString(0);
                this.ArtifactId = r.GetString(1);
                this.Version = r.GetString(2);
                this.Name = !r.IsDBNull(3) ? r.GetString(3) : null;
                this.Description = !r.IsDBNull(4) ? r.GetString(4) : null;
                // The stored integer is read as DateTime ticks.
                this.LastModified = !r.IsDBNull(5) ? new DateTime(r.GetInt64(5)) : null;
                this.Size = !r.IsDBNull(6) ? r.GetInt64(6) : null;
                this.Hash = !r.IsDBNull(7) ? r.GetString(7) : null;
                this.Classifier = !r.IsDBNull(8) ? r.GetString(8) : null;
                this.Packaging = !r.IsDBNull(9) ? r.GetString(9) : null;
            }
            public string GroupId { get; }
            public string ArtifactId { get; }
            public string Version { get; }
            public string? Name { get; }
            public string? Description { get; }
            public DateTime? LastModified { get; }
            public long? Size { get; }
            public string? Hash { get; }
            public string? Classifier { get; }
            public string? Packaging { get; }
        }
        /// <summary>
        /// A plugin entry from group-level metadata.
        /// </summary>
        public sealed class MavenConnectorPlugin : IEquatable<MavenConnectorPlugin>
        {
            public string Name { get; set; } = null!;
            public string Prefix { get; set; } = null!;
            public string ArtifactId { get; set; } = null!;

            /// <summary>
            /// Equality through the interface compares ArtifactId only, using ordinal comparison.
            /// Name and Prefix are ignored.
            /// </summary>
            bool IEquatable<MavenConnectorPlugin>.Equals(MavenConnectorPlugin other) => string.Equals(this.ArtifactId, other.ArtifactId);
        }
    }
}

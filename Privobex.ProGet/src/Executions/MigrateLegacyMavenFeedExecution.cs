/*
 * Converts a legacy Maven feed into a Maven2 feed in place: it switches the feed type and
 * deactivates the feed, moves its connectors over, indexes every artifact file already in its
 * storage into the database, then sets latest versions and reactivates it. Connector problems are
 * only logged as warnings, with a hint to fix them by hand. The artifact pass first walks the
 * feed's file system to collect all file paths, then reads and hashes each artifact and records
 * its name, version and hashes. Any exception escaping that pass reverts the feed type to legacy
 * Maven and reactivates it.
 */
using System.Security.Cryptography;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.Serialization;

namespace Privobex.ProGet.Executions;

public sealed class MigrateLegacyMavenFeedExecution : ManualExecution
{
    [Persistent]
    public int? FeedId { get; set; }

    public override async Task ExecuteAsync(IManualExecutionContext context)
    {
        var log = context.Log;
        var cancellationToken = context.CancellationToken;

        var feed = DB.Feeds_GetFeed(this.FeedId);
        // A missing or non-Maven feed only logs an error and returns, so the execution itself does
        // not fail.
        if (feed == null || feed.FeedType_Name != "Maven")
        {
            log.LogError($"Feed {feed?.Feed_Name} (ID={this.FeedId}) is not a Maven (Legacy) feed type and cannot be migrated.");
            return;
        }

        // disabling feed is an extra guard rail (type IDs may change meaning)
        log.LogDebug($"Disabling {feed.Feed_Name} (ID={feed.Feed_Id}) Feed and Updating FeedType to Maven2...");
        DB.Feeds_SetFeedProperty(this.FeedId, feedType_Name: "Maven2", feed_Active: false);

        // The Maven2 feed object is loaded only after the type change is saved; this throw sits
        // outside both try blocks, so the revert in the final catch does not run for it.
        var mavenFeed = Maven2Feed.GetMaven2Feed(feed.Feed_Id) ?? throw new InvalidOperationException("Feed type was not changed to Maven2");
        try
        {

            // Existing Maven2 connectors are keyed by URL, ignoring case, so that a legacy
            // connector can be matched to one already pointing at the same place; two Maven2
            // connectors with the same URL make ToDictionary throw into the catch below.
            var existingConnectors = DB.Connectors_GetConnectors(null)
                .Where(c => c.FeedType_Name == "Maven2")
                .ToDictionary(c => c.Connector_Url, StringComparer.OrdinalIgnoreCase);

            foreach (var connector in DB.Feeds_GetFeedConnectors(this.FeedId, null))
            {
                log.LogDebug($"Feed is associated with \"{connector.Connector_Name}\" connector (ID={connector.Connector_Id}). Removing association...");
                // Each legacy association is removed first, then replaced by either the matching
                // Maven2 connector or a new one with the same name, URL and configuration.
                DB.Feeds_DeleteFeedConnector(feed.Feed_Id, connector.Connector_Id);
                if (existingConnectors.TryGetValue(connector.Connector_Url, out var existingConnector))
                {
                    log.LogDebug($"The \"{existingConnector.Connector_Name}\" Maven2 connector appears to be the same; associating that....");
                    DB.Feeds_AddFeedConnector(feed.Feed_Id, existingConnector.Connector_Id);
                }
                else
                {
                    log.LogDebug($"Creating a new Maven2 connector to \"{connector.Connector_Url}\"....");
                    var newConnectorId = DB.Connectors_CreateOrUpdateConnector(
                        "Maven2",
                        connector.Connector_Name,
                        connector.Connector_Url,
                        connector.ConnectorConfiguration_Xml
                    );
                    log.LogDebug($"Associating new connector (ID={newConnectorId}) to feed...");
                    DB.Feeds_AddFeedConnector(feed.Feed_Id, newConnectorId);
                }
            }
        }
        catch (Exception ex)
        {
            log.LogWarning("An unexpected error occurred while updating connectors: " + ex.Message);
            log.LogInformation("You can resolve this by going to feed's connectors page add/delete connectors as appropriate.");
        }

        try
        {
            var migratedNameIds = new HashSet<int>();
            var migratedVersions = 0;
            // This is a depth-first walk from the storage root, the empty path: directories are
            // pushed to be listed later and files are collected for the second loop.
            var paths = new Stack<string>([""]);
            var files = new List<string>();
            var visited = new HashSet<string>();
            string currentPath;
            while (paths.TryPop(out currentPath!))
            {
                // if we already encountered this path, it's a loop so skip
                if (!visited.Add(currentPath))
                    continue;

                await foreach (var item in mavenFeed.FileSystem.ListContentsAsync(currentPath, cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // At the root the item name is used alone, so "" plus "org" gives "org", and
                    // then "org" plus "apache" gives "org/apache".
                    var subPath = string.IsNullOrEmpty(currentPath) ? item.Name : currentPath + "/" + item.Name;
                    if (item.IsDirectory)
                        paths.Push(subPath);
                    else
                        files.Add(subPath);
                }
            }

            foreach (var path in files)
            {
                currentPath = path; // easy copy & paste :)

                var fileName = PathEx.GetFileName(currentPath);
                var parsed = new ParsedMavenPath(currentPath);
                if (Maven2Feed.ShouldIgnoreFileForImport(fileName))
                    continue;

                // Checksum files with a hash extension are not indexed as artifacts; the
                // artifact's own hashes are computed below.
                if (parsed.HashExtension != null)
                    continue;

                if (!parsed.TryGetPUrl(out var purl))
                {
                    log.LogDebug($"Ignoring {currentPath}, could not parse name and version.");
                    continue;
                }

                log.LogInformation($"Migrating metadata for {currentPath}");
                Stream? stream = null;
                try
                {
                    stream = await mavenFeed.FileSystem.OpenReadAsync(currentPath, FileAccessHints.Default, cancellationToken).ConfigureAwait(false);
                    if (stream is null)
                    {
                        log.LogWarning($"Unable to open stream for {currentPath}");
                        continue;
                    }

                    using var md5 = MD5.Create();
                    using var sha1 = SHA1.Create();
                    using var sha256 = SHA256.Create();
                    using var sha512 = SHA512.Create();

                    byte[]? pomBytes = null;
                    // A purl with no qualifier is treated as the POM: it is buffered into memory
                    // so it can be validated, kept as bytes and then hashed from the start, and
                    // the buffer replaces the original stream, which is disposed.
                    if (purl.Qualifier.IsEmpty)
                    {
                        // verify POM file and grab its bytes
                        var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        stream.Dispose();
                        stream = ms;

                        stream.Position = 0;
                        // The parsed object is discarded; the constructor serves only as a check
                        // of the POM against the purl.
                        _ = new PomFile(stream, purl);

                        stream.Position = 0;
                        pomBytes = ms.ToArray();

                        stream.Position = 0;
                    }

                    // Hashing, rewinding and reading Length below all need a seekable stream, so a
                    // non-seekable one is copied into a temporary stream first.
                    if (!stream.CanSeek)
                    {
                        var temp = new TemporaryStream();
                        await stream.CopyToAsync(temp, cancellationToken).ConfigureAwait(false);
                        stream.Dispose();
                        stream = temp;
                        stream.Position = 0;
                    }

                    // All four hashes are filled in a single pass over the stream, which is then
                    // rewound.
                    await MultiHasher.ComputeHashesAsync(stream, [md5, sha1, sha256, sha512], cancellationToken).ConfigureAwait(false);
                    stream.Position = 0;

                    var nameId = DB.PackageNameIds_GetOrCreatePackageNameId(
                        purl.Name.Type,
                        purl.Name.Group,
                        purl.Name.Name,
                        CreateId_Indicator: true
                    ).Value;

                    var versionId = DB.PackageVersionIds_GetOrCreatePackageVersionId(
                        nameId,
                        purl.Version,
                        purl.Qualifier,
                        CreateId_Indicator: true
                    ).Value;

                    // Length comes from the seekable stream, and POM bytes are stored only for
                    // unqualified files, while others pass null.
                    DB.FeedPackageVersions_CreateOrUpdatePackageVersion(
                        this.FeedId,
                        versionId,
                        DateTime.UtcNow,
                        operationsUserId: null,
                        length: stream.Length,
                        hasAssetDirectory: false,
                        packageIndexCompleted: true,
                        pom: pomBytes,
                        md5Hash: md5.Hash,
                        sha1Hash: sha1.Hash,
                        sha256Hash: sha256.Hash,
                        sha512Hash: sha512.Hash,
                        uploadedFrom: fileName
                    );

                    migratedNameIds.Add(nameId);
                    // The continue still runs the finally, which disposes the stream.
                    continue;
                }
                catch (InvalidPackageException ex)
                {
                    log.LogError($"Error importing {currentPath}: {ex.Message}", ex);
                }
                finally
                {
                    stream?.Dispose();
                }
            }

            log.LogInformation("Setting latest versions");
            foreach (var pkgNameId in migratedNameIds)
            {
                var feeds = DB.FeedPackageVersions_GetPackageVersions(this.FeedId, pkgNameId, null, null, null);
                // Versions are read back from the database rather than from the files processed,
                // so migratedVersions counts every version recorded for each package touched.
                var versions = feeds.Select(v => PackageVersion<Maven2Version>.Parse(v.Package_Version!, null)).ToList();
                migratedVersions += versions.Count;

                // The highest version overall becomes latest, and the highest non-prerelease
                // becomes latest stable, or null when every version is a prerelease.
                var latest = versions.Max();

                // stable only
                var pre = versions.Where(v => !v.IsPrerelease).ToList();
                var latestStable = pre.Count > 0 ? pre.Max() : null;

                DB.FeedPackages_SetLatestVersions(this.FeedId, pkgNameId, latest.ToNormalizedUniqueString(), latestStable?.ToNormalizedUniqueString());
            }

            log.LogDebug($"Reactivating {feed.Feed_Name} (ID={feed.Feed_Id})...");
            // The feed is reactivated only after every file and every latest-version update has
            // gone through.
            DB.Feeds_SetFeedProperty(this.FeedId, feed_Active: true);
            log.LogInformation($"Migrated {migratedVersions} artifacts {migratedNameIds.Count} packages");
        }
        catch (Exception ex)
        {
            log.LogError("An unexpected error occurred while migrating artifact metadata: " + ex.Message);
            log.LogInformation("This feed will be reverted to a legacy feed. Note that you will need to re-add any connectors that were removed from this feed.");
            // The revert restores the legacy type and reactivates the feed, but connector
            // associations changed above and package rows already recorded are left as they are.
            DB.Feeds_SetFeedProperty(this.FeedId, feedType_Name: "Maven", feed_Active: true);
        }
    }
}

/*
 * Builds a compressed Maven search index for one Maven2 feed on a schedule. ExecuteAsync resolves
 * the feed from the context and passes Maven2 feeds to GenerateFeedIndexAsync. That method writes
 * one index document per local package version, with name and description taken from each stored
 * POM. It then appends the decompressed index of every connector that has a source-index.gz.
 * Output goes to a staging file in the feed's "I" directory and is moved over
 * nexus-maven-repository-index.gz only after the gzip stream is closed. MavenArtifactIdentifier
 * builds the pipe-separated key that each document carries.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.ScheduledTasks.Maven;

/// <summary>
/// Quartz-style cron: runs daily at 02:00, scoped to one feed and offered only for Maven2 feeds.
/// </summary>
[ScheduledTaskProperties(
    "BuildMavenFeedIndex",
    "Builds an index file that can be used by clients and IDEs to search the artifacts in a Maven feed.",
    "0 0 2 * * ?",
    ScheduledTaskScope.Feed,
    RestrictToFeedType = "Maven2"
)]
public sealed class BuildMavenFeedIndexScheduledTask : ScheduledTaskBase
{
    /// <summary>
    /// Rejects a null context or one without a feed ID. MavenFeed instances return without doing
    /// any work, Maven2 feeds are indexed, and any other feed type throws. The feed is disposed
    /// when the method ends.
    /// </summary>
    public override async Task ExecuteAsync(ScheduledTaskContext context)
    {
        if (context == null)
            throw new ArgumentNullException(nameof(context));

        if (!context.FeedId.HasValue)
            throw new ArgumentException("FeedId required in context.");

        using var feed = Feeds.Feed.GetFeed(context.FeedId.Value);
        if (feed is MavenFeed)
        {
            return;
        }
        else if (feed is Maven2Feed m2)
        {
            await this.GenerateFeedIndexAsync(m2);
        }
        else
        {
            throw new ArgumentException($"Invalid feed type: {feed.FeedType}");
        }
    }

    /// <summary>
    /// Opens the artifact's .pom file (FileName_Text plus ".pom") from the feed and returns its
    /// name and description. It returns (null, null) when the file can't be read, isn't XML or has
    /// a root other than project.
    /// </summary>
    private static async ValueTask<(string name, string desc)> ReadPomDataAsync(MavenArtifactFiles_Extended artifactFile, MavenFeed feed)
    {
        try
        {
            using var stream = await feed.OpenFileAsync(artifactFile.GroupId_Text, artifactFile.ArtifactId_Text, artifactFile.Version_Text, artifactFile.FileName_Text + ".pom").ConfigureAwait(false);
            var doc = XDocument.Load(stream);
            var projectElement = doc.Root;
            if (projectElement.Name.LocalName == "project")
            {
                var ns = projectElement.Name.Namespace;
                var name = (string)projectElement.Element(ns + "name");
                var desc = (string)projectElement.Element(ns + "description");
                return (name, desc);
            }
        }
        catch
        {
        }

        return (null, null);
    }
    /// <summary>
    /// Parses the POM stored in Manifest_Bytes and returns the text of project/name and
    /// project/description, using the root's own namespace so POMs with or without a namespace both
    /// match. A missing element gives null for that value. A root other than project, null bytes or
    /// malformed XML give (null, null), because every exception is swallowed.
    /// </summary>
    private static ValueTask<(string name, string desc)> ReadPomDataAsync(
        FeedPackageVersions_Extended artifactFile,
        Maven2Feed feed
    )
    {
        try
        {
            using (var stream = new MemoryStream(artifactFile.Manifest_Bytes))
            {
                var doc = XDocument.Load(stream);

                var projectElement = doc.Root;
                if (projectElement.Name.LocalName == "project")
                {
                    var ns = projectElement.Name.Namespace;
                    var name = (string)projectElement.Element(ns + "name");
                    var desc = (string)projectElement.Element(ns + "description");

                    return ValueTask.FromResult((name, desc));
                }
            }
        }
        catch
        {
        }

        return ValueTask.FromResult<(string?, string?)>((null, null));
    }

    /// <summary>
    /// Indexes local package versions first, then connector data, into one gzip stream. The live
    /// index file is replaced only by the final move, so an exception while writing leaves the
    /// previous index in place.
    /// </summary>
    private async Task GenerateFeedIndexAsync(Maven2Feed feed)
    {
        const string IndexSuffix = "next-index.gz";

        // start file as hidden until it is complete
        string stagingPath = Path.Combine(ProGetConfig.Storage.MavenArtifactLibrary, "I" + feed.FeedId, IndexSuffix);
        this.LogDebug("Creating " + Path.GetDirectoryName(stagingPath) + " if necessary.");
        DirectoryEx.Create(Path.GetDirectoryName(stagingPath));

        this.LogDebug("Opening " + stagingPath + " to write feed index.");
        // File.Create truncates any staging file left by an earlier run. Disposing this outer
        // stream flushes the 8 KB buffer and writes the gzip trailer, so the move below must wait
        // until this block closes.
        using (var destStream = new BufferedStream(new GZipStream(File.Create(stagingPath), CompressionLevel.Optimal), 8192))
        {
            using (var indexWriter = new MavenIndexWriter(destStream, DateTime.UtcNow, true))
            {
                this.LogInformation("Writing local artifact info to feed index.");

                // A failure inside the try skips only that version with a warning. WriteDocument
                // sits outside the try, so a write error ends the task.
                foreach (var artifactFile in DB.FeedPackageVersions_GetPackageVersions(feed.FeedId))
                {
                    MavenIndexDocument doc;
                    try
                    {
                        var purlQualifier = new PUrlQualifier(artifactFile.Qualifier_Text);

                        // The purl "type" qualifier holds the file suffix; versions with no type,
                        // or a plain .pom, get no document of their own.
                        var packaging = purlQualifier["type"];
                        if (string.IsNullOrEmpty(packaging)
                            || string.Equals(packaging, ".pom", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var groupId = artifactFile.PackageGroup_Name;
                        var artifactId = artifactFile.Package_Name;
                        var version = artifactFile.Package_Version;

                        var classifier = "NA";
                        // A leading '-' marks a classifier: in "-sources.jar" the last '.' is at
                        // index 8, giving classifier "sources" and packaging "jar". A classified
                        // type without a '.' is skipped. Otherwise the first character is dropped,
                        // so ".jar" becomes "jar" and the classifier stays "NA".
                        if (packaging[0] == '-')
                        {
                            var extensionStart = packaging.LastIndexOf('.');
                            if (extensionStart == -1)
                                continue;

                            classifier = packaging.Substring(1, extensionStart - 1);
                            packaging = packaging.Substring(extensionStart + 1);
                        }
                        else
                        {
                            packaging = packaging.Substring(1);
                        }

                        var (name, desc) = await ReadPomDataAsync(artifactFile, feed);
                        var identifier = new MavenArtifactIdentifier(groupId, artifactId, version, classifier, packaging);
                        doc = new MavenIndexDocument(
                            identifier.ToString(),
                            name,
                            desc,
                            MavenUtil.FormatHash(artifactFile.Hash_SHA1_Bytes),
                            artifactFile.Published_Date,
                            artifactFile.Package_Size,
                            packaging,
                            null
                        );
                    }
                    catch (Exception ex)
                    {
                        this.LogWarning($"Skipping artifact {artifactFile.GetPUrl()} due to error: {ex.Message}");
                        this.LogDebug(ex.ToString());
                        continue;
                    }
                    indexWriter.WriteDocument(doc);
                }
            }

            // Runs after the index writer's block has closed, so connector documents follow all
            // local ones in the same compressed stream. Connectors whose full index task has not
            // yet produced source-index.gz are skipped.
            foreach (var conn in feed.Connectors)
            {
                this.LogInformation("Writing connector " + conn.ConnectorUrl + " artifacts to feed index...");
                var indexFileName = Path.Combine(ProGetConfig.Storage.MavenArtifactLibrary, "C" + conn.ConnectorId, "source-index.gz");
                if (!FileEx.Exists(indexFileName))
                {
                    this.LogInformation("Remote repository data has not been indexed.");
                    continue;
                }

                using (var stream = new GZipStream(new FileStream(indexFileName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan), CompressionMode.Decompress))
                {
                    // The first 9 decompressed bytes of each connector index are dropped, and only
                    // the rest is copied into the combined output.
                    SkipHeader(stream);
                    stream.CopyTo(destStream);
                }
            }
        }

        // attempt to rename until successful; this can become locked during fulltext lookups so it needs a few retries
        int retryCount = 0;
        // Allows up to 10 move attempts with 5 seconds between them, 45 seconds of waiting in all.
        // After the 10th failure the error is logged and the method returns, leaving both the
        // staging file and the old index as they are.
        string indexPath = Path.Combine(ProGetConfig.Storage.MavenArtifactLibrary, "I" + feed.FeedId, "nexus-maven-repository-index.gz");
        while (true)
        {
            try
            {
                FileEx.Move(stagingPath, indexPath, true);
                break;
            }
            catch (Exception ex)
            {
                if (++retryCount >= 10)
                {
                    this.LogError("Could not rename staged index file: " + ex.Message);
                    return;
                }

                this.LogWarning("Could not rename staged index file; trying again in 5 seconds...");
                await Task.Delay(5000);
            }
        }

        this.LogInformation("Index generation complete.");
    }

    /// <summary>
    /// Skips the Nexus index header.
    /// </summary>
    private static void SkipHeader(Stream stream)
    {
        // Stream.Read may return fewer bytes than requested, so the loop keeps reading into the
        // unfilled part of the 9-byte buffer until it is full or the stream ends. A stream shorter
        // than 9 bytes is simply consumed.
        Span<byte> headerBuf = stackalloc byte[9];
        for (var span = headerBuf; !span.IsEmpty;)
        {
            int c = stream.Read(span);
            if (c == 0)
                break;

            span = span.Slice(c);
        }
    }

    /// <summary>
    /// Holds Maven coordinates plus classifier and packaging; ToString gives the key written as the
    /// index document's first value.
    /// </summary>
    private sealed class MavenArtifactIdentifier : IEquatable<MavenArtifactIdentifier>
    {
        public MavenArtifactIdentifier(string groupId, string artifactId, string version, string classifier, string packaging)
        {
            this.GroupId = groupId;
            this.ArtifactId = artifactId;
            this.Version = version;
            this.Classifier = classifier;
            this.Packaging = packaging;
        }

        public string GroupId { get; }
        public string ArtifactId { get; }
        public string Version { get; }
        public string Classifier { get; }
        public string Packaging { get; }
        /// <summary>
        /// Reference identity short-circuits; otherwise all five strings must match ordinally.
        /// </summary>
        public bool Equals(MavenArtifactIdentifier? other)
        {
            if (this == other)
                return true;

            if (other == null)
                return false;

            return this.GroupId == other.GroupId
                && this.ArtifactId == other.ArtifactId
                && this.Version == other.Version
                && this.Classifier == other.Classifier
                && this.Packaging == other.Packaging;
        }
        public override bool Equals(object? obj) => this.Equals(obj as MavenArtifactIdentifier);
        /// <summary>
        /// Hashes only group, artifact and version, so identifiers that differ just in classifier
        /// or packaging collide but stay consistent with Equals.
        /// </summary>
        public override int GetHashCode() => this.GroupId.GetHashCode() ^ this.ArtifactId.GetHashCode() ^ this.Version.GetHashCode();

        /// <summary>
        /// Joins the parts with '|' and writes "NA" for an empty classifier or packaging:
        /// ("org.example", "lib", "1.0", null, "jar") gives "org.example|lib|1.0|NA|jar".
        /// </summary>
        public override string ToString()
        {
            var v = this.GroupId + '|' + this.ArtifactId + '|' + this.Version;
            if (!string.IsNullOrEmpty(this.Classifier))
                v += '|' + this.Classifier;
            else
                v += "|NA";

            if (!string.IsNullOrEmpty(this.Packaging))
                v += '|' + this.Packaging;
            else
                v += "|NA";

            return v;
        }
    }
}

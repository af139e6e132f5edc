/*
 * Serves Maven repository HTTP requests for a feed. Maven2 feeds get a read-privilege check and a
 * single parsed path, which is then offered to an ordered list of sub-handlers until one claims
 * the request; otherwise the response is a 404. Legacy MavenFeed requests go through one method
 * that branches on HTTP method and the parsed path. Its branches cover virtual index files,
 * metadata XML built in memory (optionally hashed), artifact files and stored hashes with snapshot
 * resolution, and PUT uploads of artifacts and metadata. The static helpers build the metadata
 * documents and map a generic snapshot version to a concrete stored version.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers;
using Privobex.Security;
using Privobex.Text;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven
{
    internal sealed class MavenFeedHandler : FeedHandler<Feed>
    {
        /// <summary>
        /// Shared instance; because subhandlers is an instance field, every request routed through
        /// it uses the same sub-handler objects.
        /// </summary>
        public static readonly MavenFeedHandler Instance = new MavenFeedHandler();

        /// <summary>
        /// Order matters: ProcessRequestAsync stops at the first sub-handler that returns true, so
        /// an earlier entry takes priority over any later one that could also match the same path.
        /// </summary>
        private readonly MavenRequestSubHandler[] subhandlers =
        [
            new IndexDownloadHandler(),
            new MavenMetadataXmlHandler(),
            new UpdateMavenMetadataXmlHandler(),
            new ArtifactDownloadHandler(),
            new ArtifactUploadHandler(),
            new DirectoryBrowserHandler()
        ];

        public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feed feed, string relativeUrl)
        {
            // Legacy feeds are routed before any privilege check here, because the legacy method
            // chooses its privilege by HTTP method.
            if (feed is MavenFeed mf)
            {
                await Legacy_ProcessRequestAsync(context, apiContext, mf, relativeUrl);
                return;
            }

            if (feed is not Maven2Feed)
                throw new HttpException(400, $"{feed.FeedName} is a {feed.GetType().Name}; expected {typeof(MavenFeed)} of {typeof(Maven2Feed)}");

            // Every Maven2 request, whatever its HTTP method, needs FeedSecurity before any
            // sub-handler runs.
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedSecurity, feed.FeedId);
            // The path is parsed once, and the same ParsedMavenPath is passed to each sub-handler
            // in turn.
            var parsedUrl = new ParsedMavenPath(relativeUrl);

            foreach (var subhandler in subhandlers)
            {
                bool handled = await subhandler.ProcessRequestAsync(context, apiContext, (Maven2Feed)feed, parsedUrl);
                if (handled)
                    return;
            }

            // Reached only when every sub-handler declined the request.
            throw new HttpException(404, "Endpoint not available at this url.");
        }

        private static async Task Legacy_ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, MavenFeed feed, string relativeUrl)
        {
            bool isGet = context.Request.HttpMethod == "GET";
            bool isPut = context.Request.HttpMethod == "PUT";
            bool isHead = context.Request.HttpMethod == "HEAD";
            bool isOptions = context.Request.HttpMethod == "OPTIONS";

            // OPTIONS is used by ApacheMaven's PreemptiveAuthenticationHttpRequestInterceptor when publishing packages
            if (isOptions)
            {
                // Answers 201 with no body before any privilege check, so an OPTIONS request never
                // needs feed access.
                context.Response.StatusCode = (int)HttpStatusCode.Created;
                return;
            }
            else if (!isGet && !isPut && !isHead)
            {
                // Methods such as DELETE or POST are rejected before any privilege is checked.
                throw new HttpException(405, "Only GET, HEAD, and PUT are supported for this URL.");
            }
            else if (isPut)
            {
                // Uploads need ApplyPackage; replacing an existing artifact file also needs
                // OverwritePackage, which is checked in the upload branch further down.
                apiContext.ValidatePrivileges(ProGetSecuredTask.ApplyPackage, feed.FeedId);
            }
            else
            {
                apiContext.ValidatePrivileges(ProGetSecuredTask.FeedSecurity, feed.FeedId);
            }

            // files in the .index folder are virtual files served by ProGet that allow Maven Central-hosted tools to query ProGet's index (in .gz)
            if (relativeUrl.StartsWith(".index/", StringComparison.OrdinalIgnoreCase))
            {
                // Index paths are handled before MavenRequestInfo.Parse runs, so they are never
                // treated as artifact paths.
                ServeIndexFile(context, apiContext, relativeUrl, feed);
                return;
            }

            var info = MavenRequestInfo.Parse(relativeUrl);

            if (info == null)
            {
                // A null parse result means the path is not a recognised artifact or metadata
                // path.
                throw new HttpException(404, "File not found.");
            }
            else
            {
                if (isGet || isHead)
                {
                    // The response can differ by compression and by credentials, so caches must
                    // key on both headers.
                    context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

                    if (info.IsMetadataRequest)
                    {
                        // The metadata is generated into a stream positioned at 0, and that stream
                        // feeds either the hash or the XML body. A checksum request therefore
                        // hashes the same generated XML that the plain request would return.
                        using (Stream metadataXml = await GetMavenMetadataXmlAsync(feed, info.GroupId, info.ArtifactId, info.Version, info.IsSnapshotVersion))
                        {
                            if (info.HashAlgorithm != null)
                            {
                                using var hash = GetAlgorithm(info.HashAlgorithm.Value);
                                context.Response.ContentType = "text/plain";
                                // A HEAD request gets only the content type; neither the hash nor
                                // the XML is written.
                                if (isGet)
                                {
                                    HexString hashValue = new(hash.ComputeHash(metadataXml));
                                    context.Response.Output.Write(hashValue.ToString());
                                }
                            }
                            else
                            {
                                context.Response.ContentType = "text/xml";
                                if (isGet)
                                {
                                    await metadataXml.CopyToAsync(context.Response.OutputStream);
                                }
                            }
                        }

                        return;
                    }

                    string version = info.Version; // this may change if it's a SNAPSHOT request

                    // A snapshot request whose parsed version has no GenericSnapshot is resolved
                    // to the newest matching stored version. A failed resolution is a 404.
                    if (info.IsSnapshotVersion && MavenVersion.Parse(version).GenericSnapshot == null)
                    {
                        var resolvedVersion = await GetSnapshotVersionFromGenericAsync(feed, info.GroupId, info.ArtifactId, info.Version);

                        if (resolvedVersion == null)
                            throw new HttpException(404, "File not found.");

                        version = resolvedVersion.OriginalString;
                    }

                    string fileName = info.FileName;
                    // The requested version suffix is stripped only when the file name ends with
                    // "-" plus info.Version. Otherwise the resolved version is appended to the
                    // name unchanged.
                    if (info.IsSnapshotVersion)
                    {
                        if (fileName.EndsWith("-" + info.Version))
                            fileName = fileName.Substring(0, fileName.Length - info.Version.Length - 1); // "testPkg-1.0.0-SNAPSHOT" -> "testPkg"

                        fileName += "-" + version; // "testPkg" -> "testPkg-1.2.3.4"
                    }

                    // Two variables with near-identical names: fileName (no extension) is used for
                    // storage lookups and counters, while filename is used only for the
                    // Content-Disposition header.
                    var filename = fileName + info.PackageType; // "testPkg-1.2.3.4" -> "testPkg-1.2.3.4.jar" or "testPkg-1.2.3.4.pom"
                    if (info.HashAlgorithm != null)
                    {
                        // Any algorithm other than the three SHA values falls to ".md5", matching
                        // the MD5 default in GetAlgorithm.
                        filename += info.HashAlgorithm switch
                        {
                            MavenArtifactHashAlgorithm.SHA1 => ".sha1",
                            MavenArtifactHashAlgorithm.SHA256 => ".sha256",
                            MavenArtifactHashAlgorithm.SHA512 => ".sha512",
                            _ => ".md5"
                        };
                    }
                    context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + filename + "\"");

                    if (info.HashAlgorithm == null)
                    {
                        // A plain artifact download needs a package type; a blank one cannot
                        // identify a stored file.
                        if (string.IsNullOrWhiteSpace(info.PackageType))
                            throw new HttpException(404, "File not found.");

                        var artifactVersion = await feed.GetArtifactVersionAsync(info.GroupId, info.ArtifactId, version);
                        // The compliance analysis runs only when the version exists, the feed's
                        // AllowNoncompliant_Indicator is not false, and the license is neither the
                        // free edition nor invalid. A result of Noncompliant or worse rejects the
                        // download with 400.
                        if (artifactVersion != null && feed.Data.AllowNoncompliant_Indicator != (YNIndicator)false && !LicensingInformation.IsFreeEditionOrInvalid)
                        {
                            var (complianceResult, complianceReason) = await feed.GetComplianceAnalysisAsync(artifactVersion, LogSinkShim.Null, context.CancellationToken);
                            if (complianceResult >= ComplianceAnalysisResult.Noncompliant)
                                throw new HttpException(400, "This artifact cannot be downloaded because it is Noncompliant: " + complianceReason + ".");
                        }

                        context.Response.ContentType = "application/octet-stream";

                        // A missing file (null stream) is a 404. The download count is incremented
                        // before the body is copied, so HEAD requests are counted too.
                        using (var stream = await feed.OpenFileAsync(info.GroupId, info.ArtifactId, version, info.PackageType, fileName))
                        {
                            if (stream == null)
                                throw new HttpException(404, "File not found.");

                            await DB.MavenArtifacts_IncrementDownloadCountAsync(feed.FeedId, info.GroupId, info.ArtifactId, version, info.PackageType, fileName);
                            if (isGet)
                            {
                                await stream.CopyToAsync(context.Response.OutputStream);
                            }
                        }

                        // Statistics are recorded for HEAD requests as well. The package name is
                        // "group/artifact", and a missing client IP or user agent is stored as an
                        // empty string.
                        if (feed.FeedConfig.PackageStatisticsEnabled)
                        {
                            string param = $"{info.GroupId}/{info.ArtifactId}";
                            await DB.PackageDownloads_AddDownloadAsync(feed.FeedName, param, version, apiContext.UsernameForDownloadRecords, context.Request.GetClientIPAddress() ?? "", context.Request.UserAgent ?? "");
                        }

                        if (feed.FeedConfig.DeploymentRecordsEnabled)
                        {
                            // A deployment is recorded only when PackageDeploymentData.FromContext
                            // finds deployment data for this request.
                            var d = PackageDeploymentData.FromContext(context, null);
                            if (d != null)
                            {
                                await DB.Packages_RecordPackageDeploymentAsync(feed.FeedId, info.ArtifactId, info.GroupId, version, d.Value.Application, d.Value.Url, d.Value.Target, d.Value.Date.UtcDateTime, d.Value.UserName, d.Value.Description);
                            }
                        }
                    }
                    else
                    {
                        context.Response.ContentType = "text/plain";
                        // Artifact checksums are read from stored hash data rather than computed
                        // from the file; a null result is a 404.
                        var hash = await feed.GetArtifactHashAsync(info.GroupId, info.ArtifactId, version, info.PackageType, info.HashAlgorithm.Value, fileName).ConfigureAwait(false);
                        if (hash == null)
                            throw new HttpException(404, "File not found.");

                        if (isGet)
                            context.Response.Output.Write(new HexString(hash));
                    }
                }
                else if (info.IsMetadataRequest)
                {
                    // For a metadata upload, only versioning/release is read and stored, trimmed;
                    // the rest of the uploaded XML is discarded. Malformed XML makes
                    // XDocument.Parse throw.
                    if (info.HashAlgorithm == null)
                    {
                        using var reader = new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding);

                        string xmlText = reader.ReadToEnd();
                        var xdoc = XDocument.Parse(xmlText);
                        if (xdoc.Element("metadata")?.Element("versioning") is XElement versioningElement)
                        {
                            string releaseVersionString = (string)versioningElement.Element("release");
                            if (!string.IsNullOrWhiteSpace(releaseVersionString))
                            {
                                await DB.MavenArtifacts_SetReleaseVersionAsync(feed.FeedId, info.GroupId, info.ArtifactId, releaseVersionString.Trim());
                            }
                        }

                        context.Response.StatusCode = 201;
                    }
                    else
                    {
                        // Checksum uploads for metadata are acknowledged with 201 without storing
                        // anything.
                        context.Response.StatusCode = 201;
                    }
                }
                else
                {
                    if (info.HashAlgorithm == null)
                    {
                        // The upload counts as a replacement when the version already has a
                        // package with the same file name and type. A null result (version or
                        // package list missing) counts as a new file.
                        var artifactVersion = await feed.GetArtifactVersionAsync(info.GroupId, info.ArtifactId, info.Version);
                        var replacingFile = artifactVersion?.Packages?.Any(p => p.FileName == info.FileName && p.Type == info.PackageType);
                        if (replacingFile == true)
                            apiContext.ValidatePrivileges(ProGetSecuredTask.OverwritePackage, feed.FeedId);

                        // The upload uses the requested info.Version and info.FileName directly;
                        // no snapshot resolution is done here.
                        using var s = await WUtil.GetUnlimitedInputStreamAsync(context.Request);
                        await feed.InstallPackageAsync(info.GroupId, info.ArtifactId, info.Version, info.PackageType, info.FileName, s);
                        context.Response.StatusCode = 201;
                    }
                    else
                    {
                        // Checksum uploads for artifacts are acknowledged with 201 without storing
                        // anything.
                        context.Response.StatusCode = 201;
                    }
                }
            }
        }

        /// <summary>
        /// Serves two virtual files backed by one per-feed index file stored at
        /// MavenArtifactLibrary/I{FeedId}/nexus-maven-repository-index.gz. HEAD is accepted
        /// alongside GET. If the gz file does not exist, both files return 404, including the
        /// properties file.
        /// </summary>
        internal static void ServeIndexFile(AhHttpContext context, WebApiContext apiContext, string url, MavenFeed feed)
        {
            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD")
                throw new HttpException(405, "Only GET is supported for this URL.");

            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

            var indexFilePath = Path.Combine(ProGetConfig.Storage.MavenArtifactLibrary, "I" + feed.FeedId, "nexus-maven-repository-index.gz");
            var indexFile = new FileInfo(indexFilePath);
            if (!indexFile.Exists)
                throw new HttpException(404, "File not found.");

            if (string.Equals(url, ".index/nexus-maven-repository-index.properties", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.ContentType = "text/plain";
                if (context.Request.HttpMethod == "GET")
                {
                    // Every properties value comes from the index file's last write time, so the
                    // chain-id (its tick count) changes whenever the index is rewritten.
                    var lastModified = indexFile.LastWriteTimeUtc;
                    context.Response.Output.WriteLine(lastModified.ToString(@"'#'ddd' 'MMM' 'dd' 'HH':'mm':'ss' GMT 'yyyy"));
                    context.Response.Output.WriteLine("nexus.index.id=" + feed.FeedName);
                    context.Response.Output.WriteLine("nexus.index.chain-id=" + lastModified.Ticks.ToString());
                    context.Response.Output.WriteLine("nexes.index.timestamp=" + lastModified.ToString(@"yyyyMMddHHmmss'.'fff") + " +0000");
                }
            }
            else if (string.Equals(url, ".index/nexus-maven-repository-index.gz", StringComparison.OrdinalIgnoreCase))
            {
                if (context.Request.HttpMethod == "GET")
                {
                    // Read and Delete sharing lets other readers open the file, and lets it be
                    // deleted or replaced while it is being streamed.
                    using var input = new FileStream(indexFilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                    context.Response.TransmitStream(input, "nexus-maven-repository-index.gz", "application/octet-stream");
                }
            }
            else
            {
                throw new HttpException(404, "File not found.");
            }
        }

        /// <summary>
        /// Any value other than SHA1, SHA256 or SHA512 yields MD5. The caller owns the returned
        /// instance and must dispose it.
        /// </summary>
        internal static HashAlgorithm GetAlgorithm(MavenArtifactHashAlgorithm hash)
        {
            return hash switch
            {
                MavenArtifactHashAlgorithm.SHA1 => HashFactory.GetSHA1(),
                MavenArtifactHashAlgorithm.SHA256 => HashFactory.GetSHA256(),
                MavenArtifactHashAlgorithm.SHA512 => HashFactory.GetSHA512(),
                _ => HashFactory.GetMD5()
            };
        }

        /// <summary>
        /// Builds one of four documents: a null version gives artifact-level data from
        /// GenericSnapshots, and a snapshot gives version-level snapshot metadata. Otherwise an
        /// unknown version gives a group-level plugin list, and a known one gives minimal metadata.
        /// The caller owns the returned stream.
        /// </summary>
        internal static async Task<Stream> GetMavenMetadataXmlAsync(MavenFeed feed, string groupId, string artifactId, string version, bool isSnapshot)
        {
            // Each writer uses CloseOutput = false, so disposing the writer flushes into this
            // stream but leaves it open for the caller.
            var stream = new MemoryStream();
            if (version == null)
            {
                // Generic level metadata
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = PrivobexLib.UTF8Encoding, CloseOutput = false, Indent = true }))
                {
                    var versions = await feed.GetAllArtifactVersionsAsync(groupId, artifactId).ConfigureAwait(false);
                    if (versions == null)
                        throw new HttpException(404, "The requested file was not found.");

                    versions.GenericSnapshots.Write(writer);
                }
            }
            else if (isSnapshot)
            {
                // Version-specific metadata (SNAPSHOT)
                var resolvedVersion = await GetSnapshotVersionFromGenericAsync(feed, groupId, artifactId, version).ConfigureAwait(false);
                // A failed snapshot resolution leaves artifactVersion null, which becomes the 404
                // below.
                var artifactVersion = resolvedVersion is null ? null : await feed.GetArtifactVersionAsync(groupId, artifactId, resolvedVersion.OriginalString);
                if (artifactVersion == null)
                    throw new HttpException(404, "The requested file was not found.");

                // Takes the newest Updated value among the version's packages. No packages, or no
                // Updated value, is a 404.
                var updated = artifactVersion.Packages.OrderByDescending(p => p.Updated).FirstOrDefault()?.Updated;
                if (updated == null)
                    throw new HttpException(404, "The requested snapshot file could not found because no artifacts have an updated date.");

                // The resolved version's own snapshot date is preferred, and the newest package
                // update is the fallback.
                DateTime? snapshotDateTime = resolvedVersion.SnapshotDate ?? updated;

                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = PrivobexLib.UTF8Encoding, CloseOutput = false, Indent = true }))
                {
                    writer.WriteStartElement("metadata");
                    writer.WriteElementString("groupId", artifactVersion.GroupId);
                    writer.WriteElementString("artifactId", artifactVersion.ArtifactId);
                    writer.WriteElementString("version", version + "-SNAPSHOT");

                    writer.WriteStartElement("versioning");
                    writer.WriteStartElement("snapshot");
                    // The timestamp uses the format yyyyMMdd.HHmmss. Note that lastUpdated below
                    // uses the newest package time, while each snapshotVersion's updated field
                    // uses snapshotDateTime.
                    writer.WriteElementString("timestamp", snapshotDateTime.Value.ToString("yyyyMMdd'.'HHmmss"));
                    writer.WriteElementString("buildNumber", resolvedVersion.BuildNumber.ToString());
                    writer.WriteEndElement(); // </snapshot>
                    writer.WriteElementString("lastUpdated", updated.Value.ToString("yyyyMMddHHmmss"));
                    writer.WriteStartElement("snapshotVersions");
                    // One snapshotVersion per stored package: the extension is the package type
                    // without leading dots, and every entry carries the same concrete version
                    // string.
                    foreach (var file in artifactVersion.Packages)
                    {
                        writer.WriteStartElement("snapshotVersion");
                        writer.WriteElementString("extension", file.Type.TrimStart('.'));
                        writer.WriteElementString("value", artifactVersion.Version.OriginalString);
                        writer.WriteElementString("updated", snapshotDateTime.Value.ToString("yyyyMMddHHmmss"));
                        writer.WriteEndElement(); // </snapshotVersion>
                    }
                    writer.WriteEndElement(); // </snapshotVersions>
                    writer.WriteEndElement(); // </versioning>
                    writer.WriteEndElement(); // </metadata>
                }
            }
            else
            {
                var artifactVersion = await feed.GetArtifactVersionAsync(groupId, artifactId, version).ConfigureAwait(false);
                if (artifactVersion == null)
                {
                    // An unknown version makes groupId.artifactId be treated as a group id. For
                    // example, groupId "org.apache.maven" with artifactId "plugins" gives
                    // "org.apache.maven.plugins", whose plugin list is returned instead.
                    var fullGroupId = groupId + "." + artifactId;
                    var artifacts = await DB.MavenArtifacts_GetArtifactsAsync(feed.FeedId, fullGroupId, null).ConfigureAwait(false);
                    // Every connector is queried concurrently; a null result contributes no
                    // plugins.
                    var metadata = await Task.WhenAll(feed.Connectors.Select(c => c.GetGroupMetadataAsync(fullGroupId))).ConfigureAwait(false);

                    // A 404 is returned only when the feed has no local artifacts in the group but
                    // some connector returned metadata. When both are empty, an empty plugins
                    // element is written.
                    if (!artifacts.Any() && metadata.Any(a => a != null))
                        throw new HttpException(404, "The requested file was not found.");

                    // Local plugins are artifacts named "maven-...-plugin", and the prefix is the
                    // middle part. For example, "maven-compiler-plugin" (21 chars) gives
                    // Substring(6, 21 - 13 = 8), which is "compiler".
                    var plugins = artifacts.Where(a => a.ArtifactId_Text.StartsWith("maven-") && a.ArtifactId_Text.EndsWith("-plugin"))
                        .Select(
                            a => new MavenConnector.MavenConnectorPlugin
                            {
                                Name = AH.CoalesceString(a.Name_Text, a.ArtifactId_Text),
                                Prefix = a.ArtifactId_Text.Substring("maven-".Length, a.ArtifactId_Text.Length - "maven--plugin".Length),
                                ArtifactId = a.ArtifactId_Text
                            })
                        .Concat(metadata.SelectMany(a => a ?? Enumerable.Empty<MavenConnector.MavenConnectorPlugin>()))
                        .Distinct();

                    using (var doc = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = PrivobexLib.UTF8Encoding, CloseOutput = false, Indent = true }))
                    {
                        doc.WriteStartElement("metadata");
                        doc.WriteStartElement("plugins");
                        foreach (var plugin in plugins)
                        {
                            doc.WriteStartElement("plugin");
                            doc.WriteElementString("name", plugin.Name);
                            doc.WriteElementString("prefix", plugin.Prefix);
                            doc.WriteElementString("artifactId", plugin.ArtifactId);
                            doc.WriteEndElement(); // </plugin>
                        }

                        doc.WriteEndElement(); // </plugins>
                        doc.WriteEndElement(); // </metadata>
                    }
                }
                else
                {
                    // A known, non-snapshot version gets an unindented document with an empty
                    // versioning element.
                    using (var doc = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = PrivobexLib.UTF8Encoding, CloseOutput = false, Indent = false }))
                    {
                        doc.WriteStartElement("metadata");
                        doc.WriteElementString("groupId", artifactVersion.GroupId);
                        doc.WriteElementString("artifactId", artifactVersion.ArtifactId);
                        doc.WriteElementString("version", artifactVersion.Version.ToString());
                        doc.WriteStartElement("versioning");
                        doc.WriteEndElement(); // </versioning>
                        doc.WriteEndElement(); // </metadata>
                    }
                }
            }

            // Rewound so the caller reads, hashes or copies the XML from the start.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Parses version plus "-SNAPSHOT" and returns null when that does not parse as a
        /// StandardVersion or the artifact has no versions. Otherwise it returns the highest stored
        /// StandardVersion whose GenericSnapshot equals the parsed value, falling back to a stored
        /// version equal to the generic form itself.
        /// </summary>
        internal static async Task<MavenVersion.StandardVersion> GetSnapshotVersionFromGenericAsync(MavenFeed feed, string groupId, string artifactId, string version)
        {
            // Where version is "1.2.3.4" so not SNAPSHOT.
            var parsedVersion = MavenVersion.Parse(version + "-SNAPSHOT") as MavenVersion.StandardVersion;
            if (parsedVersion == null)
                return null;

            var allVersions = await feed.GetAllArtifactVersionsAsync(groupId, artifactId).ConfigureAwait(false);
            if (allVersions == null)
                return null;

            var snapshotVersions = allVersions.Versions
                    .OfType<MavenVersion.StandardVersion>()
                    .Where(v => parsedVersion.Equals(v.GenericSnapshot))
                ;

            // Max relies on the ordering defined by StandardVersion, so the newest concrete
            // snapshot wins.
            if (snapshotVersions.Any())
                return snapshotVersions.Max();

            return allVersions.Versions.FirstOrDefault(v => v == parsedVersion) as MavenVersion.StandardVersion;
        }
    }
}

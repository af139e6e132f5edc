/*
 * Implements a Maven 2 repository endpoint for feeds under "/maven2/<feed>/". ProcessRequest2
 * signs the caller in from a Basic Authorization header when integrated authentication is off and
 * picks the feed from the first path segment. It allows only GET, HEAD and PUT, and checks the
 * download or manage permission before any content is touched. Paths under ".index/" go to
 * ProcessIndexRequest; MavenRequestInfo parses all other paths into group, artifact, version, file
 * and an optional checksum suffix. GET and HEAD serve metadata XML, artifact files or hex
 * checksums, with HEAD writing no body; PUT installs artifacts and records release versions.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Privobex.Common.WebApplication.SimpleHandlers.Api;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.PageFree;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Maven
{
    [RegexUrl("/maven2/", @"(?>[^/]+/.*)")]
    internal sealed class MavenHandler : ApiHandlerBase
    {
        /// <summary>
        /// The work is done synchronously, and the returned task is already complete when the
        /// method returns.
        /// </summary>
        protected override Task ProcessRequestInternalAsync(HttpContext context)
        {
            this.ProcessRequest2(context);
            return Task.FromResult<object>(null);
        }

        private void ProcessRequest2(HttpContext context)
        {
            if (!ProGetConfig.Web.IntegratedAuthenticationEnabled)
            {
                string authorization = context.Request.Headers["Authorization"];
                if (!string.IsNullOrWhiteSpace(authorization))
                {
                    authorization = authorization.Trim();
                    if (authorization.StartsWith("basic ", StringComparison.OrdinalIgnoreCase))
                    {
                        string basicAuthString = authorization.Substring(6).Trim();
                        if (!string.IsNullOrEmpty(basicAuthString))
                        {
                            byte[] bytes = Convert.FromBase64String(basicAuthString);
                            // Splits at the first colon only, so a password may contain colons. A
                            // decoded value without a colon is ignored and the request continues
                            // unauthenticated.
                            string[] credentials = Encoding.UTF8.GetString(bytes).Split(new[] { ':' }, 2);
                            if (credentials.Length > 1)
                            {
                                // Bad credentials end the request with 403 instead of falling back
                                // to anonymous access.
                                if (WebUserContext.CurrentUserDirectory.TryGetAndValidateUser(credentials[0], credentials[1]) == null)
                                    throw new HandlerException(HttpStatusCode.Forbidden, "Invalid user name or password.");

                                context.User = new GenericPrincipal(new GenericIdentity(credentials[0]), new string[0]);
                                // The principal and the cached user record are set before
                                // ValidateTasks runs below.
                                context.Items["Privobex.ProGet.WebApplication.Security.WebUserContext.CurrentUserInfo"] = WebUserContext.CurrentUserDirectory.TryGetUser(credentials[0]);
                            }
                        }
                    }
                }
            }

            // For "/maven2/central/com/example/lib/1.0/lib-1.0.jar" this leaves
            // "central/com/example/lib/1.0/lib-1.0.jar". The text before the first slash is the
            // feed name and the rest is the repository path.
            string url = context.Request.Url.AbsolutePath.Substring("/maven2/".Length);

            int delim = url.IndexOf('/');
            // A URL with only a feed name and no further slash has no file to serve.
            if (delim < 0)
                throw new HandlerException(HttpStatusCode.NotFound, "File not found.");

            var feed = MavenFeed.GetMavenFeed(Uri.UnescapeDataString(url.Substring(0, delim)));

            bool isDownloadRequest = context.Request.HttpMethod == "GET";
            bool isUploadRequest = context.Request.HttpMethod == "PUT";
            bool isHeadRequest = context.Request.HttpMethod == "HEAD";

            // The method is checked before permissions, so an unsupported method gets 405 whatever
            // the credentials.
            if (!isDownloadRequest && !isUploadRequest && !isHeadRequest)
                throw new HandlerException(HttpStatusCode.MethodNotAllowed, "Only GET, HEAD, and PUT are supported for this URL.");

            // PUT needs the manage permission on the feed; GET and HEAD need the download
            // permission.
            if (isUploadRequest)
                ValidateTasks(feed.FeedId, SecuredTask.Feeds_ManagePackages);
            else
                ValidateTasks(feed.FeedId, SecuredTask.Feeds_DownloadPackages);

            url = url.Substring(delim + 1);
            // Index files are matched by fixed name and skip MavenRequestInfo parsing.
            if (url.StartsWith(".index/", StringComparison.OrdinalIgnoreCase))
            {
                ProcessIndexRequest(context, url, feed);
                return;
            }

            var request = MavenRequestInfo.Parse(url);
            if (request == null)
                throw new HandlerException(HttpStatusCode.NotFound, "File not found.");

            if (isDownloadRequest || isHeadRequest)
            {
                bool isSnapshotVersion = request.IsSnapshotVersion;

                string version = request.Version;
                // A snapshot request is always served from the artifact's latest version, whatever
                // timestamp the request named. If the artifact has no latest version, the result
                // is 404.
                if (isSnapshotVersion)
                {
                    var artifact = feed.GetArtifact(request.GroupId, request.ArtifactId);
                    if (artifact?.LatestVersion == null)
                        throw new HandlerException(HttpStatusCode.NotFound, "File not found.");

                    version = artifact.LatestVersion.ToString();
                }

                if (request.IsMetadataRequest)
                {
                    // Metadata is generated in memory and disposed after use. It is built for the
                    // resolved version, or for all versions when the path had no version segment.
                    using (var stream = GetMetadataStream(feed, request.GroupId, request.ArtifactId, version))
                    {
                        if (request.HashAlgorithm == null)
                        {
                            context.Response.ContentType = "text/xml";
                            if (isDownloadRequest)
                                stream.CopyTo(context.Response.OutputStream);
                        }
                        else
                        {
                            using (var hash = GetHashAlgorithm(request.HashAlgorithm.Value))
                            {
                                context.Response.ContentType = "text/plain";
                                if (isDownloadRequest)
                                {
                                    // The checksum is computed over the same generated XML that a
                                    // GET would return, and is written as uppercase hex with two
                                    // digits per byte.
                                    foreach (byte b in hash.ComputeHash(stream))
                                        context.Response.Write(b.ToString("X2"));
                                }
                            }
                        }
                    }
                }
                else
                {
                    string name;
                    if (isSnapshotVersion)
                        name = request.RawFileNameWithHash.Replace("-SNAPSHOT", version);
                    else
                        name = request.RawFileNameWithHash;

                    // Sets the suggested download name from the requested path, such as
                    // "lib-1.0.jar" or "lib-1.0.jar.sha1".
                    context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + name + "\"");

                    if (request.HashAlgorithm == null)
                    {
                        context.Response.ContentType = "application/octet-stream";
                        using (var stream = feed.OpenFile(request.GroupId, request.ArtifactId, version, request.PackageType))
                        {
                            // A missing file gives 404 even for HEAD, because the stream is opened
                            // before the method is checked.
                            if (stream == null)
                                throw new HandlerException(HttpStatusCode.NotFound, "File not found.");

                            if (isDownloadRequest)
                                stream.CopyTo(context.Response.OutputStream);
                        }
                    }
                    else
                    {
                        context.Response.ContentType = "text/plain";
                        // Artifact checksums come from the feed's stored hash for the file type;
                        // they are not recomputed here.
                        byte[] hash = feed.GetArtifactHash(request.GroupId, request.ArtifactId, version, request.PackageType, request.HashAlgorithm.Value);
                        if (hash == null)
                            throw new HandlerException(HttpStatusCode.NotFound, "File not found.");

                        if (isDownloadRequest)
                        {
                            foreach (byte b in hash)
                                context.Response.Write(b.ToString("X2"));
                        }
                    }
                }
            }
            else
            {
                if (request.IsMetadataRequest)
                {
                    if (request.HashAlgorithm == null)
                    {
                        // Only the release value under metadata/versioning is used from the
                        // uploaded document. If an element is missing or the value is blank,
                        // nothing is updated, but the response is still 201.
                        var doc = XDocument.Load(context.Request.InputStream);
                        var metadata = doc.Element("metadata");
                        if (metadata != null)
                        {
                            var versioning = metadata.Element("versioning");
                            if (versioning != null)
                            {
                                string release = (string)versioning.Element("release");
                                if (!string.IsNullOrWhiteSpace(release))
                                    DB.MavenArtifacts_SetReleaseVersion(feed.FeedId, request.GroupId, request.ArtifactId, release.Trim());
                            }
                        }
                    }

                    context.Response.StatusCode = 201;
                }
                else
                {
                    if (request.HashAlgorithm == null)
                    {
                        // The body is buffered in a temporary stream sized from Content-Length,
                        // then rewound to position 0 so InstallPackage reads it from the start.
                        using (var tempStream = TemporaryStream.Create((long)context.Request.ContentLength))
                        {
                            context.Request.InputStream.CopyTo(tempStream);
                            tempStream.Position = 0;

                            // The parsed request.Version is used here, not a resolved latest
                            // version, so a timestamped snapshot upload keeps the timestamp taken
                            // from its file name.
                            feed.InstallPackage(request.GroupId, request.ArtifactId, request.Version, request.PackageType, tempStream);
                            context.Response.StatusCode = 201;
                        }
                    }
                    else
                    {
                        // Uploaded checksum files are accepted with 201, but their content is
                        // never read.
                        context.Response.StatusCode = 201;
                    }
                }
            }

        }

        /// <summary>
        /// Serves the Nexus index files kept for the feed as
        /// "I&lt;FeedId&gt;/nexus-maven-repository-index.gz" under the Maven artifact library. The
        /// existence check on the .gz file covers both names, so when it is missing the properties
        /// file is 404 too. HEAD gets the content type but no body.
        /// </summary>
        private static void ProcessIndexRequest(HttpContext context, string url, MavenFeed feed)
        {
            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD")
                throw new HandlerException(HttpStatusCode.MethodNotAllowed, "Only GET is supported for this URL.");

            string path = Path.Combine(ProGetConfig.Storage.MavenArtifactLibrary, "I" + feed.FeedId, "nexus-maven-repository-index.gz");
            var file = new FileInfo(path);
            if (!file.Exists)
                throw new HandlerException(HttpStatusCode.NotFound, "File not found.");

            if (string.Equals(url, ".index/nexus-maven-repository-index.properties", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.ContentType = "text/plain";
                if (context.Request.HttpMethod == "GET")
                {
                    var time = file.LastWriteTimeUtc;

                    // The first line is a properties comment holding the file's UTC write time.
                    // chain-id is the same time in ticks, and timestamp uses yyyyMMddHHmmss.fff
                    // with a +0000 offset.
                    context.Response.Output.WriteLine(time.ToString("'#'ddd' 'MMM' 'dd' 'HH':'mm':'ss' GMT 'yyyy"));
                    context.Response.Output.WriteLine("nexus.index.id=" + feed.FeedName);
                    context.Response.Output.WriteLine("nexus.index.chain-id=" + time.Ticks);
                    context.Response.Output.WriteLine("nexus.index.timestamp=" + time.ToString("yyyyMMddHHmmss'.'fff") + " +0000");
                }
            }
            else if (string.Equals(url, ".index/nexus-maven-repository-index.gz", StringComparison.OrdinalIgnoreCase))
            {
                if (context.Request.HttpMethod == "GET")
                {
                    // FileShare.Delete lets the index file be replaced or removed while this read
                    // is still open.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                    {
                        context.Response.TransmitStream(stream, "nexus-maven-repository-index.gz", "application/octet-stream");
                    }
                }
            }
            else
            {
                throw new HandlerException(HttpStatusCode.NotFound, "File not found.");
            }
        }
        /// <summary>
        /// SHA1 maps to SHA-1, and every other value, including MD5, maps to MD5. The caller
        /// disposes the returned object.
        /// </summary>
        private static HashAlgorithm GetHashAlgorithm(MavenArtifactHashAlgorithm hash)
        {
            switch (hash)
            {
                case MavenArtifactHashAlgorithm.SHA1:
                    return HashFactory.GetSHA1();

                default:
                    return HashFactory.GetMD5();
            }
        }
        /// <summary>
        /// Builds maven-metadata.xml in memory. With a null version the feed writes the
        /// artifact-level list of all versions; otherwise it writes a minimal document with
        /// groupId, artifactId, version and an empty versioning element. CloseOutput is false so
        /// the MemoryStream stays open after the writer is disposed, and UTF8Encoding(false) leaves
        /// out a byte order mark. The stream is rewound before it is returned, and the caller owns
        /// it.
        /// </summary>
        private static Stream GetMetadataStream(MavenFeed feed, string groupId, string artifactId, string version)
        {
            var memory = new MemoryStream();

            if (version == null)
            {
                using (var writer = XmlWriter.Create(memory, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false, Indent = false }))
                {
                    var all = feed.GetAllArtifactVersions(groupId, artifactId);
                    if (all == null)
                        throw new HandlerException(HttpStatusCode.NotFound, "The requested file was not found.");

                    all.Write(writer);
                }
            }
            else
            {
                var info = feed.GetArtifactVersion(groupId, artifactId, version);
                if (info == null)
                    throw new HandlerException(HttpStatusCode.NotFound, "The requested file was not found.");

                using (var writer = XmlWriter.Create(memory, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false, Indent = false }))
                {
                    writer.WriteStartElement("metadata");
                    writer.WriteElementString("groupId", info.GroupId);
                    writer.WriteElementString("artifactId", info.ArtifactId);
                    writer.WriteElementString("version", info.Version.ToString());
                    writer.WriteStartElement("versioning");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
            }

            memory.Position = 0;
            return memory;
        }

        /// <summary>
        /// Throws on the first task the user lacks: 401 when there is no user context or the user
        /// is anonymous, otherwise 403 naming the account and the task.
        /// </summary>
        private static void ValidateTasks(int feedId, params SecuredTask[] tasks)
        {
            foreach (var task in tasks)
            {
                if (!WebUserContext.IsAuthorizedForTask(task, feedId))
                {
                    if (!WebUserContext.IsAvailable || WebUserContext.IsAnonymous)
                        throw new HandlerException(HttpStatusCode.Unauthorized, "You must log in to perform this action.");
                    else
                        throw new HandlerException(HttpStatusCode.Forbidden, string.Format("The current user account ({0}) cannot perform the {1} task.", WebUserContext.UserInfo.Name, task.ToString()));
                }
            }
        }
    }
}

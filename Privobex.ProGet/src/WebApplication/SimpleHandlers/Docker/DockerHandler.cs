/*
 * Serves the Docker Registry HTTP v2 protocol. ProcessRequestAsync authenticates the caller,
 * matches the URL path first against three fixed paths and then against the regex routes in a set
 * order, resolves the feed and repository from the path, and hands off to one method per
 * operation: blob uploads, blobs, manifests, tag lists, the catalog, or token issuance. Operations
 * write straight to the response and report failure by throwing DockerException or
 * SecuredTaskDeniedException, which the dispatcher turns into registry-style JSON error bodies.
 * ProcessAuthAsync issues encrypted one-hour bearer tickets that Authenticate checks on later
 * requests, and the resolved feed is disposed when each request ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Security;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Docker
{
    /// <summary>
    /// Handler that implements the Docker Registry HTTP v2 API
    /// </summary>
    [WriteExceptionsAsText]
    internal sealed class DockerHandler : IHttpAsyncHandler
    {
        /// <summary>
        /// Group 1 captures everything between "/v2/" and "/blobs/uploads", so
        /// "/v2/MyFeed/library/ubuntu/blobs/uploads/" yields "MyFeed/library/ubuntu". The
        /// dispatcher must test this pattern before BlobRegex, which would also match this path and
        /// treat "uploads/" as a blob reference.
        /// </summary>
        private static readonly LazyRegex InitiateBlobUploadRegex = new(@"^/v2/(?<1>.+)/blobs/uploads/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture|RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 2 is the upload id, so "/v2/F/r/blobs/uploads/abc" yields "F/r" and "abc".
        /// BlobRegex would read the same path as the reference "uploads/abc", which is why this
        /// pattern is tested first.
        /// </summary>
        private static readonly LazyRegex BlobUploadRegex = new(@"^/v2/(?<1>.+)/blobs/uploads/(?<2>.+)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture|RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 2 is the blob reference, expected to be a digest. It is still percent-encoded at
        /// match time and is unescaped by the dispatcher.
        /// </summary>
        private static readonly LazyRegex BlobRegex = new(@"^/v2/(?<1>.+)/blobs/(?<2>.+)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture|RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 2 is either a tag such as "1.2.3" or a digest. ProcessManifestAsync tells the two
        /// apart with DockerDigest.TryParse.
        /// </summary>
        private static readonly LazyRegex ManifestRegex = new(@"^/v2/(?<1>.+)/manifests/(?<2>.+)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture|RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Captures only the repository path. The trailing slash after "list" is optional.
        /// </summary>
        private static readonly LazyRegex TagListRegex = new(@"^/v2/(?<1>.+)/tags/list/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture|RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The request logic for the handler
        /// </summary>
        public async Task ProcessRequestAsync(AhHttpContext context)
        {
            // disable the API when the config disables it
            if (ProGetConfig.Service.DisableApiAndJobs)
            {
                // This check runs before authentication and before the registry headers are added,
                // so the caller gets a plain-text 503 rather than a registry JSON error.
                context.Response.StatusCode = 503;
                context.Response.Write("API is currently disabled.");
                return;
            }

            // These three are declared outside the try so the catch blocks can read them. The
            // authenticated flag decides between a DENIED error and a 401 challenge, the feed and
            // repository name supply the challenge scope, and finally disposes the feed.
            var authenticated = false;
            DockerFeed? feed = null;
            string? fullRepositoryName = null;

            try
            {
                (authenticated, var apiContext) = Authenticate(context);
                // Receives the repository name with the feed prefix removed, as produced by
                // ResolveFeedAndRepository.
                string? repoName;

                // The version header marks the endpoint as a registry v2 server. Vary tells caches
                // that responses differ by encoding and by the credentials presented.
                context.Response.AppendHeader("Docker-Distribution-API-Version", "registry/2.0");
                context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

                // URL format: /v2/PATH HTTP/1.1
                var url = context.Request.Url.AbsolutePath;
                // Clients probe this base path first. An anonymous caller without a bearer token
                // is denied, and because no feed is resolved at that point, the catch block
                // answers with a 401 challenge that has no scope.
                if (string.Equals(url, "/v2/", StringComparison.OrdinalIgnoreCase))
                {
                    // Both conditions must hold. A Basic-auth context comes back with
                    // authenticated false, but it is not anonymous, so it passes this check.
                    if (!authenticated && apiContext.IsAnonymous)
                        throw new SecuredTaskDeniedException(ProGetSecuredTask.Feeds_Pull, "Anonymous");

                    context.Response.ContentType = "text/plain";
                    context.Response.Write("Authenticated as ProGet user: " + apiContext.UsernameForDownloadRecords + "\n");
                    return;
                }
                else if (string.Equals(url, "/v2/_auth", StringComparison.OrdinalIgnoreCase))
                {
                    // The token endpoint is routed before any permission check, because clients
                    // call it precisely to obtain credentials.
                    await ProcessAuthAsync(context);
                    return;
                }
                else if (string.Equals(url, "/v2/_catalog", StringComparison.OrdinalIgnoreCase))
                {
                    // The catalog spans all feeds, so no feed is resolved and feed stays null for
                    // error handling.
                    await ProcessCatalogAsync(context, apiContext);
                    return;
                }
                else if (InitiateBlobUploadRegex.Match(url) is { Success: true } match)
                {
                    // The feed is assigned before the operation runs, so an exception thrown by
                    // the operation still reaches the catch blocks and finally with it set.
                    // fullRepositoryName keeps the feed prefix, for example
                    // "MyFeed/library/ubuntu", which the challenge scope needs.
                    feed = ResolveFeedAndRepository(match, out repoName);
                    fullRepositoryName = match.Groups[1].Value;
                    await ProcessInitiateBlobUploadAsync(context, apiContext, feed, repoName);
                    return;
                }
                else if (BlobUploadRegex.Match(url) is { Success: true } match2)
                {
                    feed = ResolveFeedAndRepository(match2, out repoName);
                    fullRepositoryName = match2.Groups[1].Value;
                    // The upload id is unescaped here, after matching, so percent-encoded
                    // characters in it reach the feed decoded.
                    await ProcessBlobUploadAsync(context, apiContext, feed, repoName, Uri.UnescapeDataString(match2.Groups[2].Value));
                    return;
                }
                else if (BlobRegex.Match(url) is { Success: true } match3)
                {
                    feed = ResolveFeedAndRepository(match3, out repoName);
                    fullRepositoryName = match3.Groups[1].Value;
                    // Unescaping turns an encoded digest such as "sha256%3Aabc" into "sha256:abc"
                    // before ProcessBlobAsync parses it.
                    await ProcessBlobAsync(context, apiContext, feed, repoName, Uri.UnescapeDataString(match3.Groups[2].Value));
                    return;
                }
                else if (ManifestRegex.Match(url) is { Success: true } match4)
                {
                    feed = ResolveFeedAndRepository(match4, out repoName);
                    fullRepositoryName = match4.Groups[1].Value;
                    // The reference may be a tag or an encoded digest; both are decoded here.
                    await ProcessManifestAsync(context, apiContext, feed, repoName, Uri.UnescapeDataString(match4.Groups[2].Value));
                    return;
                }
                else if (TagListRegex.Match(url) is { Success: true } match5)
                {
                    feed = ResolveFeedAndRepository(match5, out repoName);
                    fullRepositoryName = match5.Groups[1].Value;
                    await ProcessTagListAsync(context, apiContext, feed, repoName);
                    return;
                }

                // Reached when no fixed path or pattern matched. The result is a 404 carrying the
                // UNSUPPORTED code.
                throw new DockerException(404, "UNSUPPORTED", "there is no handler for this URL");
            }
            catch (ThreadAbortException)
            {
                // Rethrown so a thread abort is not turned into a JSON error response.
                throw;
            }
            catch (DockerException ex)
            {
                // The exception already carries its status and error code, so it is written as-is.
                WriteError(context, ex, feed, null);
                return;
            }
            catch (SecuredTaskDeniedException ex)
            {
                // A caller who presented an accepted bearer token gets a DENIED error here instead
                // of a new authentication challenge.
                if (authenticated)
                {
                    WriteError(context, DockerException.Denied(ex.Message), feed, null);
                    return;
                }

                var authorizationEndpoint = AH.CoalesceString(SDK.BaseUrl, context.Request.Url.GetLeftPart(UriPartial.Authority)).TrimEnd('/') + "/v2/_auth";

                if (feed != null && fullRepositoryName != null)
                {
                    // Only a denial on Feeds_Pull maps to "pull". Every other task, including
                    // admin and overwrite, is reported to the client as "push".
                    var task = ex.SecuredTask == (int)ProGetSecuredTask.Feeds_Pull ? "pull" : "push";
                    // Joined with colons, this gives a scope such as
                    // "repository:MyFeed/library/ubuntu:pull", which tells the client which token
                    // to request from the realm.
                    var scopeParts = new[] { "repository", fullRepositoryName, task };

                    // https://docs.docker.com/registry/spec/auth/token/
                    context.Response.AppendHeader("WWW-Authenticate", $"Bearer realm=\"{authorizationEndpoint}\",service=\"{context.Request.Url.Host}\",scope=\"{string.Join(":", scopeParts)}\"");

                    // The detail entry repeats the scope as an object with Type, Name and Action,
                    // for example Type "repository", Name "MyFeed/library/ubuntu", Action "pull".
                    WriteError(context, new DockerException(401, "UNAUTHORIZED", ex.Message), feed, w =>
                    {
                        w.WriteStartObject();
                        w.WritePropertyName("Type");
                        w.WriteValue(scopeParts[0]);
                        w.WritePropertyName("Name");
                        w.WriteValue(scopeParts[1]);
                        w.WritePropertyName("Action");
                        w.WriteValue(scopeParts[2]);
                        w.WriteEndObject();
                    });
                }
                else
                {
                    // With no resolved repository, for example on the "/v2/" probe or the catalog,
                    // the challenge names only the realm and service.
                    context.Response.AppendHeader("WWW-Authenticate", $"Bearer realm=\"{authorizationEndpoint}\",service=\"{context.Request.Url.Host}\"");
                    WriteError(context, new DockerException(401, "UNAUTHORIZED", ex.Message), null, null);
                }
                return;
            }
            catch (Exception ex)
            {
                // Any other failure becomes an UNKNOWN registry error, and the exception's stack
                // trace is written as the only entry of the detail array.
                WriteError(
                    context,
                    DockerException.Unknown(ex.Message),
                    feed,
                    w => w.WriteValue(ex.StackTrace)
                );
                return;
            }
            finally
            {
                // Runs on every path, including the early returns inside the try, so each feed
                // resolved for a request is disposed exactly once.
                feed?.Dispose();
            }
        }

        /// <summary>
        /// Accepts only POST and requires push rights on the feed. The request body is streamed
        /// through a 16384-byte buffer into a new upload, and the client is told where to send
        /// further chunks.
        /// </summary>
        private static async Task ProcessInitiateBlobUploadAsync(AhHttpContext context, WebApiContext apiContext, DockerFeed feed, string repositoryName)
        {
            if (context.Request.HttpMethod != "POST")
                throw DockerException.Unsupported("the operation is unsupported");

            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Push, feed.FeedId);

            var id = await feed.CreateUploadAsync(new BufferedStream(context.Request.GetBufferlessInputStream(), 16384));

            // The Location header points at the upload resource for later PATCH and PUT requests.
            // The feed name is escaped, and the repository name is inserted as parsed.
            context.Response.AppendHeader("Location", $"/v2/{Uri.EscapeDataString(feed.FeedName)}/{repositoryName}/blobs/uploads/{id}");
            // A new upload reports the range "0-0".
            context.Response.AppendHeader("Range", "0-0");
            context.Response.AppendHeader("Docker-Upload-UUID", id);
            // 202 Accepted means the upload is open but not yet complete.
            context.Response.StatusCode = 202;
        }
        /// <summary>
        /// Push rights are checked before the method is examined, so even the GET and HEAD progress
        /// queries require push. PUT finishes an upload, PATCH appends a chunk, and GET or HEAD
        /// report how much has been received.
        /// </summary>
        private static async Task ProcessBlobUploadAsync(AhHttpContext context, WebApiContext apiContext, DockerFeed feed, string repositoryName, string uploadId)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Push, feed.FeedId);

            if (context.Request.HttpMethod == "PUT")
            {
                // Finishing an upload requires a parseable digest in the query string. A missing
                // or malformed digest fails with BLOB_UPLOAD_INVALID before any of the body is
                // read.
                var digest = DockerDigest.TryParse(context.Request.QueryString["digest"])
                    ?? throw DockerException.BlobUploadInvalid("blob upload invalid");

                // Any final chunk in the PUT body is written before verification. The
                // Content-Range header is built from the returned size, so a size of 1024 yields
                // "0-1023".
                var size = await feed.WriteBlobChunkAsync(uploadId, new BufferedStream(context.Request.GetBufferlessInputStream(), 16384));
                context.Response.AppendHeader("Content-Range", "0-" + (size - 1));

                // Verification runs only after the last bytes are written, checking the stored
                // data against the client's digest. The request content type is passed along as
                // well.
                await feed.VerifyAndInstallBlobUpload(uploadId, digest, context.Request.ContentType);

                // The Location header now points at the finished blob, with the digest escaped, so
                // "sha256:ab" appears as "sha256%3Aab".
                context.Response.AppendHeader("Location", $"/v2/{Uri.EscapeDataString(feed.FeedName)}/{repositoryName}/blobs/{Uri.EscapeDataString(digest.ToString())}");
                context.Response.AppendHeader("Docker-Content-Digest", digest.ToString());
                context.Response.StatusCode = 201;
            }
            else if (context.Request.HttpMethod == "PATCH")
            {
                // The Range header is built from the returned size, so a size of 2048 reports
                // "0-2047". The Location and Docker-Upload-UUID headers keep pointing at the same
                // upload.
                var size = await feed.WriteBlobChunkAsync(uploadId, new BufferedStream(context.Request.GetBufferlessInputStream(), 16384));
                context.Response.AppendHeader("Range", "0-" + (size - 1));
                context.Response.AppendHeader("Location", $"/v2/{Uri.EscapeDataString(feed.FeedName)}/{repositoryName}/blobs/uploads/{uploadId}");
                context.Response.AppendHeader("Docker-Upload-UUID", uploadId);
                context.Response.StatusCode = 202;
            }
            else if (context.Request.HttpMethod == "HEAD" || context.Request.HttpMethod == "GET")
            {
                // assume this is only used for uploading large layers, and not honestly part of the spec
                long length;
                // The stored upload is opened only to read its length and is closed right away. A
                // missing upload fails as BLOB_UPLOAD_UNKNOWN.
                using (var stream = await feed.FileSystem.OpenDockerUploadAsync(uploadId))
                {
                    if (stream == null)
                        throw DockerException.BlobUploadUnknown("blob upload unknown to registry");

                    length = stream.Length;
                }

                // A 5000-byte upload reports the range "0-4999". The response is 204 with no body.
                context.Response.AppendHeader("Range", "0-" + (length - 1));
                context.Response.AppendHeader("Location", $"/v2/{Uri.EscapeDataString(feed.FeedName)}/{repositoryName}/blobs/uploads/{uploadId}");
                context.Response.AppendHeader("Docker-Upload-UUID", uploadId);
                context.Response.StatusCode = 204;
            }
            else
            {
                throw DockerException.Unsupported("the operation is unsupported");
            }
        }
        /// <summary>
        /// Handles GET, HEAD and DELETE. Pull rights are required for all three, and DELETE also
        /// requires admin rights. A blob missing locally may be fetched from the feed's connectors
        /// and either streamed through or cached, then served from the local store.
        /// </summary>
        private static async Task ProcessBlobAsync(AhHttpContext context, WebApiContext apiContext, DockerFeed feed, string repositoryName, string reference)
        {
            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD" && context.Request.HttpMethod != "DELETE")
                throw DockerException.Unsupported("the operation is unsupported");

            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Pull, feed.FeedId);

            // The reference is parsed into a digest for the file-system and connector calls, while
            // the raw string remains the database key.
            var digest = DockerDigest.Parse(reference, null);

            // A null feed id searches shared blob storage when the feed uses common storage;
            // otherwise only this feed's blobs are searched. Only the first match is used.
            var blobs = await DB.DockerBlobs_GetBlobsAsync(feed.UseCommonBlobStorage ? null : feed.FeedId, reference);
            var blob = blobs.FirstOrDefault();

            if (context.Request.HttpMethod == "DELETE")
            {
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Admin, feed.FeedId);

                if (blob == null)
                    throw DockerException.BlobUnknown("blob unknown to registry");

                // The status and headers are set before the deletes run. If a delete then fails,
                // WriteError checks HeadersWritten before writing anything.
                context.Response.StatusCode = 202;
                context.Response.AppendHeader("Content-Length", "0");
                context.Response.AppendHeader("Docker-Content-Digest", reference);

                // The database record and the stored file are deleted concurrently. An exception
                // from either task surfaces from Task.WhenAll and reaches the dispatcher's general
                // handler.
                await Task.WhenAll
                (
                    DB.DockerBlobs_DeleteBlobAsync(feed.FeedId, reference),
                    feed.FileSystem.DeleteDockerBlobAsync(digest)
                );

                return;
            }

            if (blob == null)
            {
                var connectorErrors = new List<(DockerConnector connector, DockerException ex)>();

                // Docker feeds can specify connectors that will proxy blob data
                foreach (var connector in feed.Connectors)
                {
                    try
                    {
                        // Connectors are tried in the feed's order. A null result means this
                        // connector lacks the blob, and the loop moves to the next one.
                        var blobContents = await connector.GetBlobAndMediaTypeAsync(DockerRepositoryName.Parse(repositoryName), digest);
                        if (blobContents == null)
                            continue;

                        var (stream, mediaType) = blobContents.GetValueOrDefault();
                        // The using disposes the connector stream on both branches, whether the
                        // blob is cached or proxied.
                        using (stream)
                        {
                            // When connector caching is on, the blob is stored locally and the
                            // loop ends. Execution then falls through to the normal serving code
                            // below, which serves the new local record.
                            if (feed.Data.Cache_Connectors_Indicator)
                            {
                                blob = await feed.CacheBlobAsync(digest, stream, mediaType).ConfigureAwait(false);
                                break;
                            }
                            else
                            {
                                // can't set the length from the the another source, and ASP/Kestrel will error out if a number is given but too few or many bytes are sent
                                try
                                {
                                    // Length throws on streams that cannot report it. The
                                    // exception is swallowed, and the response then goes out
                                    // without a Content-Length header.
                                    context.Response.AppendHeader("Content-Length", stream.Length.ToString());
                                }
                                catch { }

                                // A null or empty media type from the connector falls back to
                                // application/octet-stream.
                                context.Response.ContentType = AH.CoalesceString(mediaType, "application/octet-stream");

                                // HEAD doesn't write data
                                if (context.Request.HttpMethod == "GET")
                                {
                                    // Buffering is turned off so a large proxied blob is streamed
                                    // to the client rather than held in memory.
                                    context.Response.BufferOutput = false;
                                    await stream.CopyToAsync(context.Response.OutputStream);
                                }

                                // The first connector that supplies the blob ends the request.
                                return;
                            }
                        }
                    }
                    catch (DockerException ex)
                    {
                        // A registry error from one connector is recorded, and the remaining
                        // connectors are still tried.
                        connectorErrors.Add((connector, ex));
                    }
                    catch (Exception ex)
                    {
                        // Any other connector failure is logged as a warning with the connector
                        // id, name and URL and the requested reference. The loop then continues.
                        Logger.Log(MessageLevel.Warning, "Exception thrown by Docker connector.", nameof(Web), $"Connector: #{connector.ConnectorId} {connector.ConnectorName} ({connector.ConnectorUrl})\nBlob requested: {repositoryName}:{reference}\nFull exception:\n" + ex.ToString(), ex);
                    }
                }

                // if no connectors can handle it, report the blob as unknown
                if (blob == null)
                {
                    // Reached when no connector supplied the blob. The error detail holds the
                    // requested reference.
                    WriteError(context, DockerException.BlobUnknown("blob unknown to registry"), feed, w => w.WriteValue(reference));
                    return;
                }
            }

            // A missing media type is filled in only on this in-memory record, for this response.
            if (string.IsNullOrEmpty(blob.MediaType_Name))
            {
                Logger.Log(MessageLevel.Information, $"The blob at {context.Request.RawUrl} does not have a media type associated with it. This may be fixed by the feed cleanup task for {feed.FeedName}.", nameof(Feed));
                blob.MediaType_Name = "application/octet-stream";
            }

            context.Response.ContentType = blob.MediaType_Name;
            // The stored size is sent for HEAD as well, so clients learn the size without
            // receiving the body.
            context.Response.AppendHeader("Content-Length", blob.Blob_Size.ToString());
            if (context.Request.HttpMethod == "GET")
            {
                // The download count is incremented only for GET, before the blob stream is
                // opened.
                await DB.DockerBlobs_IncrementDownloadCountAsync(feed.FeedId, reference);

                using (var stream = await feed.OpenBlobAsync(digest))
                {
                    // tell ASP.NET to not load entire response into memory, as this could cause us to run out of memory quite quickly
                    context.Response.BufferOutput = false;
                    await stream.CopyToAsync(context.Response.OutputStream);
                }
            }
        }
        /// <summary>
        /// The reference may be a tag or a digest. TryParse returns null for tags, and that null
        /// steers the rules in each branch: strict tag versioning on PUT, tag resolution on GET,
        /// and the digest-only rule on DELETE.
        /// </summary>
        private static async Task ProcessManifestAsync(AhHttpContext context, WebApiContext apiContext, DockerFeed feed, string repositoryName, string reference)
        {
            var digest = DockerDigest.TryParse(reference);

            if (context.Request.HttpMethod == "PUT")
            {
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Push, feed.FeedId);

                DockerManifest? manifest;
                try
                {
                    // Any failure while loading the body becomes MANIFEST_INVALID.
                    manifest = DockerManifest.Load(context.Request.InputStream);
                }
                catch
                {
                    throw DockerException.ManifestInvalid("manifest invalid");
                }

                // if configured by the feed, reject manifests that refer to external layers
                if (feed.FeedConfig.BlockExternalLayers)
                {
                    // A layer that lists any URL counts as external, so a single such layer
                    // rejects the whole manifest.
                    if (manifest.Layers.Any(l => l.Urls.Count > 0))
                        throw DockerException.ManifestInvalid("manifests with external layers are not permitted");
                }

                DockerDigest? existingDigest = null;
                // The digest is computed from the uploaded manifest so it can be compared with the
                // image already stored under this reference.
                var manifestDigest = manifest.CalculateSHA256();

                // if the image already exists, check to ensure that it has the same digest
                var existing = await DB.DockerImages_GetImageAsync(feed.FeedId, repositoryName, reference);
                // The existing image is looked up by the same reference, tag or digest, that the
                // client pushed to.
                if (existing != null)
                {
                    existingDigest = DockerDigest.Parse(existing.Image_Digest, null);
                }

                // docker recommends that tags be semver2-compliant, so enforce that by default
                if (digest == null && feed.EnableStrictVersioning)
                {
                    // show a specific error for semver2
                    var isSemVar = SemanticVersion2.TryParse(reference) != null;
                    // This applies only when pushing by tag with strict versioning enabled.
                    // "1.2.3" passes as semver2, while a tag like "latest" passes only if it
                    // appears in the permitted list, compared case-insensitively.
                    if (!isSemVar && !feed.PermittedInformationalTags.Contains(reference, StringComparer.OrdinalIgnoreCase))
                        throw DockerException.TagInvalid($"This Docker feed requires that tags be semver2-compliant, and {reference} is not listed as a permitted informational tag.");

                    // Pointing an existing semver tag at different content requires the overwrite
                    // privilege. Re-pushing identical content is allowed, and permitted
                    // informational tags may be repointed freely.
                    if (isSemVar && !apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_Overwrite, feed.FeedId) && existingDigest != null && existingDigest != manifestDigest)
                        throw new SecuredTaskDeniedException(ProGetSecuredTask.Feeds_Overwrite, apiContext.UsernameForDownloadRecords);
                }

                // When the digests match, nothing new is stored, so a repeated push is idempotent
                // and still answers 201.
                if (existingDigest != manifestDigest)
                {
                    // The tag is passed only when pushing by tag; pushing by digest passes null.
                    // The digest returned here is the one echoed back to the client.
                    manifestDigest = await feed.CreateManifestAsync(manifest, repositoryName, digest == null ? reference : null);
                }

                context.Response.AppendHeader("Location", $"/v2/{Uri.EscapeDataString(feed.FeedName)}/{repositoryName}/manifests/{reference}");
                context.Response.AppendHeader("Docker-Content-Digest", manifestDigest.ToString());
                context.Response.StatusCode = 201;
            }
            else if (context.Request.HttpMethod == "GET" || context.Request.HttpMethod == "HEAD")
            {
                // GET and HEAD both require pull rights.
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Pull, feed.FeedId);

                // Allow anonymous docker image caching for 5 minutes
                if (apiContext.IsAnonymous)
                {
                    // Only anonymous responses are marked publicly cacheable, for 300 seconds.
                    context.Response.AddHeader("Cache-Control", "public, max-age=300");
                }

                string? imageRef = null;
                DockerImages_Extended? existingImage = null;

                // A tag is resolved to an image first, and its digest replaces the null from
                // TryParse.
                if (digest == null)
                {
                    imageRef = reference;
                    existingImage = await feed.GetImageAsync(repositoryName, imageRef, true, true);
                    digest = existingImage?.ImageDigest;
                }

                // An unknown tag leaves the digest null and fails as MANIFEST_UNKNOWN.
                if (digest == null)
                    throw DockerException.ManifestUnknown("manifest unknown");

                // if the image was loaded via digest or is not cached, find/fetch it
                var image = existingImage ?? await feed.GetImageAsync(repositoryName, new DockerImageReference(digest), true, true);

                // The image found through the tag is reused. Otherwise the image is looked up by
                // digest, and a missing image or manifest fails as MANIFEST_UNKNOWN.
                var manifest = image?.Manifest
                    ?? throw DockerException.ManifestUnknown("manifest unknown");

                // increment downloads
                await DB.DockerImages_IncrementDownloadCountAsync(feed.FeedId, repositoryName, digest.ToString());

                // Log Docker image pull to Download Stats (if DownloadStats is enabled for the feed)
                if ((feed.FeedConfig?.FeedFeatures & FeedFeatures.PackageDownloadStatistics) == FeedFeatures.PackageDownloadStatistics)
                {
                    // This runs only when the feed's flags include PackageDownloadStatistics. A
                    // null FeedConfig makes the masked value null, so the equality test fails and
                    // nothing is recorded. A missing IP address or user agent is recorded as an
                    // empty string.
                    DB.PackageDownloads_AddDownload(
                        feed.FeedName,
                        repositoryName,
                        digest.ToString(),
                        apiContext.UsernameForDownloadRecords,
                        context.Request.GetClientIPAddress() ?? string.Empty,
                        context.Request.UserAgent ?? string.Empty);
                }

                // The stored raw bytes are sent as-is, and the length, digest and media type
                // headers all describe the same manifest.
                var buffer = manifest.GetRawBytes();
                context.Response.AppendHeader("Content-Length", buffer.Length.ToString());
                context.Response.AppendHeader("Docker-Content-Digest", digest.ToString());
                context.Response.ContentType = manifest.MediaType;

                // HEAD doesn't write data
                if (context.Request.HttpMethod != "HEAD")
                {
                    // Only non-HEAD requests reach the body write; HEAD gets the headers alone.
                    await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                }
            }
            else if (context.Request.HttpMethod == "DELETE")
            {
                // Deletion requires admin rights and must name a digest. A tag reference fails as
                // TAG_INVALID.
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Admin, feed.FeedId);

                if (digest == null)
                    throw DockerException.TagInvalid("deletion must be done by digest");

                // The existence check makes an unknown digest fail as MANIFEST_UNKNOWN before any
                // delete is attempted.
                _ = await DB.DockerImages_GetImageAsync(feed.FeedId, repositoryName, digest.ToString())
                    ?? throw DockerException.ManifestUnknown("manifest unknown");

                await feed.DeleteImageAsync(repositoryName, digest);
                context.Response.StatusCode = 202;
            }
            else
            {
                throw DockerException.Unsupported("the operation is unsupported");
            }
        }
        /// <summary>
        /// Requires pull rights and writes {"name":"feed/repo","tags":...} to a compressed output
        /// stream. Sending the header X-ProGet-DockerLocalOnly: true sets authRequired to false for
        /// the tag query. X-ProGet-ExtendedDockerApi: true switches the tags value from an array of
        /// names to an object of details.
        /// </summary>
        private static async Task ProcessTagListAsync(AhHttpContext context, WebApiContext apiContext, DockerFeed feed, string repositoryName)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Pull, feed.FeedId);

            context.Response.ContentType = "application/json";

            // Using declarations dispose in reverse order when the method ends, after the closing
            // brace is written: the JSON writer first, then the text writer, then the stream. This
            // flushes all output.
            using var stream = context.GetOutputStreamWithCompression();
            using var textWriter = new StreamWriter(stream, PrivobexLib.UTF8Encoding);
            using var jsonWriter = new JsonTextWriter(textWriter);

            jsonWriter.WriteStartObject();

            // The name carries the feed prefix, for example "MyFeed/library/ubuntu".
            jsonWriter.WriteProperty("name", feed.FeedName + "/" + repositoryName);

            jsonWriter.WritePropertyName("tags");

            // request authenticated list or non-authenticated list
            bool authRequired = !string.Equals(context.Request.Headers["X-ProGet-DockerLocalOnly"], "true", StringComparison.OrdinalIgnoreCase);

            // The extended form is keyed by tag name, as in
            // {"v1":{"digest":"sha256:...","created":...}}. "created" is left out when the tag has
            // no creation date.
            if (string.Equals(context.Request.Headers["X-ProGet-ExtendedDockerApi"], "true", StringComparison.OrdinalIgnoreCase))
            {
                jsonWriter.WriteStartObject();
                foreach (var tag in await feed.GetRepositoryTagsAsync(repositoryName, authRequired))
                {
                    jsonWriter.WritePropertyName(tag.Tag_Name);
                    jsonWriter.WriteStartObject();
                    jsonWriter.WriteProperty("digest", tag.Image_Digest);
                    if (tag.Created_Date != null)
                        jsonWriter.WriteProperty("created", tag.Created_Date);

                    jsonWriter.WriteEndObject();
                }
                jsonWriter.WriteEndObject();

            }
            else
            {
                // The standard form is a plain array of tag names.
                jsonWriter.WriteStartArray();
                foreach (var tag in await feed.GetRepositoryTagsAsync(repositoryName, authRequired))
                {
                    jsonWriter.WriteValue(tag.Tag_Name);
                }
                jsonWriter.WriteEndArray();
            }

            jsonWriter.WriteEndObject();
        }
        /// <summary>
        /// Lists repositories across all Docker feeds the caller may pull from, each prefixed with
        /// its feed name, for example "MyFeed/library/ubuntu". There is no up-front privilege
        /// check; unauthorized feeds are filtered out.
        /// </summary>
        private static async Task ProcessCatalogAsync(AhHttpContext context, WebApiContext apiContext)
        {
            context.Response.ContentType = "application/json";
            using (var stream = context.GetOutputStreamWithCompression())
            using (var textWriter = new StreamWriter(stream, PrivobexLib.UTF8Encoding))
            using (var jsonWriter = new JsonTextWriter(textWriter))
            {
                jsonWriter.WriteStartObject();
                jsonWriter.WritePropertyName("repositories");
                using (var db = new DB.Context())
                {
                    // The lookup maps feed id to feed name and keeps only Docker feeds on which
                    // the caller holds pull rights.
                    var dockerFeeds = (await db.Feeds_GetFeedsAsync(false))
                        .Where(f => f.FeedType_Name == FeedType.Docker.ToString() && apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_Pull, f.Feed_Id))
                        .ToSortedList(f => f.Feed_Id, f => f.Feed_Name);

                    jsonWriter.WriteStartArray();
                    // Repositories from every feed are enumerated. Any repository whose feed id is
                    // missing from the lookup is skipped.
                    foreach (var repo in db.DockerImages_GetRepositories())
                    {
                        if (dockerFeeds.TryGetValue(repo.Feed_Id, out var feedName))
                        {
                            jsonWriter.WriteValue(feedName + "/" + repo.Repository_Name);
                        }
                    }
                    jsonWriter.WriteEndArray();
                }
                jsonWriter.WriteEndObject();
            }
        }

        /// <summary>
        /// Only errors with status 500 are logged. If the response headers were already sent, for
        /// example during streaming, nothing more is written, since the status can no longer
        /// change. Otherwise the output is {"errors":[{"code","message","detail":[...]}]}, and
        /// writeDetail writes its entries inside the detail array.
        /// </summary>
        private static void WriteError(AhHttpContext context, DockerException error, DockerFeed? feed, Action<JsonTextWriter> writeDetail = null)
        {
            if (error.StatusCode == 500)
            {
                WUtil.LogFeedException(error.StatusCode, feed, context, error);
            }

            if (!context.Response.HeadersWritten)
            {
                // Clearing discards any partial output the failed operation left in the buffer.
                context.Response.Clear();
                context.Response.StatusCode = error.StatusCode;
                context.Response.ContentType = "application/json";
                using (var w = new JsonTextWriter(context.Response.Output))
                {
                    w.WriteStartObject();
                    w.WritePropertyName("errors");
                    w.WriteStartArray();
                    w.WriteStartObject();

                    w.WritePropertyName("code");
                    w.WriteValue(error.ErrorCode);

                    w.WritePropertyName("message");
                    w.WriteValue(error.Message);

                    w.WritePropertyName("detail");
                    w.WriteStartArray();
                    if (writeDetail != null)
                    {
                        writeDetail(w);
                    }
                    w.WriteEndArray();

                    w.WriteEndObject();
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
            }
        }
        /// <summary>
        /// Returns whether a bearer token, including the literal anonymous token, was accepted,
        /// along with the API context to authorize with. A missing header, a non-Bearer scheme, or
        /// an unreadable, expired or foreign ticket falls back to a keyless context. A valid ticket
        /// with a bad key or unknown user throws DENIED.
        /// </summary>
        private static (bool authenticated, WebApiContext context) Authenticate(AhHttpContext context)
        {
            var authHeader = context.Request.Headers["Authorization"];

            if (string.IsNullOrWhiteSpace(authHeader))
            {
                // A missing or blank header yields a keyless context, marked unauthenticated.
                return (false, WebApiContext.CreateWithoutKey(context));
            }

            // if no user is signed in, allow basic auth
            if (WebUserContext.IsAnonymous && authHeader!.StartsWith("Basic "))
            {
                // Basic auth is tried only when no web user is signed in, and the "Basic " prefix
                // is matched case-sensitively. A failed attempt then fails the Bearer check below
                // and ends with a keyless context.
                try
                {
                    return (false, WebApiContext.CreateFromBasicAuth(context));
                }
                catch { /* ignore */ }
            }

            // The scheme check here is case-insensitive.
            if (!authHeader!.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return (false, WebApiContext.CreateWithoutKey(context));
            }

            // 7 is the length of "Bearer ".
            var token = authHeader.Substring(7);
            // This literal is the token that ProcessAuthAsync hands out for anonymous scope
            // requests.
            if (string.Equals(token, "anonymous"))
            {
                context.User = new GenericPrincipal(new GenericIdentity(UserDirectory.AnonymousUser!.Name), new string?[0]);
                // add a cached value so this doesn't accidentally get set to be internal
                context.Items["ProGetUserInfo"] = UserDirectory.AnonymousUser;
                // The flag is true here, so later permission denials for this caller produce
                // DENIED rather than a fresh challenge.
                return (true, WebApiContext.CreateWithoutKey(context));
            }

            AhAuthenticationTicket ticket;
            try
            {
                // ArgumentException and FormatException are treated as no credentials. Other
                // exception types propagate to the dispatcher's general handler.
                ticket = AhAuthentication.Decrypt(token);
            }
            catch (ArgumentException)
            {
                return (false, WebApiContext.CreateWithoutKey(context));
            }
            catch (FormatException)
            {
                return (false, WebApiContext.CreateWithoutKey(context));
            }

            // The ticket must match what ProcessAuthAsync issues, version 1 and name
            // "docker-bearer", and must not have expired.
            if (ticket.Expired || ticket.Version != 1 || ticket.Name != "docker-bearer")
            {
                return (false, WebApiContext.CreateWithoutKey(context));
            }

            WebApiContext? apiContext;
            // User data of the form "api:KEY" carries an API key, and [4..] strips the prefix, so
            // "api:abc123" gives "abc123". Any other user data is a user name.
            if (ticket.UserData.StartsWith("api:"))
            {
                try
                {
                    apiContext = WebApiContext.CreateFromKey(context, ticket.UserData[4..]);
                }
                catch
                {
                    // An invalid key throws a DockerException, which the dispatcher writes
                    // directly without a challenge.
                    throw DockerException.Denied("requested access to the resource is denied");
                }
            }
            else
            {
                // A user name is turned into a pseudo-key context, and a null result means the
                // user could not be resolved.
                apiContext = WebApiContext.TryCreateForPseudoKey(context, ticket.UserData);
                if (apiContext == null)
                {
                    throw DockerException.Denied("requested access to the resource is denied");
                }
            }

            return (true, apiContext);
        }
        /// <summary>
        /// Token endpoint for docker login. All the work is synchronous, so every path returns an
        /// already-completed task.
        /// </summary>
        private static Task ProcessAuthAsync(AhHttpContext context)
        {
            // dockers seem to have a bunch of intermediaries that cache page requests. Adding to the response headers to not have caching could help mitigate clients getting the wrong response
            context.Response.AddCacheResponseHeaders(HttpCacheability.NoCache);

            var authHeader = context.Request.Headers["Authorization"];
            if (string.IsNullOrWhiteSpace(authHeader) || !authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                // respond as if anonymous is allowed if they just requested anonymous authorization
                if (!string.IsNullOrEmpty(context.Request.QueryString["scope"]) && string.IsNullOrEmpty(context.Request.QueryString["account"]))
                {
                    // A request with a scope but no account, such as "?scope=repository:F/r:pull",
                    // receives the literal token "anonymous", which Authenticate later accepts.
                    // Any other request without Basic credentials gets a 401 basic challenge.
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/json";
                    using (var w = new JsonTextWriter(context.Response.Output))
                    {
                        w.WriteStartObject();
                        w.WritePropertyName("token");
                        w.WriteValue("anonymous");
                        w.WriteEndObject();

                        // Returning inside the using block still disposes, and so flushes, the
                        // JSON writer first.
                        return Task.CompletedTask;
                    }
                }
                else
                {
                    context.Response.AppendHeader("WWW-Authenticate", "basic");
                    context.Response.StatusCode = 401;
                    return Task.CompletedTask;
                }
            }

            // only basic auth is supported directly by the protocol...really!
            var userPassword = PrivobexLib.UTF8Encoding.GetString(Convert.FromBase64String(authHeader.Substring(6).Trim()));
            // Splitting into at most two parts keeps passwords that contain colons intact, so
            // "user:p:w" gives "user" and "p:w". Malformed Base64 on the line above throws
            // FormatException from Convert, which reaches the dispatcher's general handler.
            var userParts = userPassword.Split(new[] { ':' }, 2);
            // Credentials with no colon are denied.
            if (userParts.Length != 2)
            {
                throw DockerException.Denied("requested access to the resource is denied");
            }

            string? tokenUser;
            // The user name "api", in any case, marks the password as an API key. The key is
            // validated now and stored as "api:KEY" so Authenticate can route it back to key-based
            // access.
            if (string.Equals(userParts[0], "api", StringComparison.OrdinalIgnoreCase))
            {
                // validate that the API key is valid
                try
                {
                    _ = WebApiContext.CreateFromKey(context, userParts[1]);
                }
                catch
                {
                    throw DockerException.Denied("requested access to the resource is denied");
                }

                tokenUser = "api:" + userParts[1];
            }
            else
            {
                // Username/password logins are refused when the licensing check returns false and
                // username/password authentication is disabled in the web configuration.
                if (!LicensingInformation.IsFreeEditionEdgeNodeOrInvalid && !ProGetConfig.Web.UsernamePasswordAuthenticationEnabled)
                {
                    throw DockerException.Denied("requested access to the resource is denied");
                }

                // The user name and password must resolve to a user; otherwise the request is
                // denied.
                if (WebSecurity.GetUser(userParts[0], userParts[1]) == null)
                {
                    throw DockerException.Denied("requested access to the resource is denied");
                }

                tokenUser = userParts[0];
            }

            // The version, name and one-hour expiry set here are exactly what Authenticate checks
            // when the token returns.
            var ticket = new AhAuthenticationTicket(
                1,
                "docker-bearer",
                DateTime.UtcNow,
                DateTime.UtcNow.AddHours(1),
                true,
                tokenUser!,
                "/"
            );

            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            using (var w = new JsonTextWriter(context.Response.Output))
            {
                w.WriteStartObject();
                w.WritePropertyName("token");
                w.WriteValue(AhAuthentication.Encrypt(ticket));
                w.WritePropertyName("expires_in");
                // The lifetime is written in whole seconds, so the one-hour ticket reports 3600.
                w.WriteValue((int)(ticket.Expiration - ticket.IssueDate).TotalSeconds);
                w.WritePropertyName("issued_at");
                w.WriteValue(ticket.IssueDate);
                w.WriteEndObject();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Decodes "%2f" in any case to "/", splits the path into feed and repository, and looks
        /// the feed up. "MyFeed%2Flibrary/ubuntu" becomes "MyFeed/library/ubuntu" before the split.
        /// An unknown or non-Docker feed fails with 400 UNKNOWN. The returned feed is disposed by
        /// the dispatcher's finally.
        /// </summary>
        private static DockerFeed ResolveFeedAndRepository(Match match, out string repositoryName)
        {
            var c = DockerHandlerContext.FromUrlFragment(match.Groups[1].Value?.Replace("%2f", "/", StringComparison.OrdinalIgnoreCase));

            var feed = DockerFeed.GetDockerFeed(c.FeedName);
            if (feed == null || feed.FeedType != FeedType.Docker)
                throw new DockerException(400, "UNKNOWN", "Could not resolve ProGet feed \"" + c.FeedName + "\". Docker repository names in ProGet must include the feed as a prefix. Example: MyFeed/library/ubuntu");

            repositoryName = c.RepositoryName;

            return feed;
        }
    }
}

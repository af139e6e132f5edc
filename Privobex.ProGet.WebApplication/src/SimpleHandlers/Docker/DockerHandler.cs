/*
 * Serves the Docker Registry HTTP API V2 for Docker feeds by matching the request path against
 * fixed routes and regexes, then handing off to one method per endpoint: the base check, the token
 * endpoint, the catalog, blob uploads, blobs, manifests and tag lists. ProcessRequestAsync first
 * reads a bearer token through Authenticate, then resolves the feed and repository from the URL
 * prefix, then dispatches. It turns every exception into a JSON error body through WriteError. A
 * denial for a caller without a valid token becomes a 401 bearer challenge that points at
 * /v2/_auth, where ProcessAuthAsync exchanges Basic credentials for an encrypted one-hour ticket.
 * The feed resolved for a request is disposed when that request ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Privobex;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Docker
{
    /// <summary>
    /// Implements the Docker Registry API V2 endpoints.
    /// </summary>
    [WriteExceptionsAsText]
    internal sealed class DockerHandler : IHttpAsyncHandler
    {
        /// <summary>
        /// Matches the start of an upload, e.g. "/v2/MyFeed/library/ubuntu/blobs/uploads/", with
        /// group 1 "MyFeed/library/ubuntu"; it is tried before BlobRegex because that pattern would
        /// also accept this path, with group 2 "uploads/".
        /// </summary>
        private static readonly LazyRegex InitiateBlobUploadRegex = new LazyRegex(@"^/v2/(?<1>.+)/blobs/uploads/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 2 is the upload id from the Location header returned when the upload started; it
        /// is tried before BlobRegex because ".../blobs/uploads/abc" also fits BlobRegex, with
        /// group 2 "uploads/abc".
        /// </summary>
        private static readonly LazyRegex BlobUploadRegex = new LazyRegex(@"^/v2/(?<1>.+)/blobs/uploads/(?<2>.+)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 1 is greedy, so "/v2/MyFeed/app/blobs/sha256:ab" splits at the last "/blobs/" into
        /// "MyFeed/app" and "sha256:ab".
        /// </summary>
        private static readonly LazyRegex BlobRegex = new LazyRegex(@"^/v2/(?<1>.+)/blobs/(?<2>.+)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 2 is either a tag such as "latest" or a digest such as "sha256:...";
        /// ProcessManifestAsync tells the two apart by trying to parse a digest.
        /// </summary>
        private static readonly LazyRegex ManifestRegex = new LazyRegex(@"^/v2/(?<1>.+)/manifests/(?<2>.+)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The trailing slash is optional, so both ".../tags/list" and ".../tags/list/" reach
        /// ProcessTagListAsync.
        /// </summary>
        private static readonly LazyRegex TagListRegex = new LazyRegex(@"^/v2/(?<1>.+)/tags/list/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Processes an HTTP request.
        /// </summary>
        /// <param name="context">HTTP context.</param>
        public async Task ProcessRequestAsync(AhHttpContext context)
        {
            // This check runs before authentication or routing, so every registry endpoint, the
            // token endpoint included, answers 503 while the API is disabled.
            if (ProGetConfig.Service.DisableApiAndJobs)
            {
                context.Response.StatusCode = (int)HttpStatusCode.ServiceUnavailable; // service unavailable
                context.Response.Write("API is currently disabled.");
                return;
            }

            // These three are declared outside the try so the catch blocks can build a scoped
            // challenge from them and the finally block can dispose the feed; feed stays null when
            // the failure happens before a feed is resolved.
            var authenticated = false;
            DockerFeed feed = null;
            string fullRepositoryName = null;
            try
            {
                (authenticated, var apiContext) = Authenticate(context);

                var path = context.Request.Url.AbsolutePath;

                // These headers are added before routing, so they appear on the success responses
                // of every endpoint.
                context.Response.AppendHeader("Docker-Distribution-API-Version", "registry/2.0");
                context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

                // Docker clients probe this base path first. An anonymous caller with no token is
                // refused, and because authenticated is false the catch below answers 401 with a
                // challenge that has no scope, which is how a client discovers the token endpoint.
                if (string.Equals(path, "/v2/", StringComparison.OrdinalIgnoreCase))
                {
                    if (!authenticated && apiContext.IsAnonymous)
                        throw new SecuredTaskDeniedException(ProGetSecuredTask.Feeds_Download, "Anonymous");

                    context.Response.ContentType = "text/plain";
                    context.Response.Write("Authenticated as ProGet user: " + apiContext.UsernameForDownloadRecords + "\n");
                    return;
                }
                else if (string.Equals(path, "/v2/_auth", StringComparison.OrdinalIgnoreCase))
                {
                    // The token endpoint is matched before the regexes and does not use the
                    // apiContext from Authenticate; it reads the Basic credentials itself.
                    await ProcessAuthAsync(context);
                    return;
                }
                else if (string.Equals(path, "/v2/_catalog", StringComparison.OrdinalIgnoreCase))
                {
                    // The catalog spans every Docker feed, so no feed is resolved here and the
                    // feed stays null.
                    await ProcessCatalogAsync(context, apiContext);
                    return;
                }

                var match = InitiateBlobUploadRegex.Match(path);
                if (match.Success)
                {
                    // ResolveFeedAndRepository throws for a feed that is unknown or not a Docker
                    // feed. fullRepositoryName keeps the raw URL form, e.g.
                    // "MyFeed/library/ubuntu", for use in the scope of the challenge.
                    feed = ResolveFeedAndRepository(match, out var repositoryName);
                    fullRepositoryName = match.Groups[1].Value;
                    await ProcessInitiateBlobUploadAsync(context, apiContext, feed, repositoryName);
                    return;
                }

                match = BlobUploadRegex.Match(path);
                if (match.Success)
                {
                    feed = ResolveFeedAndRepository(match, out var repositoryName);
                    fullRepositoryName = match.Groups[1].Value;
                    // The upload id and the references below are URL-unescaped only after the
                    // match; repository names are unescaped separately, inside
                    // ResolveFeedAndRepository.
                    await ProcessBlobUploadAsync(context, apiContext, feed, repositoryName, Uri.UnescapeDataString(match.Groups[2].Value));
                    return;
                }

                match = BlobRegex.Match(path);
                if (match.Success)
                {
                    feed = ResolveFeedAndRepository(match, out var repositoryName);
                    fullRepositoryName = match.Groups[1].Value;
                    await ProcessBlobAsync(context, apiContext, feed, repositoryName, Uri.UnescapeDataString(match.Groups[2].Value));
                    return;
                }

                match = ManifestRegex.Match(path);
                if (match.Success)
                {
                    feed = ResolveFeedAndRepository(match, out var repositoryName);
                    fullRepositoryName = match.Groups[1].Value;
                    await ProcessManifestAsync(context, apiContext, feed, repositoryName, Uri.UnescapeDataString(match.Groups[2].Value));
                    return;
                }

                match = TagListRegex.Match(path);
                if (match.Success)
                {
                    feed = ResolveFeedAndRepository(match, out var repositoryName);
                    fullRepositoryName = match.Groups[1].Value;
                    await ProcessTagListAsync(context, apiContext, feed, repositoryName);
                    return;
                }

                // Any path under /v2/ that fits none of the routes above ends here and is written
                // as a JSON 404 error.
                throw new DockerException(404, "UNSUPPORTED", "there is no handler for this URL");
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Rethrown so that the general catch below does not turn a thread abort into an
                // error response.
                throw;
            }
            catch (DockerException ex)
            {
                // Handlers throw DockerException to choose the status and registry error code;
                // WriteError renders it as JSON.
                WriteError(context, ex, feed);
            }
            catch (SecuredTaskDeniedException ex)
            {
                // A caller with no usable token gets a 401 bearer challenge so the client can
                // fetch a token and retry. A caller who already has a token, including the literal
                // "anonymous" token, gets Denied instead, because a new token would not change the
                // outcome.
                if (!authenticated)
                {
                    var tokenUrl = $"{AH.CoalesceString(SDK.BaseUrl, context.Request.Url.GetLeftPart(UriPartial.Authority)).TrimEnd('/')}/v2/_auth";

                    if (feed != null && fullRepositoryName != null)
                    {
                        // Builds the scope that the client sends back to the token endpoint.
                        // Example: "MyFeed/library/ubuntu" with a Feeds_Download denial gives
                        // "repository:MyFeed/library/ubuntu:pull"; any other secured task maps to
                        // "push".
                        var scopeParts = new[]
                        {
                            "repository",
                            fullRepositoryName,
                            ex.SecuredTask == ProGetSecuredTask.Feeds_Download ? "pull" : "push"
                        };

                        context.Response.AppendHeader(
                            "WWW-Authenticate",
                            $"Bearer realm=\"{tokenUrl}\",service=\"{context.Request.Url.Host}\",scope=\"{string.Join(":", scopeParts)}\""
                        );

                        // The detail callback writes one object into the "detail" array that
                        // WriteError opens, echoing the scope parts as Type, Name and Action.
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
                        // With no resolved repository, for example on the base /v2/ probe, the
                        // challenge carries only the realm and the service host.
                        context.Response.AppendHeader(
                            "WWW-Authenticate",
                            $"Bearer realm=\"{tokenUrl}\",service=\"{context.Request.Url.Host}\""
                        );

                        WriteError(context, new DockerException(401, "UNAUTHORIZED", ex.Message), null);
                    }
                }
                else
                {
                    // The message of the original exception is kept, while the error is rewritten
                    // in Docker's denied form.
                    WriteError(context, DockerException.Denied(ex.Message), feed);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including a bad digest string or a database error, becomes an
                // UNKNOWN error; WriteError logs it when its status is 500 or higher.
                WriteError(context, DockerException.Unknown(ex.Message), feed);
            }
            finally
            {
                // The request owns the feed returned by ResolveFeedAndRepository, so it is
                // disposed here on every path, after the response is written.
                feed?.Dispose();
            }
        }

        /// <summary>
        /// Starts a blob upload. Docker clients follow up with PATCH and PUT requests to the
        /// returned Location, which then matches BlobUploadRegex.
        /// </summary>
        private static async Task ProcessInitiateBlobUploadAsync(AhHttpContext context, WebApiContext apiContext, DockerFeed feed, string repositoryName)
        {
            // Only POST starts an upload here; other methods on this path are rejected before any
            // privilege check.
            if (context.Request.HttpMethod != "POST")
                throw DockerException.Unsupported("the operation is unsupported");

            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Publish, feed.FeedId);

            // Any body sent with the POST is passed to CreateUploadAsync through a 16384-byte
            // buffer, and the id it returns names the upload in every later request.
            var uploadId = await feed.CreateUploadAsync(new BufferedStream(context.Request.GetBufferlessInputStream(), 16384));
            context.Response.AppendHeader("Location", $"/v2/{Uri.EscapeDataString(feed.FeedName)}/{repositoryName}/blobs/uploads/{uploadId}");
            // A fresh upload reports the range "0-0".
            context.Response.AppendHeader("Range", "0-0");
            context.Response.AppendHeader("Docker-Upload-UUID", uploadId);

            context.Response.StatusCode = (int)HttpStatusCode.Accepted;
        }

        /// <summary>
        /// Handles the later steps of an upload that ProcessInitiateBlobUploadAsync started: PATCH
        /// appends a chunk, PUT writes the final chunk and completes it, and GET or HEAD reports
        /// its progress.
        /// </summary>
        private static async Task ProcessBlobUploadAsync(AhHttpContext context, WebApiContext apiContext, DockerFeed feed, string repositoryName, string uploadId)
        {
            // Publish rights are required for every method here, including the GET and HEAD status
            // checks.
            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Publish, feed.FeedId);

            if (context.Request.HttpMethod == "PUT")
            {
                // The digest in the query string is parsed before the body is read, so a missing
                // or malformed digest fails before any bytes are written.
                var digest = DockerDigest.Parse(context.Request.QueryString["digest"]);
                var totalLength = await feed.WriteBlobChunkAsync(uploadId, new BufferedStream(context.Request.GetBufferlessInputStream(), 16384));
                // totalLength counts all bytes stored so far, so the end offset is one less.
                // Example: 1000 bytes gives "0-999".
                context.Response.AppendHeader("Content-Range", "0-" + (totalLength - 1));
                // Verification comes after the last chunk is written, so the digest is checked
                // against the whole upload before the blob is installed under that digest.
                await feed.VerifyAndInstallBlobUpload(uploadId, digest, context.Request.ContentType);
                context.Response.AppendHeader("Location", $"/v2/{Uri.EscapeDataString(feed.FeedName)}/{repositoryName}/blobs/{Uri.EscapeDataString(digest.ToString())}");
                context.Response.AppendHeader("Docker-Content-Digest", digest.ToString());
                context.Response.StatusCode = (int)HttpStatusCode.Created;
            }
            else if (context.Request.HttpMethod == "PATCH")
            {
                // Appends one chunk and reports the inclusive byte range received so far, so the
                // client can continue with the next PATCH or finish with a PUT.
                var totalLength = await feed.WriteBlobChunkAsync(uploadId, new BufferedStream(context.Request.GetBufferlessInputStream(), 16384));
                context.Response.AppendHeader("Range", "0-" + (totalLength - 1));
                context.Response.AppendHeader("Location", $"/v2/{Uri.EscapeDataString(feed.FeedName)}/{repositoryName}/blobs/uploads/{uploadId}");
                context.Response.AppendHeader("Docker-Upload-UUID", uploadId);
                context.Response.StatusCode = (int)HttpStatusCode.Accepted;
            }
            else if (context.Request.HttpMethod == "HEAD" || context.Request.HttpMethod == "GET")
            {
                long length;
                // A null stream means no upload with this id exists; the stream is opened only to
                // read its length.
                using (var stream = await feed.FileSystem.OpenDockerUploadAsync(uploadId))
                {
                    if (stream == null)
                        throw DockerException.BlobUploadUnknown("blob upload unknown to registry");
                    length = stream.Length;
                }
                context.Response.AppendHeader("Range", "0-" + length);
                context.Response.AppendHeader("Location", $"/v2/{Uri.EscapeDataString(feed.FeedName)}/{repositoryName}/blobs/uploads/{uploadId}");
                context.Response.AppendHeader("Docker-Upload-UUID", uploadId);
                context.Response.StatusCode = (int)HttpStatusCode.NoContent;
            }
            else
            {
                throw DockerException.Unsupported("the operation is unsupported");
            }
        }

        /// <summary>
        /// Serves GET, HEAD and DELETE on a blob addressed by digest. When the blob is missing
        /// locally, it tries the feed's connectors before giving up.
        /// </summary>
        private static async Task ProcessBlobAsync(AhHttpContext context, WebApiContext apiContext, DockerFeed feed, string repositoryName, string reference)
        {
            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD" && context.Request.HttpMethod != "DELETE")
                throw DockerException.Unsupported("the operation is unsupported");

            // Download rights are checked for every allowed method; DELETE also needs Feeds_Delete
            // below.
            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Download, feed.FeedId);

            // Parsing comes first, so a reference that is not a digest fails before the database
            // lookup.
            var digest = DockerDigest.Parse(reference);
            // The lookup passes a null feed id when the feed uses common blob storage, and
            // otherwise limits it to this feed's id.
            var blob = (await DB.DockerBlobs_GetBlobsAsync(feed.UseCommonBlobStorage ? (int?)null : feed.FeedId, reference)).FirstOrDefault();

            if (context.Request.HttpMethod == "DELETE")
            {
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Delete, feed.FeedId);

                if (blob == null)
                    throw DockerException.BlobUnknown("blob unknown to registry");

                // The status and headers are set before the deletion runs. The database row and
                // the stored file are removed concurrently, and a failure in either one reaches
                // the outer catch.
                context.Response.StatusCode = (int)HttpStatusCode.Accepted;
                context.Response.AppendHeader("Content-Length", "0");
                context.Response.AppendHeader("Docker-Content-Digest", reference);
                await Task.WhenAll(
                    DB.DockerBlobs_DeleteBlobAsync(feed.FeedId, reference),
                    feed.FileSystem.DeleteDockerBlobAsync(digest)
                );
                return;
            }

            if (blob == null)
            {
                // The connectors are tried in order until one returns the blob. A DockerException
                // is recorded in connectorErrors, any other exception is logged as a warning, and
                // in both cases the loop moves on to the next connector.
                var connectorErrors = new List<(DockerConnector connector, DockerException exception)>();

                foreach (var connector in feed.Connectors)
                {
                    try
                    {
                        var (stream, mediaType) = await connector.GetBlobAndMediaTypeAsync(DockerRepositoryName.Parse(repositoryName), digest).ConfigureAwait(false);
                        using (stream)
                        {
                            // With connector caching on, the blob is stored locally, and the loop
                            // stops so the code below serves it like any local blob, download
                            // count included.
                            if (feed.CacheConnectors)
                            {
                                blob = await feed.CacheBlobAsync(digest, stream, mediaType).ConfigureAwait(false);
                                break; // Fall back to the common code path that uses below
                            }
                            else
                            {
                                try
                                {
                                    // Reading Length can throw on streams that do not support
                                    // seeking, so Content-Length is simply left out in that case.
                                    context.Response.AppendHeader("Content-Length", stream.Length.ToString());
                                }
                                catch
                                {
                                    // ignore; this can happen on requests that use chunked content length;
                                    // not a critical error
                                }
                                // Without caching, the connector's stream is sent straight to the
                                // client, or only its headers for HEAD, and the method returns
                                // without touching the database.
                                context.Response.ContentType = AH.CoalesceString(mediaType, "application/octet-stream");
                                if (context.Request.HttpMethod == "GET")
                                {
                                    // Output buffering is turned off so a large blob is streamed
                                    // to the client rather than held in memory.
                                    context.Response.BufferOutput = false;
                                    await stream.CopyToAsync(context.Response.OutputStream);
                                }
                                return;
                            }
                        }
                    }
                    catch (DockerException dex)
                    {
                        connectorErrors.Add((connector, dex));
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(
                            MessageLevel.Warning,
                            "Exception thrown by Docker connector.",
                            category: "Web",
                            extended: $"Connector: #{connector.ConnectorId} {connector.ConnectorName} ({connector.ConnectorUrl})\nBlob requested: {repositoryName}:{reference}\nFull exception:\n{ex}",
                            exception: ex
                        );
                    }
                }

                // Still null here means no connector returned the blob. The error is written
                // directly, with the requested digest in its detail array, instead of being
                // thrown.
                if (blob == null)
                {
                    WriteError(context, DockerException.BlobUnknown("blob unknown to registry"), feed, w => w.WriteValue(reference));
                    return;
                }
            }

            if (string.IsNullOrEmpty(blob.MediaType_Name))
            {
                Logger.Log(MessageLevel.Debug, $"The blob at {context.Request.RawUrl} does not have a media type associated with it. This may be fixed by the feed cleanup task for {feed.FeedName}.", "Feed");
                // A blob with no recorded media type is served as a generic binary stream.
                blob.MediaType_Name = "application/octet-stream";
            }

            context.Response.ContentType = blob.MediaType_Name;
            // Content-Length comes from the stored size, so HEAD reports the size without opening
            // the blob.
            context.Response.AppendHeader("Content-Length", blob.Blob_Size.ToString());

            if (context.Request.HttpMethod == "GET")
            {
                // Only GET counts as a download, and the count is incremented before the blob
                // stream is opened.
                await DB.DockerBlobs_IncrementDownloadCountAsync(feed.FeedId, reference);
                using (var stream = await feed.OpenBlobAsync(digest))
                {
                    context.Response.BufferOutput = false;
                    await stream.CopyToAsync(context.Response.OutputStream);
                }
            }
        }

        /// <summary>
        /// Handles manifest upload (PUT), fetch (GET or HEAD) and deletion (DELETE), where the
        /// reference is a tag or a digest.
        /// </summary>
        private static async Task ProcessManifestAsync(AhHttpContext context, WebApiContext apiContext, DockerFeed feed, string repositoryName, string reference)
        {
            if (context.Request.HttpMethod == "PUT")
            {
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Publish, feed.FeedId);

                DockerManifest manifest;
                try
                {
                    // Any failure to parse the body is reported as MANIFEST_INVALID, whatever the
                    // underlying exception was.
                    manifest = DockerManifest.Load(context.Request.InputStream);
                }
                catch
                {
                    throw DockerException.ManifestInvalid("manifest invalid");
                }

                if (feed.FeedConfig.BlockExternalLayers)
                {
                    // A layer that lists URLs points at content outside the registry; feeds that
                    // block external layers reject such manifests.
                    if (manifest.Layers.Any(l => l.Urls.Count > 0))
                        throw DockerException.ManifestInvalid("manifests with external layers are not permitted");
                }

                DockerDigest existingDigest = null;
                // The digest is computed from the pushed manifest so it can be compared with the
                // image that this reference currently points to.
                var pushedDigest = manifest.CalculateSHA256();

                if (await DB.DockerImages_GetImageAsync(feed.FeedId, repositoryName, reference) is DockerImages_Extended image)
                {
                    existingDigest = DockerDigest.Parse(image.Image_Digest);
                }

                // Under strict versioning, a tag must either parse as SemVer 2 or appear in the
                // permitted informational tags, compared case-insensitively. Example: "1.2.3"
                // passes, and "latest" passes only if it is listed.
                if (feed.EnableStrictVersioning)
                {
                    var isSemver = SemanticVersion2.TryParse(reference) != null;
                    if (!isSemver && !feed.PermittedInformationalTags.Contains(reference, StringComparer.OrdinalIgnoreCase))
                    {
                        throw DockerException.TagInvalid($"This Docker feed requires that tags be semver2-compliant, and {reference} is not listed as a permitted informational tag.");
                    }
                    else if (isSemver)
                    {
                        // A SemVer tag that already points to a different digest can only be moved
                        // by users with Feeds_Overwrite. Pushing the same digest again, or a new
                        // tag, needs no extra right; informational tags are not checked here.
                        if (!apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_Overwrite, feed.FeedId) && existingDigest != null && existingDigest != pushedDigest)
                        {
                            // This is thrown as a security denial rather than a DockerException,
                            // so the outer catch answers with a 401 challenge or Denied, depending
                            // on authentication.
                            throw new SecuredTaskDeniedException(ProGetSecuredTask.Feeds_Overwrite, apiContext.UsernameForDownloadRecords);
                        }
                    }
                }

                // Creation is skipped when existingDigest compares equal to the pushed digest.
                // Otherwise CreateManifestAsync stores the manifest and returns the digest that
                // goes into the response header.
                if (existingDigest != pushedDigest)
                {
                    pushedDigest = await feed.CreateManifestAsync(manifest, repositoryName, reference, true);
                }
                
                context.Response.AppendHeader("Location", $"/v2/{Uri.EscapeDataString(feed.FeedName)}/{repositoryName}/manifests/{reference}");
                context.Response.AppendHeader("Docker-Content-Digest", pushedDigest.ToString());
                context.Response.StatusCode = (int)HttpStatusCode.Created;
            }
            else if (context.Request.HttpMethod == "GET" || context.Request.HttpMethod == "HEAD")
            {
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Download, feed.FeedId);

                // allow anonymous downloads to be cached for a short time to reduce load on proget
                if (apiContext.IsAnonymous)
                {
                    // 300 seconds is five minutes.
                    context.Response.AddHeader("Cache-Control", "public, max-age=300");
                }

                string tag = null;
                DockerDigest digest = null;
                DockerImages_Extended image = null;
                // A reference that parses as a digest, such as "sha256:ab...", is used directly;
                // anything else, such as "latest", is looked up as a tag, and its image's digest
                // is used.
                try
                {
                    digest = DockerDigest.Parse(reference);
                }
                catch
                {
                    // reference is not a digest; it should be in "name:tag" form
                    tag = reference;
                    image = await feed.GetImageAsync(repositoryName, (DockerImageReference)tag, true, true);
                    digest = image?.ImageDigest;
                }

                // A tag that resolves to no image leaves the digest null, and that is reported as
                // an unknown manifest.
                if (digest == null)
                {
                    throw DockerException.ManifestUnknown("manifest unknown");
                }

                // When the tag lookup already loaded the image, it is reused; a digest reference
                // is resolved here instead.
                image =
                    image
                    ?? await feed.GetImageAsync(repositoryName, new DockerImageReference(digest), true, true);

                var manifest = image?.Manifest;

                if (manifest == null)
                    throw DockerException.ManifestUnknown("manifest unknown");

                // The vulnerability gate applies only when scanning is enabled for the feed and
                // neither the feed nor the global setting allows noncompliant downloads; an
                // analysis result code of "N" blocks the download.
                if (feed.FeedConfig.VulnerabilitiesEnabled == true)
                {
                    if (feed.Data.AllowNoncompliant_Indicator != YNIndicator.Yes && !ProGetConfig.Feeds.AllowNoncompliantDownloads)
                    {
                        var analysis = await feed.GetImageAnalysisAsync(image, false, LogSink.Null, context.CancellationToken);
                        if (analysis.Result_Code == "N")
                        {
                            throw DockerException.BlockedDueToNoncompliance("this image cannot be downloaded because it has noncompliant packages.");
                        }
                    }
                }

                // These counters and the download record run for HEAD as well as GET, and they are
                // written before any manifest bytes are sent.
                await DB.DockerImages_IncrementDownloadCountAsync(feed.FeedId, repositoryName, digest.ToString());
                DB.PackageDownloads_AddDownload(feed.FeedName, repositoryName, digest.ToString(), apiContext.UsernameForDownloadRecords, context.Request.GetClientIPAddress() ?? "", context.Request.UserAgent ?? "");

                // Content-Length and the body come from the stored raw bytes, so the client
                // receives exactly the bytes whose digest appears in Docker-Content-Digest.
                var manifestBytes = manifest.GetRawBytes();
                context.Response.AppendHeader("Content-Length", manifestBytes.Length.ToString());
                context.Response.AppendHeader("Docker-Content-Digest", digest.ToString());
                context.Response.ContentType = manifest.MediaType;

                if (context.Request.HttpMethod != "HEAD")
                {
                    await context.Response.OutputStream.WriteAsync(manifestBytes, 0, manifestBytes.Length);
                }
            }
            else if (context.Request.HttpMethod == "DELETE")
            {
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Delete, feed.FeedId);

                // Only a FormatException is translated here; a tag reference produces TAG_INVALID,
                // because deletion must name a digest.
                DockerDigest digest;
                try
                {
                    digest = DockerDigest.Parse(reference);
                }
                catch (FormatException)
                {
                    throw DockerException.TagInvalid("deletion must be done by digest");
                }

                // The image is looked up by repository and digest first, so deleting a digest that
                // this repository lacks reports an unknown manifest instead of calling
                // DeleteImageAsync.
                var image = await DB.DockerImages_GetImageAsync(feed.FeedId, repositoryName, digest.ToString());
                if (image == null)
                    throw DockerException.ManifestUnknown("manifest unknown");

                await feed.DeleteImageAsync(repositoryName, digest);
                context.Response.StatusCode = (int)HttpStatusCode.Accepted;
            }
            else
            {
                throw DockerException.Unsupported("the operation is unsupported");
            }
        }

        /// <summary>
        /// Writes the tag list of one repository. The standard form is
        /// {"name":"MyFeed/app","tags":["1.0","latest"]}; the extended form maps each tag name to
        /// an object holding its digest and, when known, its creation date.
        /// </summary>
        private static async Task ProcessTagListAsync(AhHttpContext context, WebApiContext apiContext, DockerFeed feed, string repositoryName)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Download, feed.FeedId);

            context.Response.ContentType = "application/json";

            // The writers are nested, so disposing them in reverse order flushes the JSON through
            // the text writer into the possibly compressed output stream.
            using (var stream = context.GetOutputStreamWithCompression())
            using (var textWriter = new StreamWriter(stream, PrivobexLib.UTF8Encoding))
            using (var jsonWriter = new JsonTextWriter(textWriter))
            {
                jsonWriter.WriteStartObject();
                // The name carries the feed prefix, so it matches the repository path the client
                // used, e.g. "MyFeed/library/ubuntu".
                jsonWriter.WriteProperty("name", feed.FeedName + "/" + repositoryName);
                jsonWriter.WritePropertyName("tags");

                // A request header value of "true", in any letter case, selects the extended
                // object form instead of the plain array.
                if (string.Equals(context.Request.Headers["X-ProGet-ExtendedDockerApi"], "true", StringComparison.OrdinalIgnoreCase))
                {
                    jsonWriter.WriteStartObject();
                    foreach (var tag in await feed.GetRepositoryTagsAsync(repositoryName, true))
                    {
                        jsonWriter.WritePropertyName(tag.Tag_Name);
                        jsonWriter.WriteStartObject();
                        jsonWriter.WriteProperty("digest", tag.Image_Digest);
                        if (tag.Created_Date != null)
                        {
                            jsonWriter.WriteProperty("created", tag.Created_Date);
                        }
                        jsonWriter.WriteEndObject();
                    }
                    jsonWriter.WriteEndObject();
                }
                else
                {
                    jsonWriter.WriteStartArray();
                    foreach (var tag in await feed.GetRepositoryTagsAsync(repositoryName, true))
                    {
                        jsonWriter.WriteValue(tag.Tag_Name);
                    }
                    jsonWriter.WriteEndArray();
                }
                jsonWriter.WriteEndObject();
            }
        }

        /// <summary>
        /// Lists every repository the caller may download, across all Docker feeds, each written as
        /// "FeedName/RepositoryName".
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
                    // Only Docker feeds that the caller may download from are kept, mapped from
                    // feed id to feed name, so the filter below is a lookup by id.
                    var feeds = (await db.Feeds_GetFeedsAsync(false))
                        .Where(f => f.FeedType_Name == "Docker" && apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_Download, f.Feed_Id))
                        .ToSortedList(f => f.Feed_Id, f => f.Feed_Name);

                    jsonWriter.WriteStartArray();
                    // Repositories in feeds missing from the map, whether not Docker or not
                    // permitted, are skipped.
                    foreach (var repo in db.DockerImages_GetRepositories())
                    {
                        if (feeds.TryGetValue(repo.Feed_Id, out var feedName))
                            jsonWriter.WriteValue(feedName + "/" + repo.Repository_Name);
                    }

                    jsonWriter.WriteEndArray();
                }

                jsonWriter.WriteEndObject();
            }
        }

        /// <summary>
        /// Writes a Docker-style error body:
        /// {"errors":[{"code":...,"message":...,"detail":[...]}]}. The optional writeDetail
        /// callback writes the entries inside the detail array.
        /// </summary>
        private static void WriteError(AhHttpContext context, DockerException error, DockerFeed feed, Action<JsonTextWriter> writeDetail = null)
        {
            // Server errors are logged. A response whose headers were already sent is logged too,
            // because its status can no longer change and the client will not receive the error
            // body.
            if (error.StatusCode >= 500 || context.Response.HeadersWritten)
            {
                WUtil.LogFeedException(error.StatusCode, feed, context, error);
            }

            // The error is written only while the headers can still change. Clear drops any output
            // the handler had buffered, so the body holds just the error JSON.
            if (!context.Response.HeadersWritten)
            {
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
                        writeDetail(w);
                    w.WriteEndArray();
                    w.WriteEndObject();

                    w.WriteEndArray();
                    w.WriteEndObject();
                }
            }
        }

        /// <summary>
        /// Reads a Docker bearer token. It returns false with a keyless context when there is no
        /// usable token; it returns true for the literal "anonymous" token or a valid ticket; it
        /// throws Denied when a valid ticket holds credentials that no longer work.
        /// </summary>
        private static (bool authenticated, WebApiContext apiContext) Authenticate(AhHttpContext context)
        {
            var authHeader = context.Request.Headers["Authorization"];
            if (string.IsNullOrWhiteSpace(authHeader))
                return (false, WebApiContext.CreateWithoutKey(context));
            if (!authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return (false, WebApiContext.CreateWithoutKey(context));

            var authCode = authHeader.Substring("Bearer ".Length);
            // "anonymous" is the token that ProcessAuthAsync hands out for anonymous read
            // requests; it signs the request in as the anonymous user.
            if (string.Equals(authCode, "anonymous"))
            {
                context.User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(UserDirectory.AnonymousUser.Name), new string[0] { });
                context.Items["ProGetUserInfo"] = UserDirectory.AnonymousUser;
                return (true, WebApiContext.CreateWithoutKey(context));
            }

            Privobex.Web.Security.AhAuthenticationTicket ticket;
            try
            {
                // A token that cannot be decrypted is treated like having no token, so the caller
                // still gets a fresh 401 challenge.
                ticket = Privobex.Web.Security.AhAuthentication.Decrypt(authCode);
            }
            catch (ArgumentException)
            {
                return (false, WebApiContext.CreateWithoutKey(context));
            }
            catch (FormatException)
            {
                return (false, WebApiContext.CreateWithoutKey(context));
            }

            // Only tickets issued by ProcessAuthAsync qualify: version 1 and name "docker-bearer".
            // Any other ticket, or an expired one, counts as no token.
            if (ticket.Expired || ticket.Version != 1 || ticket.Name != "docker-bearer")
                return (false, WebApiContext.CreateWithoutKey(context));

            // A ticket whose user data starts with "api:" holds the decoded "api:<key>" text from
            // the token request, so the key after the prefix is validated again on each request.
            if (ticket.UserData.StartsWith("api:"))
            {
                WebApiContext apiContext;
                try
                {
                    apiContext = WebApiContext.CreateFromKey(context, ticket.UserData.Substring("api:".Length), true);
                }
                catch
                {
                    throw DockerException.Denied("requested access to the resource is denied");
                }

                return (true, apiContext);
            }
            else
            {
                // Any other user data is the username that ProcessAuthAsync stored, and it becomes
                // a pseudo-key context; a null result means that user is no longer accepted.
                var apiContext = WebApiContext.TryCreateForPseudoKey(context, ticket.UserData, null);
                if (apiContext == null)
                    throw DockerException.Denied("requested access to the resource is denied");

                return (true, apiContext);
            }
        }

        /// <summary>
        /// The token endpoint. It exchanges Basic credentials for an encrypted, one-hour
        /// "docker-bearer" ticket, or it hands out the literal "anonymous" token for scoped
        /// requests that carry no credentials.
        /// </summary>
        private static Task ProcessAuthAsync(AhHttpContext context)
        {
            // Tokens must not be cached, since each response carries a fresh ticket.
            context.Response.AddCacheResponseHeaders(HttpCacheability.NoCache);

            var authHeader = context.Request.Headers["Authorization"];

            if (string.IsNullOrWhiteSpace(authHeader) || !authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                // A scope with no account is taken as an anonymous token request, and the answer
                // is the placeholder token that Authenticate recognizes. Anything else without
                // Basic credentials gets a Basic challenge.
                if (!string.IsNullOrEmpty(context.Request.QueryString["scope"]) && string.IsNullOrEmpty(context.Request.QueryString["account"]))
                {
                    // this is an anonymous request for a read-only token; allow it
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/json";

                    using (var w = new JsonTextWriter(context.Response.Output))
                    {
                        w.WriteStartObject();
                        w.WritePropertyName("token");
                        w.WriteValue("anonymous");
                        w.WriteEndObject();
                    }
                }
                else
                {
                    context.Response.AppendHeader("WWW-Authenticate", "basic");
                    context.Response.StatusCode = 401;
                }

                return Task.CompletedTask;
            }

            var base64Auth = authHeader.Substring("Basic ".Length).Trim();
            // The split happens only at the first colon, so passwords may contain colons. Example:
            // "alice:pa:ss" gives "alice" and "pa:ss". Malformed base64 throws, and the outer
            // catch writes that as an UNKNOWN error.
            var authParts = PrivobexLib.UTF8Encoding.GetString(Convert.FromBase64String(base64Auth)).Split(new[] { ':' }, 2);
            if (authParts.Length != 2)
                throw DockerException.Denied("requested access to the resource is denied");

            string userData;

            // The username "api", in any letter case, marks the password as an API key, which is
            // checked here before a ticket is issued.
            if (string.Equals(authParts[0], "api", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    WebApiContext.CreateFromKey(context, authParts[1], true);
                }
                catch
                {
                    throw DockerException.Denied("requested access to the resource is denied");
                }

                // The ticket stores the decoded "username:password" text, e.g. "api:abc123", which
                // Authenticate later recognizes by its "api:" prefix.
                userData = PrivobexLib.UTF8Encoding.GetString(Convert.FromBase64String(base64Auth));
            }
            else
            {
                // Username and password sign-in is refused when it is disabled in the
                // configuration, unless the licensing check reports a free, edge-node or invalid
                // edition.
                if (!LicensingInformation.IsFreeEditionEdgeNodeOrInvalid && !ProGetConfig.Web.UsernamePasswordAuthenticationEnabled)
                    throw DockerException.Denied("requested access to the resource is denied");

                if (Web.Security.WebSecurity.GetUser(authParts[0], authParts[1]) == null)
                    throw DockerException.Denied("requested access to the resource is denied");

                userData = authParts[0];
            }

            // The ticket runs for one hour from issue, so expires_in below is 3600; its version 1
            // and name "docker-bearer" are what Authenticate requires.
            var ticket = new Privobex.Web.Security.AhAuthenticationTicket(1, "docker-bearer", DateTime.UtcNow, DateTime.UtcNow.AddHours(1), true, userData, "/");

            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";

            using (var w = new JsonTextWriter(context.Response.Output))
            {
                w.WriteStartObject();
                w.WritePropertyName("token");
                w.WriteValue(Privobex.Web.Security.AhAuthentication.Encrypt(ticket));
                w.WritePropertyName("expires_in");
                w.WriteValue((int)(ticket.Expiration - ticket.IssueDate).TotalSeconds);
                w.WritePropertyName("issued_at");
                w.WriteValue(ticket.IssueDate);
                w.WriteEndObject();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Splits the repository path of the URL into the ProGet feed and the repository inside it;
        /// the caller owns the returned feed and must dispose it.
        /// </summary>
        private static DockerFeed ResolveFeedAndRepository(Match match, out string repositoryName)
        {
            // Encoded slashes ("%2f" in any letter case) are turned back into "/" before the
            // fragment is split, so "MyFeed%2Flibrary%2Fubuntu" resolves like
            // "MyFeed/library/ubuntu".
            var handlerContext = DockerHandlerContext.FromUrlFragment(match.Groups[1].Value?.Replace("%2f", "/", StringComparison.OrdinalIgnoreCase));

            var feed = DockerFeed.GetDockerFeed(handlerContext.FeedName);
            // A missing feed, or one that is not a Docker feed, gives a 400 error whose message
            // explains that the feed name must prefix the repository.
            if (feed == null || feed.FeedType != FeedType.Docker)
                throw new DockerException(400, "UNKNOWN", $"Could not resolve ProGet feed \"{handlerContext.FeedName}\". Docker repository names in ProGet must include the feed as a prefix. Example: MyFeed/library/ubuntu");

            repositoryName = handlerContext.RepositoryName;
            return feed;
        }
    }
}

/*
 * Serves the replication endpoint that a remote instance calls to copy one feed. The first path
 * segment names the feed and an optional second segment picks an operation: state listing, asset
 * metadata, asset content, Docker items or packages. ProcessRequestInternalAsync finds the feed,
 * checks licensing, and checks the request token against a pull replication set up for that feed,
 * either as its sync token or as an API key. It then dispatches to the handlers below, and each
 * handler is gated by the replication's push/pull content and delete flags. Large transfers go
 * through the chunked GET/PUT helpers, which share a temp file per request id under the packages
 * storage root.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Docker.Replication;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Privobex.ProGet.Data.DB;
using static Privobex.Web.Extensions;
using AH = Privobex.AH;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.FeedSync;

/// <summary>
/// The second pattern expects a non-empty segment followed by a slash after the prefix, such as
/// myfeed/state; the atomic group keeps the engine from backtracking into the feed segment.
/// </summary>
[RegexUrl("/api/feed-replication/", "(?>[^/]+/.*)")]
internal sealed class FeedSyncHandler : ApiHandlerBase
{
    /// <summary>
    /// Largest stored asset size, in bytes, for which HandleGetAssetMetadataAsync embeds the file
    /// content as base64 in the metadata JSON. Larger files get no content property.
    /// </summary>
    private const int MaxInlineSize = 24576;

    /// <summary>
    /// Accepts "bytes=START-" or "bytes=START-END", for example "bytes=0-1048575". Group 1 holds
    /// the start and the optional group 2 holds the end. ExplicitCapture keeps only these named
    /// groups, which is why callers index them as Groups[1] and Groups[2]. IgnoreCase lets "BYTES="
    /// match as well.
    /// </summary>
    private static readonly LazyRegex RequestRangeRegex = new("^bytes=(?<1>[0-9]+)-(?<2>[0-9]+)?$", RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Property names encoded once for the Utf8JsonWriter in WriteDockerFeedState, so each write
    /// skips re-escaping.
    /// </summary>
    private static readonly JsonEncodedText R = JsonEncodedText.Encode("r");
    private static readonly JsonEncodedText D = JsonEncodedText.Encode("d");
    private static readonly JsonEncodedText T = JsonEncodedText.Encode("t");
    private static readonly JsonEncodedText N = JsonEncodedText.Encode("n");
    private static readonly JsonEncodedText M = JsonEncodedText.Encode("m");
    /// <summary>
    /// Top-level array names of the Docker state document. They are written in this order: the
    /// three delete arrays, then images, repos and tags.
    /// </summary>
    private static readonly JsonEncodedText ImageDeletes = JsonEncodedText.Encode("imageDeletes");
    private static readonly JsonEncodedText RepoDeletes = JsonEncodedText.Encode("repoDeletes");
    private static readonly JsonEncodedText TagDeletes = JsonEncodedText.Encode("tagDeletes");
    private static readonly JsonEncodedText Images = JsonEncodedText.Encode("images");
    private static readonly JsonEncodedText Repos = JsonEncodedText.Encode("repos");
    private static readonly JsonEncodedText Tags = JsonEncodedText.Encode("tags");

    /// <summary>
    /// Body returned when the URL holds only a feed segment, so a client can probe that the feed
    /// accepts replication with its token. The u8 literal needs no allocation per request.
    /// </summary>
    private static ReadOnlySpan<byte> StatusResponse => "{\"status\":\"available\"}"u8;

    /// <summary>
    /// Failures are logged here through ReplicationLogMessage in the outer catch and then rethrown.
    /// </summary>
    protected override bool LogExceptions => false;

    /// <summary>
    /// Steps run in a fixed order: load the replications, split the path, find the feed, check the
    /// type, license and token, work out the server mode, then dispatch on the operation segment.
    /// Each check throws an HttpException whose status code is the response.
    /// </summary>
    protected override async Task ProcessRequestInternalAsync(AhHttpContext context)
    {
        // Every replication configuration is loaded before the feed is known. They are filtered
        // below by direction and by feed id.
        IList<Data.Tables.FeedReplications> replications = await Data.DB.FeedReplications_GetReplicationsAsync();

        // Strips the fixed prefix and trims slashes before splitting. For example,
        // "/api/feed-replication/my%20feed/state/" becomes ["my%20feed", "state"]. Segments stay
        // escaped until each one is unescaped on its own, so an escaped slash inside a feed name
        // does not create an extra segment.
        var parts = context.Request.Url.AbsolutePath["/api/feed-replication/".Length..].Trim('/').Split('/');
        if (parts.Length == 0)
            throw new HttpException(400, "Missing feed name.");

        // The lookup runs outside the try, but the null check is inside it. An unknown feed name
        // therefore reaches the failure log, with "<null>" as the feed name.
        using var feed = Feeds.Feed.GetFeed(Uri.UnescapeDataString(parts[0]));

        try
        {
            if (feed == null)
                throw new HttpException(404, "Feed \"" + Uri.UnescapeDataString(parts[0]) + "\" not found.");

            // Only feeds that support package replication, or asset feeds, go further. Each
            // operation below checks again for the exact type it needs.
            if (feed is not IPackageReplicationFeed && feed is not AssetFeed)
                throw new HttpException(400, "Feed does not support replication.");

            // Every operation, including the bare status probe, is refused with 403 unless
            // licensing reports replication as included.
            if (!LicensingInformation.IsReplicationInclused)
                throw new HttpException(403, "Feed replication requires a ProGet Enterprise license.");

            // The header is required even when its value will be treated as an API key rather than
            // as a sync token.
            string? token = context.Request.Headers["X-ProGet-SyncToken"];
            if (string.IsNullOrEmpty(token))
                throw new HttpException(401, "Missing X-ProGet-SyncToken request header.");

            // Considers only pull replications that include this feed. OrderByDescending on the
            // boolean puts the one whose sync token equals the request token first. For example,
            // with A (token "x") and B (token "y") and request token "y", B is chosen. If none
            // match, some other replication for the feed is chosen, and the token is checked as an
            // API key below.
            var replication = replications
                .Where(r => r.Configuration.Direction == ReplicationDirection.Pull && r.Configuration.FeedIds.Contains(feed.FeedId))
                .OrderByDescending(r => r.Configuration.SyncToken == token)
                .FirstOrDefault();
            if (replication == null)
                throw new HttpException(400, "Replication is not enabled for this feed.");

            // A token that is not the chosen replication's sync token must be an API key. Its
            // permissions are checked with a null feed id, and each permission is required only
            // when a flag of the replication calls for it.
            if (token != replication.Configuration.SyncToken)
            {
                var apiContext = Security.WebApiContext.CreateFromKey(context, token, true);
                if (!apiContext.CanDownloadPackage(feedId: null) && (replication.Configuration.PushContent || replication.Configuration.PushDeletes))
                    throw new HttpException(403, "API key does not have permission to download packages.");

                if (!apiContext.CanAddPackage(feedId: null) && replication.Configuration.PullContent)
                    throw new HttpException(403, "API key does not have permission to add packages.");

                if (!apiContext.CanDeletePackage(feedId: null) && replication.Configuration.PullDeletes)
                    throw new HttpException(403, "API key does not have permission to delete packages.");
            }

            // The cases are tried in order. With all four flags false the mode is None; with no
            // pull flags it is Download; with no push flags it is Mirror; anything else is
            // ReadWrite. For example, PullContent alone gives Mirror, and PushContent with
            // PullDeletes gives ReadWrite. The mode is sent back in the state response headers.
            var mode = replication?.Configuration switch
            {
                { PullContent: false, PullDeletes: false, PushContent: false, PushDeletes: false } => ServerReplicationMode.None,
                { PullContent: false, PullDeletes: false } => ServerReplicationMode.Download,
                { PushContent: false, PushDeletes: false } => ServerReplicationMode.Mirror,
                _ => ServerReplicationMode.ReadWrite,
            };
            // The trim at the split means "/feed/" also ends up here with a single part. This
            // early return skips the success log entry at the end of the method.
            if (parts.Length < 2)
            {
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(StatusResponse);
                return;
            }
            else
            {
                // The operation name is lower-cased, so "State" and "state" both match. The
                // FeedSyncContext wraps the request headers and is handed to the feed's listing,
                // get, install and delete calls.
                string handlerType = Uri.UnescapeDataString(parts[1]).ToLowerInvariant();
                var feedSyncContext = new FeedSyncContext(context.Request.Headers);
                switch (handlerType)
                {
                    // The state listing is GET only, and the attempt is recorded before any work.
                    // If the client sends the feed state number it got last time, and that number
                    // still equals the feed's current one, the response is a bare 304. For
                    // example, header 42 with FeedStateNumber 42 gives 304, and this return also
                    // skips the success log. A feed with no state number always gets the full
                    // listing.
                    case "state":
                        context.Request.EnsureMethod("GET");
                        await TryLogConnectAttempt();
                        if (feed.FeedStateNumber is not null && int.TryParse(context.Request.Headers["X-ProGet-FeedState"], out var stateNumber) && feed.FeedStateNumber == stateNumber)
                        {
                            context.Response.StatusCode = 304;
                            return;
                        }
                        else
                        {
                            _ = AH.ParseDate(context.Request.QueryString["since"]);

                            // Tells the client that chunked uploads are accepted and which mode
                            // this server allows. The current state number is returned so the
                            // client can send it back for the 304 check above.
                            context.Response.AppendHeader("X-ProGet-ChunkedUpload", "true");
                            context.Response.AppendHeader("X-ProGet-ServerSyncMode", mode.ToString());
                            if (feed.FeedStateNumber is not null)
                                context.Response.AppendHeader("X-ProGet-FeedState", feed.FeedStateNumber.ToString());

                            context.Response.ContentType = "application/json";

                            // The compact Docker state format is used only when the client
                            // declares version 2 or higher and the feed is a DockerFeed. It is
                            // written as UTF-8 straight to the raw output stream, not through the
                            // compressed stream.
                            if (int.TryParse(context.Request.Headers["X-ProGet-DockerSyncVersion"], out var dockerSyncVersion)
                                && dockerSyncVersion >= 2
                                && feed is DockerFeed)
                            {
                                context.Response.AppendHeader("X-ProGet-DockerSyncVersion", "2");
                                WriteDockerFeedState(context.Response.OutputStream, feed);
                            }
                            else
                            {
                                // Only the header changes for the NuGet version: the body still
                                // comes from WriteMetadata with the same FeedSyncContext.
                                if (feed is NuGetFeed { SnupkgEnabled: true } && int.TryParse(context.Request.Headers["X-ProGet-NuGetSyncVersion"], out var nugetVersion) && nugetVersion >= 2)
                                {
                                    context.Response.AppendHeader("X-ProGet-NuGetSyncVersion", "2");
                                }

                                // Disposing the writer flushes and closes the compressed output
                                // stream. A feed that is not an AssetFeed passed the type check
                                // above, so WriteMetadata can cast it to IPackageReplicationFeed.
                                using (var writer = new StreamWriter(context.GetOutputStreamWithCompression(), PrivobexLib.UTF8Encoding))
                                {
                                    if (feed is AssetFeed)
                                        WriteAssetFeedState(writer, feed);
                                    else
                                        await WriteMetadata(writer, feed, feedSyncContext);
                                }
                            }
                        }
                        break;
                    // Needs an asset feed and a non-empty path query value. An includeContent
                    // value that is missing or not parseable leaves the flag false. Only a
                    // successful call is recorded through TryLogConnectAttempt here; a failure
                    // reaches the outer catch and goes only to the log.
                    case "asset-metadata":
                        if (feed is not AssetFeed assetFeed)
                            throw new HttpException(400, "Feed is not an asset feed.");

                        string? path = context.Request.QueryString["path"];
                        _ = bool.TryParse(context.Request.QueryString["includeContent"], out var includeFileContent);

                        if (string.IsNullOrEmpty(path))
                            throw new HttpException(400, "Missing \"path\" argument.");

                        // Reading is gated by PushContent and writing by PullContent. The asset,
                        // package and Docker handlers use the same pairing.
                        if (context.Request.HttpMethod == "GET")
                        {
                            if (!replication.Configuration.PushContent)
                                throw new HttpException(403, "This replication endpoint does not support pulling assets.");

                            context.Response.ContentType = "application/json";

                            using (var writer = new StreamWriter(context.GetOutputStreamWithCompression(), PrivobexLib.UTF8Encoding))
                            {
                                await HandleGetAssetMetadataAsync(writer, assetFeed, path, includeFileContent);
                            }
                        }
                        else if (context.Request.HttpMethod == "PUT")
                        {
                            if (!replication.Configuration.PullContent)
                                throw new HttpException(403, "This replication endpoint does not support pushing assets.");

                            using (var reader = new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding))
                            {
                                await HandlePutAssetMetadataAsync(reader, assetFeed, path);
                            }
                        }
                        else
                        {
                            throw new HttpException(405, "Method not supported.");
                        }

                        await TryLogConnectAttempt(context.Request.HttpMethod + " " + path);
                        break;

                    // GET streams the file with optional range support, PUT installs it either
                    // directly or from chunks, and DELETE removes it. The method check sits inside
                    // the try, so a 405 is also recorded as a failed attempt with its message
                    // before it is rethrown.
                    case "asset":
                        if (feed is not AssetFeed assetFeed2)
                            throw new HttpException(400, "Feed is not an asset feed.");

                        path = context.Request.QueryString["path"];

                        if (string.IsNullOrEmpty(path))
                            throw new HttpException(400, "Missing \"path\" argument.");

                        try
                        {
                            if (context.Request.HttpMethod == "GET")
                            {
                                if (!replication.Configuration.PushContent)
                                    throw new HttpException(403, "This replication endpoint does not support pulling assets.");

                                context.Response.ContentType = "application/octet-stream";
                                using (var stream = await assetFeed2.OpenFileAsync(path))
                                {
                                    await HandlePossiblyChunkedGetRequestAsync(context, stream);
                                }
                            }
                            else if (context.Request.HttpMethod == "PUT")
                            {
                                if (!replication.Configuration.PullContent)
                                    throw new HttpException(403, "This replication endpoint does not support pushing assets.");

                                // The callback runs only once the whole body is available. That is
                                // either right away for a plain PUT, or on the request that
                                // completes a chunked upload.
                                await HandlePossiblyChunkedPutRequestAsync(
                                    context,
                                    s => assetFeed2.CreateFileAsync(path, true, s, null)
                                );
                            }
                            else if (context.Request.HttpMethod == "DELETE")
                            {
                                if (!replication.Configuration.PullDeletes)
                                    throw new HttpException(403, "This replication endpoint does not support deleting assets.");

                                await HandleDeleteAssetAsync(assetFeed2, path);
                            }
                            else
                            {
                                throw new HttpException(405, "Method not supported.");
                            }
                        }
                        catch (Exception ex)
                        {
                            await TryLogConnectAttempt(context.Request.HttpMethod + " " + path, ex);
                            throw;
                        }

                        await TryLogConnectAttempt(context.Request.HttpMethod + " " + path);
                        break;

                    // All four Docker item types share one entry point; the lower-cased operation
                    // name is passed on as the item type, which picks the specific handler.
                    case "docker-blob":
                    case "docker-image":
                    case "docker-tag":
                    case "docker-repo":
                        if (feed is not DockerFeed dockerFeed)
                            throw new HttpException(400, "Feed is not a Docker feed.");

                        try
                        {
                            await HandleDockerRequestAsync(context, dockerFeed, handlerType, replication.Configuration);
                        }
                        catch (Exception ex)
                        {
                            await TryLogConnectAttempt(context.Request.HttpMethod + " " + handlerType, ex);
                            throw;
                        }

                        await TryLogConnectAttempt(context.Request.HttpMethod + " " + handlerType);
                        break;

                    case "blob":
                        if (feed is not DockerFeed)
                            throw new HttpException(400, "Feed is not a Docker feed.");

                        break;

                    // Name and version are required, while group and file type may be missing. The
                    // four values together form the ReplicationPackageId used for get, install and
                    // delete, and its string form is used in the attempt record.
                    case "package":
                        if (feed is not IPackageReplicationFeed extendedFeed)
                            throw new HttpException(400, "Feed does not support replication.");

                        context.Request.EnsureMethod("GET", "PUT", "DELETE");

                        string? group = context.Request.QueryString["group"];
                        string? name = context.Request.QueryString["name"];
                        string? version = context.Request.QueryString["version"];
                        string? fileType = context.Request.QueryString["file"];

                        if (string.IsNullOrEmpty(name))
                            throw new HttpException(400, "Missing \"name\" argument.");

                        if (string.IsNullOrEmpty(version))
                            throw new HttpException(400, "Missing \"version\" argument.");

                        var packageId = new ReplicationPackageId(group, name, version, fileType);

                        try
                        {

                            if (context.Request.HttpMethod == "GET")
                            {
                                if (!replication.Configuration.PushContent)
                                    throw new HttpException(403, "This replication endpoint does not support pulling packages.");

                                // Package data that the body does not carry goes out in headers:
                                // the download count always, the publish date in round-trip ("o")
                                // format when present, and the unlisted flag only when true. A
                                // missing package gives 404.
                                using (var package = await extendedFeed.GetPackageAsync(packageId, feedSyncContext, context.CancellationToken))
                                {
                                    if (package == null)
                                        throw new HttpException(404, "The specified package was not found.");

                                    context.Response.ContentType = "application/octet-stream";
                                    context.Response.AppendHeader("X-ProGet-DownloadCount", package.DownloadCount.ToString());
                                    if (package.PublishDate is not null)
                                        context.Response.AppendHeader("X-ProGet-PublishDate", package.PublishDate.Value.ToString("o"));
                                    if (package.Unlisted)
                                        context.Response.AppendHeader("X-ProGet-Unlisted", "true");

                                    await HandlePossiblyChunkedGetRequestAsync(context, package.PackageStream);
                                }
                            }
                            else if (context.Request.HttpMethod == "PUT")
                            {
                                if (!replication.Configuration.PullContent)
                                    throw new HttpException(403, "This replication endpoint does not support pushing packages.");

                                // The headers are read inside the callback, when the install
                                // actually runs. For a chunked upload that is the final "complete"
                                // request, so the unlisted flag, publish date, tags and download
                                // count must come with that request. A missing or unparseable
                                // download count becomes 0.
                                await HandlePossiblyChunkedPutRequestAsync(
                                    context,
                                    s => extendedFeed.InstallPackageAsync(new FeedSyncPackageInfo(packageId, s, null, false, 0, null, null)
                                    {
                                        Unlisted = string.Equals(context.Request.Headers["X-ProGet-Unlisted"], "true", StringComparison.OrdinalIgnoreCase),
                                        PublishDate = AH.ParseDate(context.Request.Headers["X-ProGet-PublishDate"]),
                                        Tags = context.Request.Headers["X-ProGet-PackageTags"],
                                        DownloadCount = (long)AH.ParseInt(context.Request.Headers["X-ProGet-DownloadCount"]).GetValueOrDefault()
                                    }, feedSyncContext, context.CancellationToken)
                                );
                            }
                            else if (context.Request.HttpMethod == "DELETE")
                            {
                                if (!replication.Configuration.PullDeletes)
                                    throw new HttpException(403, "This replication endpoint does not support deleting packages.");

                                await extendedFeed.DeletePackageAsync(packageId, feedSyncContext, context.CancellationToken);
                            }
                        }
                        catch (Exception ex)
                        {
                            await TryLogConnectAttempt($"{context.Request.HttpMethod} {packageId}", ex);
                            throw;
                        }

                        await TryLogConnectAttempt($"{context.Request.HttpMethod} {packageId}");
                        break;
                    default:
                        throw new HttpException(404, "Invalid handler URL.");
                }
            }
        }
        catch (Exception ex)
        {
            // Logs the failure with the exception and rethrows it, so the HttpException status
            // still reaches the client. ReplicationLogMessage picks the log level from the
            // exception type.
            Logger.Log(new ReplicationLogMessage($"Feed replication connection attempt failed for feed {feed?.FeedName ?? "<null>"}: {ex.Message}", feed, ex));
            throw;
        }

        // Reached only when the dispatch finishes without throwing or returning early. The status
        // probe and the 304 path do not get here.
        Logger.Log(new ReplicationLogMessage($"Feed replication connection attempt succeeded for feed {feed.FeedName}.", feed));

        // Records one row per client for this feed, with the client's identity headers, whether an
        // exception happened and its message, and an optional event text. The task from the
        // database call is returned to the caller and awaited there. Text fields go through
        // Truncate, so each value is at most 50 characters.
        Task TryLogConnectAttempt(string? eventText = null, Exception? exception = null)
        {
            LastReplicationInformation? info = null;

            // Data about the client's last execution is attached only when that header parses as
            // an integer. The run date falls back to the current UTC time. The last download time
            // is set to now only when the execution state header is exactly "X", and is null
            // otherwise.
            if (AH.ParseInt(context.Request.Headers["X-ProGet-LastExecutionId"]) != null)
            {
                info = new LastReplicationInformation
                {
                    ExecutionId = AH.ParseInt(context.Request.Headers["X-ProGet-LastExecutionId"])!.Value,
                    ExecutionState = context.Request.Headers["X-ProGet-LastExecutionState"],
                    ExecutionStatus = context.Request.Headers["X-ProGet-LastExecutionStatus"],
                    ExecutionRunDateTicks = (AH.ParseDate(context.Request.Headers["X-ProGet-LastExecutionRunDate"])?.ToUniversalTime() ?? DateTime.UtcNow).Ticks,
                    LastDownloadDateTicks = (context.Request.Headers["X-ProGet-LastExecutionState"] == "X" ? DateTime.UtcNow : (DateTime?)null)?.Ticks
                };
            }

            // The edge-node and replication-complete flags are true only when their headers parse
            // as true; bool.TryParse ignores case, so "True" also counts. When present, the
            // execution data is stored as persisted-object XML.
            return Data.DB.ReplicationClients_CreateOrUpdateEntryAsync(
                feed.FeedId,
                Truncate(context.Request.GetClientIPAddress()),
                Truncate(AH.NullIf(context.Request.Headers["X-ProGet-InstanceName"], string.Empty)),
                Truncate(AH.NullIf(context.Request.UserAgent, string.Empty)),
                Boolean.TryParse(context.Request.Headers["X-ProGet-EdgeNode"], out bool isEdge) && isEdge,
                Truncate(AH.NullIf(context.Request.Headers["X-ProGet-InstanceCategory"], string.Empty)),
                Truncate(AH.NullIf(context.Request.Headers["X-ProGet-InstanceSubcategory"], string.Empty)),
                exception != null,
                exception?.Message,
                AH.NullIf(eventText, string.Empty),
                AH.NullIf(context.Request.Headers["X-ProGet-ExecutionLogUrl"], string.Empty),
                Boolean.TryParse(context.Request.Headers["X-ProGet-ReplicationComplete"], out bool isComplete) && isComplete,
                info == null ? null : Persistence.SerializeToPersistedObjectXml(info)
            );
        }
    }

    /// <summary>
    /// Looks up the item by path, honouring the feed's case-insensitive mode; a missing or deleted
    /// item gives 404. Created and modified are written as tick counts, the form
    /// HandlePutAssetMetadataAsync reads back as UTC. Directories get only name, dates and the
    /// directory flag. Files also get size, content type, download data, any stored hashes as
    /// base64, and user metadata keyed by entry name.
    /// </summary>
    private static async Task HandleGetAssetMetadataAsync(TextWriter output, AssetFeed feed, string path, bool includeContent)
    {
        var (assetItem, userMetadata, _, _) = (await Data.DB.Assets_GetItemFromPathAsync(feed.FeedId, path, includeExtraData: false, matchCaseInsensitive: feed.CaseInsensitiveMode)).GetAssetItemFromXml();
        if (assetItem is null or { Deleted_Date: not null })
            throw new HttpException(404, "Asset not found.");

        // Disposing this writer at the end of the method also closes the output, because
        // Newtonsoft's CloseOutput defaults to true. WriteAssetFeedState sets it to false instead.
        using var writer = new JsonTextWriter(output);

        writer.WriteStartObject();

        writer.WriteProperty("name", assetItem.AssetItem_Name);
        writer.WriteProperty("created", assetItem.Created_Date.Ticks);
        writer.WriteProperty("modified", assetItem.Modified_Date?.Ticks);
        writer.WriteProperty("directory", assetItem.Directory_Indicator);
        if (!assetItem.Directory_Indicator)
        {
            writer.WriteProperty("size", assetItem.AssetItem_Size);
            writer.WriteProperty("contentType", assetItem.ContentType_Text);
            writer.WriteProperty("downloads", assetItem.Download_Count);
            writer.WriteProperty("lastDownloaded", assetItem.LastDownloaded_Date);

            if (assetItem.SHA1Hash_Bytes != null)
                writer.WriteProperty("sha1", Convert.ToBase64String(assetItem.SHA1Hash_Bytes));

            if (assetItem.MD5Hash_Bytes != null)
                writer.WriteProperty("md5", Convert.ToBase64String(assetItem.MD5Hash_Bytes));

            if (assetItem.SHA256Hash_Bytes != null)
                writer.WriteProperty("sha256", Convert.ToBase64String(assetItem.SHA256Hash_Bytes));

            if (assetItem.SHA512Hash_Bytes != null)
                writer.WriteProperty("sha512", Convert.ToBase64String(assetItem.SHA512Hash_Bytes));

            if (userMetadata.Count > 0)
            {
                writer.WritePropertyName("userMetadata");
                writer.WriteStartObject();
                foreach (var entry in userMetadata)
                {
                    writer.WritePropertyName(entry.Key_Name);

                    writer.WriteStartObject();
                    writer.WriteProperty("value", entry.Value_Text);
                    writer.WriteProperty("includeInResponseHeader", entry.IncludeInResponseHeader_Boolean);
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
            }

            // The stored size decides whether content is embedded. For example, with
            // includeContent=true a 24,576-byte file is embedded and a 24,577-byte file is not.
            // The bytes are read from the feed's file system at the same path.
            if (includeContent && assetItem.AssetItem_Size <= MaxInlineSize)
            {
                using var stream = await feed.FileSystem.OpenReadAsync(path);
                using var buffer = new MemoryStream();

                await stream.CopyToAsync(buffer);
                writer.WriteProperty("content", Convert.ToBase64String(buffer.ToArray()));
            }
        }

        writer.WriteEndObject();
    }
    /// <summary>
    /// Applies metadata in the shape HandleGetAssetMetadataAsync writes. userMetadata stays null
    /// when the property is missing or not an object; an empty object gives an empty list instead.
    /// Entries whose value is not an object are skipped. A missing "value" becomes null, and a
    /// missing "includeInResponseHeader" becomes false.
    /// </summary>
    private static async Task HandlePutAssetMetadataAsync(TextReader input, AssetFeed feed, string path)
    {
        using var reader = new JsonTextReader(input);
        var jsonDocument = JObject.Load(reader);
        List<AssetItemMetadataEntry>? userMetadata = null;
        if (jsonDocument.Property("userMetadata")?.Value is JObject userMetadataObject)
        {
            userMetadata = [];
            foreach (var prop in userMetadataObject.Properties())
            {
                if (prop.Value is JObject jo)
                {
                    string key = prop.Name;
                    string? val = (string?)jo.Property("value");
                    bool inc = (bool?)jo.Property("includeInResponseHeader") ?? false;

                    userMetadata.Add(
                        new AssetItemMetadataEntry
                        {
                            Key_Name = key,
                            Value_Text = val,
                            IncludeInResponseHeader_Boolean = inc
                        }
                    );
                }
            }
        }

        // The created, modified and directory properties are required by this code; the tick
        // counts become UTC dates.
        var created = new DateTime((long)jsonDocument.Property("created")!, DateTimeKind.Utc);
        var modified = new DateTime((long)jsonDocument.Property("modified")!, DateTimeKind.Utc);

        if ((bool)jsonDocument.Property("directory")!)
        {
            await feed.CreateDirectoryAsync(path, created, modified, userMetadata);
        }
        else
        {
            // Any content property, even an empty string, writes the file from a stream, and an
            // empty string gives a zero-length file. With no content property, the file call gets
            // a null stream along with the content type, dates and metadata.
            var contentBase64 = (string?)jsonDocument.Property("content");
            if (contentBase64 != null)
            {
                var content = contentBase64.Length > 0 ? Convert.FromBase64String(contentBase64) : [];
                using (MemoryStream content1 = new(content, false))
                {
                    await feed.CreateFileAsync(
                        path,
                        true,
                        content1,
                        (string?)jsonDocument.Property("contentType")!,
                        modified,
                        created,
                        userMetadata
                    );
                }
            }
            else
            {
                await feed.CreateFileAsync(
                    path,
                    true,
                    (Stream?)null,
                    (string?)jsonDocument.Property("contentType")!,
                    modified,
                    created,
                    userMetadata
                );
            }
        }
    }

    /// <summary>
    /// Acts only when the item exists and is not already marked deleted. Directories are removed
    /// recursively. A missing or already-deleted path does nothing, so repeating a delete still
    /// succeeds.
    /// </summary>
    private static async Task HandleDeleteAssetAsync(AssetFeed feed, string path)
    {
        if (await feed.GetItemAsync(path).ConfigureAwait(false) is { Deleted: null } item)
        {
            if (item.IsDirectory)
                await feed.DeleteDirectoryAsync(path, recursive: true).ConfigureAwait(false);
            else
                await feed.DeleteFileAsync(path).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ranges are honoured only on seekable streams and are reported with 206 and a custom
    /// content-range header. With length 1000, "bytes=0-499" copies 500 bytes with "bytes
    /// 0-499/1000"; "bytes=500-" seeks to 500 and copies the rest as "bytes 500-999/1000". Without
    /// a matching header the whole stream is copied with the default status.
    /// </summary>
    private static async Task HandlePossiblyChunkedGetRequestAsync(AhHttpContext context, Stream source)
    {
        if (source.CanSeek)
        {
            var m = RequestRangeRegex.Match(context.Request.Headers["X-ProGet-Range"] ?? string.Empty);
            if (m.Success)
            {
                if (!long.TryParse(m.Groups[1].Value, out var begin) || begin < 0)
                    throw new HttpException(416, "Invalid Range header.");

                long? end = null;
                if (!string.IsNullOrWhiteSpace(m.Groups[2].Value))
                {
                    if (!long.TryParse(m.Groups[2].Value, out var tmpEnd) || tmpEnd < begin || tmpEnd >= source.Length)
                    {
                        // An end beyond the stream is accepted only for a range starting at 0 on a
                        // non-empty stream, and is clamped to the last byte. "bytes=0-5000" on
                        // 1000 bytes becomes 0-999, while "bytes=10-5000" gives 416.
                        if (begin == 0 && source.Length != 0 && tmpEnd >= source.Length)
                        {
                            tmpEnd = source.Length - 1;
                        }
                        else
                        {
                            throw new HttpException(416, "Invalid Range header.");
                        }
                    }

                    end = tmpEnd;
                }

                context.Response.StatusCode = 206;
                context.Response.AppendHeader(
                    "X-ProGet-Content-Range",
                    $"bytes {begin}-{end ?? source.Length - 1}/{source.Length}"
                );

                source.Position = begin;

                if (end != null && end.Value > begin)
                {
                    await CopyPartAsync(source, context.Response.OutputStream, end.Value - begin + 1);
                    return;
                }
            }
        }

        await source.CopyToAsync(context.Response.OutputStream);
    }

    /// <summary>
    /// Three modes exist. A "bytes=B-E" header appends the body to the temp file for the request
    /// id. The value "complete" installs that file. No range header installs straight from the
    /// request body. A range needs both ends and a request id. Any failure deletes the temp file,
    /// so a rejected or failed part discards the whole upload.
    /// </summary>
    private static async Task HandlePossiblyChunkedPutRequestAsync(AhHttpContext context, Func<Stream, Task> installAsync)
    {
        var id = context.Request.Headers["X-ProGet-Sync-RequestId"];
        try
        {
            var m = RequestRangeRegex.Match(context.Request.Headers["X-ProGet-Range"] ?? string.Empty);
            if (m.Success)
            {
                if (!long.TryParse(m.Groups[1].Value, out var begin) || begin < 0)
                    throw new HttpException(416, "Invalid Range header.");

                if (!long.TryParse(m.Groups[2].Value, out var end) || end < begin)
                    throw new HttpException(416, "Invalid Range header.");

                if (string.IsNullOrWhiteSpace(id))
                    throw new HttpException(400, "Missing X-ProGet-Sync-RequestId header.");

                using (var partStream = OpenNextPart(id))
                {
                    // A file opened in Append mode is positioned at its current length, so B must
                    // equal the bytes already received. For example, after a first part
                    // "bytes=0-1048575", the next part must start at 1048576.
                    if (partStream.Position != begin)
                        throw new HttpException(400, "Unexpected part; parts must be uploaded in order.");

                    using (var inputStream = context.Request.GetBufferlessInputStream())
                    {
                        await inputStream.CopyToAsync(partStream);
                    }
                }
            }
            else if (context.Request.Headers["X-ProGet-Range"] == "complete")
            {
                if (string.IsNullOrWhiteSpace(id))
                    throw new HttpException(400, "Missing X-ProGet-Sync-RequestId header.");

                using var inputStream = OpenCompleteUpload(id);
                await installAsync(inputStream);

            }
            else
            {
                using var inputStream = await WUtil.GetUnlimitedInputStreamAsync(context.Request);
                await installAsync(inputStream);
            }
        }
        catch
        {
            DeleteTempUpload(id);
            throw;
        }
    }

    /// <summary>
    /// Creates the .temp folder under the packages root if needed. Path.GetFileName keeps only the
    /// last segment of the id, so the file is placed directly in that folder. Append mode creates
    /// the file or opens it at its end. FileShare.None stops a second request for the same id from
    /// opening it while this one writes.
    /// </summary>
    private static FileStream OpenNextPart(string id)
    {
        var dir = Path.Combine(ProGetConfig.Storage.PackagesRootPath, ".temp");
        Directory.CreateDirectory(dir);

        var filePath = Path.Combine(dir, Path.GetFileName(id) + ".syncTemp");
        const int defaultBufferSize = 4096;
        return new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.None, defaultBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
    }

    /// <summary>
    /// Opens without creating anything, so completing an id that never uploaded a part throws. This
    /// goes through the caller's catch. DeleteOnClose removes the assembled file once the install
    /// stream is disposed, whether the install succeeded or failed.
    /// </summary>
    private static FileStream OpenCompleteUpload(string id)
    {
        var dir = Path.Combine(ProGetConfig.Storage.PackagesRootPath, ".temp");

        var filePath = Path.Combine(dir, Path.GetFileName(id) + ".syncTemp");
        const int defaultBufferSize = 4096;
        return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None, defaultBufferSize, FileOptions.DeleteOnClose | FileOptions.SequentialScan | FileOptions.Asynchronous);
    }
    /// <summary>
    /// Clears out the temp file on a best-effort basis. Errors are swallowed so the caller's
    /// rethrow carries the original exception.
    /// </summary>
    private static void DeleteTempUpload(string id)
    {
        try
        {
            var dir = Path.Combine(ProGetConfig.Storage.PackagesRootPath, ".temp");
            var filePath = Path.Combine(dir, Path.GetFileName(id) + ".syncTemp");
            File.Delete(filePath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies at most bytesToCopy bytes. Each read asks for the smaller of 65,536 and the bytes
    /// still needed, so it never reads past the range. For example, 100,000 bytes are read as
    /// 65,536 then 34,464; the next read asks for 0 bytes, returns 0 and ends the loop. The loop
    /// also stops early if the source runs out.
    /// </summary>
    private static async ValueTask<long> CopyPartAsync(Stream source, Stream destination, long bytesToCopy)
    {
        var buffer = new byte[65536];

        long totalBytesCopied = 0;
        var bytesRead = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, bytesToCopy - totalBytesCopied)));
        while (bytesRead > 0 && totalBytesCopied < bytesToCopy)
        {
            await destination.WriteAsync(buffer.AsMemory(0, bytesRead));
            totalBytesCopied += bytesRead;

            bytesRead = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, bytesToCopy - totalBytesCopied)));
        }

        return totalBytesCopied;
    }

    /// <summary>
    /// Writes {"all":[...],"deleted":[...]} with one object per package and its versions.
    /// MetadataWriter merges only consecutive rows with the same group and name, so rows for a
    /// package that are not adjacent become separate objects. Deleted entries carry no hash. Each
    /// MetadataWriter is disposed before its array ends, which closes the last open package.
    /// </summary>
    private static async Task WriteMetadata(TextWriter output, Feeds.Feed feed, FeedSyncContext feedSyncContext)
    {
        using var db = new Context();
        using var writer = new JsonTextWriter(output);

        writer.WriteStartObject();
        writer.WritePropertyName("all");
        writer.WriteStartArray();

        var replicationFeed = (IPackageReplicationFeed)feed;
        using (var metaWriter = new MetadataWriter(writer))
        {
            await foreach (var pkg in replicationFeed.GetPackagesAsync(feedSyncContext))
            {
                metaWriter.BeginPackage(pkg.Group_Name, pkg.Package_Name);
                metaWriter.WriteVersion(pkg.Version_Text, pkg.File_Type, pkg.Package_Hash, pkg.Updated_Date);
            }
        }

        writer.WriteEndArray();
        writer.WritePropertyName("deleted");
        writer.WriteStartArray();

        using (var metaWriter = new MetadataWriter(writer))
        {
            await foreach (var pkg in replicationFeed.GetPackageDeletesAsync(feedSyncContext))
            {
                metaWriter.BeginPackage(pkg.Group_Name, pkg.Package_Name);
                metaWriter.WriteVersion(pkg.Version_Text, pkg.File_Type, null, pkg.Updated_Date);
            }
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Loads every item of the feed and groups them by parent id, with root items under -1. It then
    /// writes nested arrays recursively. Each item has "n", then "d" if deleted or else "m" (a null
    /// modified date becomes DateTime.MinValue). Live files add an "h" SHA-1 hash, and directories
    /// add "c" with their children. For example, folder "a" containing "b.txt" gives
    /// {"n":"a","m":...,"c":[{"n":"b.txt","m":...,"h":...}]}.
    /// </summary>
    private static void WriteAssetFeedState(TextWriter output, Feeds.Feed feed)
    {
        var everythingByFolder = Data.DB.Context.Default.Assets_GetItems(feed.FeedId, null, true, true)
            .ToLookup(a => a.Parent_AssetItem_Id ?? -1);

        // CloseOutput is false, so the caller's StreamWriter stays open and its own using flushes
        // it.
        using var writer = new JsonTextWriter(output) { CloseOutput = false };
        writer.WriteStartObject();
        writer.WritePropertyName("all");
        write(everythingByFolder[-1]);
        writer.WriteEndObject();

        void write(IEnumerable<Data.Tables.AssetItems_Extended> items)
        {
            writer.WriteStartArray();
            foreach (var item in items)
            {
                writer.WriteStartObject();
                writer.WriteProperty("n", item.AssetItem_Name);
                if (item.Deleted_Date != null)
                {
                    writer.WritePropertyName("d");
                    writer.WriteValue(DateTime.SpecifyKind(item.Deleted_Date.Value, DateTimeKind.Utc).ToString("o"));
                }
                else
                {
                    writer.WritePropertyName("m");
                    writer.WriteValue(DateTime.SpecifyKind(item.Modified_Date.GetValueOrDefault(), DateTimeKind.Utc).ToString("o"));
                }

                if (!item.Directory_Indicator)
                {
                    if (!item.Deleted_Date.HasValue)
                        writer.WriteProperty("h", Convert.ToBase64String(item.SHA1Hash_Bytes));
                }
                else
                {
                    writer.WritePropertyName("c");
                    write(everythingByFolder[item.AssetItem_Id]);
                }

                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Writes the Docker state as six arrays straight to the raw stream. The finally block disposes
    /// the writer, which flushes what was written.
    /// </summary>
    private static void WriteDockerFeedState(Stream output, Feeds.Feed feed)
    {
        using var db = new Context();

        Utf8JsonWriter writer = new(output);
        try
        {
            // Deleted entries are grouped by their file type bytes. Looking up a type with no
            // entries gives an empty sequence, so the matching array is written empty.
            var deletes = db.Packages_GetDeletedPackages(feed.FeedId).ToLookup(p => p.File_Type!, new ByteArrayComparer());
            writer.WriteStartObject();

            writer.WritePropertyName(ImageDeletes);
            writer.WriteStartArray();
            foreach (var deleteInfo in deletes["image"u8.ToArray()])
            {
                writer.WriteStartObject();
                // The group name is written only when non-empty; repo deletes never carry it.
                if (deleteInfo.Group_Name?.Length > 0)
                    writer.WriteString(R, deleteInfo.Group_Name);

                writer.WriteString(D, deleteInfo.Package_Name);
                writer.WriteString(M, deleteInfo.DeletedOn_Date);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WritePropertyName(RepoDeletes);
            writer.WriteStartArray();
            foreach (var deleteInfo in deletes["repo"u8.ToArray()])
            {
                writer.WriteStartObject();
                writer.WriteString(N, deleteInfo.Package_Name);
                writer.WriteString(M, deleteInfo.DeletedOn_Date);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WritePropertyName(TagDeletes);
            writer.WriteStartArray();
            foreach (var deleteInfo in deletes["tag"u8.ToArray()])
            {
                writer.WriteStartObject();

                if (deleteInfo.Group_Name?.Length > 0)
                    writer.WriteString(R, deleteInfo.Group_Name);

                writer.WriteString(N, deleteInfo.Package_Name);
                writer.WriteString(M, deleteInfo.DeletedOn_Date);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            // Repositories and images are indexed by id so that images can name their repository
            // and tags can find both.
            var (repositories, images, tags, _) = db.DockerImages_GetFeedSyncData(feed.FeedId);
            var repoById = repositories.ToSortedList(r => r.DockerRepository_Id);
            var imageById = images.ToSortedList(i => i.DockerImage_Id);

            writer.WritePropertyName(Images);
            writer.WriteStartArray();
            foreach (var image in images)
            {
                writer.WriteStartObject();
                writer.WriteString(D, image.Image_Digest);
                writer.WriteString(R, repoById[image.DockerRepository_Id].Repository_Name);

                writer.WriteString(M, image.Published_Date);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WritePropertyName(Repos);
            writer.WriteStartArray();
            foreach (var repo in repositories)
            {
                writer.WriteStartObject();
                writer.WriteString(R, repo.Repository_Name);
                writer.WritePropertyName(M);
                // The modified property is always present for a repository, written as null when
                // there is no date.
                if (repo.Modified_Date != null)
                    writer.WriteStringValue(repo.Modified_Date.Value);
                else
                    writer.WriteNullValue();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WritePropertyName(Tags);
            writer.WriteStartArray();
            foreach (var tag in tags)
            {
                // A tag is written only when both its image and that image's repository were
                // found; otherwise it is left out. Its created date is omitted when null.
                if (imageById.TryGetValue(tag.DockerImage_Id, out var image) && repoById.TryGetValue(image.DockerRepository_Id, out var repository))
                {
                    writer.WriteStartObject();
                    writer.WriteString(N, tag.Tag_Name);
                    writer.WriteString(R, repository.Repository_Name);
                    writer.WriteString(D, image.Image_Digest);

                    if (tag.Created_Date != null)
                        writer.WriteString(M, (DateTime)tag.Created_Date);
                    writer.WriteEndObject();
                }
            }
            writer.WriteEndArray();

            writer.WriteEndObject();
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// Gates the HTTP method before dispatching. GET needs PushContent; POST, PATCH and PUT need
    /// PullContent; DELETE needs PullDeletes; any other method gives 405. Only the blob handler
    /// accepts PATCH, so the other handlers still answer 405 to it after this gate.
    /// </summary>
    private static async Task HandleDockerRequestAsync(AhHttpContext context, DockerFeed feed, string itemType, ReplicationConfiguration config)
    {
        switch (context.Request.HttpMethod)
        {
            case "GET":
                if (!config.PushContent)
                    throw new HttpException(403, "This replication endpoint does not support pushing content.");
                break;
            case "POST":
            case "PATCH":
            case "PUT":
                if (!config.PullContent)
                    throw new HttpException(403, "This replication endpoint does not support pulling content.");
                break;
            case "DELETE":
                if (!config.PullDeletes)
                    throw new HttpException(403, "This replication endpoint does not support deleting content.");
                break;
            default:
                throw new HttpException(405, "Method not supported.");
        }

        if (itemType == "docker-blob")
        {
            await HandleDockerBlobRequestAsync(context, feed);
        }
        else if (itemType == "docker-image")
        {
            await HandleDockerImageRequestAsync(context, feed);
        }
        else if (itemType == "docker-tag")
        {
            await HandleDockerTagRequestAsync(context, feed);
        }
        else if (itemType == "docker-repo")
        {
            await HandleDockerRepoRequestAsync(context, feed);
        }
        else
        {
            throw new HttpException(404, "Endpoint is not defined.");
        }
    }

    /// <summary>
    /// The name is required and the repository is looked up for every method. GET gives 404 when it
    /// is missing. POST writes the body's fields and passes the existing id, or null when there is
    /// none. DELETE does nothing when the repository is missing.
    /// </summary>
    private static async Task HandleDockerRepoRequestAsync(AhHttpContext context, DockerFeed feed)
    {
        var repo = context.Request.QueryString.GetRequired("name");
        var repository = await Data.DB.DockerImages_GetRepositoryByNameAsync(feed.FeedId, repo);
        if (context.Request.HttpMethod == "GET")
        {
            if (repository == null)
                throw new HttpException(404, "Repository \"" + repo + "\" not found.");

            context.Response.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(
                context.Response.OutputStream,
                new JsonDockerRepo(repository),
                DockerJsonContext.Default.JsonDockerRepo,
                context.CancellationToken
            );
        }
        else if (context.Request.HttpMethod == "POST")
        {
            var input = await JsonSerializer.DeserializeAsync(
                context.Request.InputStream,
                DockerJsonContext.Default.JsonDockerRepo,
                context.CancellationToken
            );

            // The body must deserialize to a repository object; its own name, not the query value,
            // is used for the write.
            await Data.DB.DockerImages_CreateOrUpdateRepositoryAsync(feed.FeedId, input!.Name, input.IconUrl, input.ShortDescription, input.FullDescription, input.Modified, repository?.DockerRepository_Id);
        }
        else if (context.Request.HttpMethod == "DELETE")
        {
            if (repository != null)
                await feed.DeleteRepositoryAsync(repository);
        }
        else
        {
            throw new HttpException(405, "Method not supported.");
        }
    }

    /// <summary>
    /// GET and DELETE take the repository and tag from the query. POST takes an array of tags and
    /// creates or updates each one in turn, each with its own repository, digest, comments and
    /// created date.
    /// </summary>
    private static async Task HandleDockerTagRequestAsync(AhHttpContext context, DockerFeed feed)
    {
        if (context.Request.HttpMethod == "GET")
        {
            var repo = context.Request.QueryString.GetRequired("repo");
            var tag = context.Request.QueryString.GetRequired("tag");

            if (await Data.DB.DockerImages_GetTagAsync(feed.FeedId, repo, tag) is not { } tagEntry)
                throw new HttpException(404, "Docker tag \"" + tag + "\" not found.");

            context.Response.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(
                context.Response.OutputStream,
                new JsonDockerTag(tagEntry),
                DockerJsonContext.Default.JsonDockerTag,
                context.CancellationToken
            );
        }
        else if (context.Request.HttpMethod == "POST")
        {
            var input = await JsonSerializer.DeserializeAsync(
                context.Request.InputStream,
                DockerJsonContext.Default.IEnumerableJsonDockerTag,
                context.CancellationToken
            );

            foreach (var tag in input!)
            {
                await Data.DB.DockerImages_CreateOrUpdateTagAsync(feed.FeedId, tag.Repo!, tag.Name!, tag.Digest!, tag.Comments!, tag.Created);
            }
        }
        else if (context.Request.HttpMethod == "DELETE")
        {
            var repo = context.Request.QueryString.GetRequired("repo");
            var tag = context.Request.QueryString.GetRequired("tag");

            await feed.DeleteTagAsync(repo, tag);
        }
        else
        {
            throw new HttpException(405, "Method not supported.");
        }
    }

    /// <summary>
    /// A digest that parses and a repository are required for every method, even though POST uses
    /// the repository and digest from the body. For a new image, the manifest's blobs must already
    /// exist or the request fails with 400 listing them, so blobs have to be replicated first. An
    /// existing image only has its canonical tag and published date updated, each only where it
    /// differs.
    /// </summary>
    private static async Task HandleDockerImageRequestAsync(AhHttpContext context, DockerFeed feed)
    {
        var digestText = context.Request.QueryString.GetRequired("digest");
        if (DockerDigest.TryParse(digestText) is not { } digest)
            throw new HttpException(400, "Invalid value for \"digest\" argument.");

        var repo = context.Request.QueryString.GetRequired("repo");

        if (context.Request.HttpMethod == "GET")
        {
            if (await Data.DB.DockerImages_GetImageAsync(feed.FeedId, repo, digest.ToString()) is not { } image)
                throw new HttpException(404, $"Docker image digest={digest} not found.");

            context.Response.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(
                context.Response.OutputStream,
                new JsonDockerImage(image),
                DockerJsonContext.Default.JsonDockerImage,
                context.CancellationToken
            );
        }
        else if (context.Request.HttpMethod == "POST")
        {
            var input = await JsonSerializer.DeserializeAsync(
                context.Request.InputStream,
                DockerJsonContext.Default.JsonDockerImage,
                context.CancellationToken
            );

            var image = await Data.DB.DockerImages_GetImageAsync(feed.FeedId, input!.Repo, input.Digest!);
            if (image == null)
            {
                var manifest = new DockerManifest(input.Manifest);
                var missingBlobs = await feed.GetMissingBlobsAsync(manifest);
                if (missingBlobs.Count > 0)
                    throw new HttpException(400, "Missing blobs for image " + input.Digest + ": " + string.Join(", ", missingBlobs));

                await feed.CreateManifestAsync(manifest, input.Repo, null, false, null, input.Published, input.CanonicalTag, DockerDigest.Parse(input.Digest));
            }
            else
            {
                if (image.Canonical_Tag_Name != input.CanonicalTag)
                {
                    await Data.DB.DockerImages_SetCanonicalTagAsync(image.DockerImage_Id, input.CanonicalTag);
                }
                if (image.Published_Date != input.Published)
                {
                    await Data.DB.DockerImages_SetPublishedDateAsync(feed.FeedId, input.Repo, input.Digest!, input.Published);
                }
            }
        }
        else if (context.Request.HttpMethod == "DELETE")
        {
            await feed.DeleteImageAsync(repo, digest);
        }
        else
        {
            throw new HttpException(405, "Method not supported.");
        }
    }

    /// <summary>
    /// The digest must parse for every method. GET streams the blob with range support. POST
    /// answers 200 and stops when the blob already exists; otherwise it starts an upload and
    /// returns 201 with its id in the Docker-Upload-UUID header. PATCH appends a chunk to that
    /// upload. PUT appends the last chunk, then verifies it against the digest and installs it.
    /// </summary>
    private static async Task HandleDockerBlobRequestAsync(AhHttpContext context, DockerFeed feed)
    {
        var digestText = context.Request.QueryString.GetRequired("digest");
        if (DockerDigest.TryParse(digestText) is not { } digest)
            throw new HttpException(400, "Invalid value for \"digest\" argument.");

        switch (context.Request.HttpMethod)
        {
            case "GET":
                context.Response.ContentType = "application/octet-stream";
                using (var source = await feed.OpenBlobAsync(digest))
                {
                    await HandlePossiblyChunkedGetRequestAsync(context, source);
                }
                break;

            case "POST":
                if (await feed.HasBlobAsync(digest))
                {
                    context.Response.StatusCode = 200;
                    return;
                }

                var id = await feed.CreateUploadAsync(context.Request.InputStream);
                context.Response.StatusCode = 201;
                context.Response.AppendHeader("Docker-Upload-UUID", id);
                break;

            case "PATCH":
                await feed.WriteBlobChunkAsync(context.Request.Headers.GetRequired("Docker-Upload-UUID"), context.Request.GetBufferlessInputStream());
                break;

            case "PUT":
                var uploadId = context.Request.Headers.GetRequired("Docker-Upload-UUID");
                await feed.WriteBlobChunkAsync(uploadId, context.Request.GetBufferlessInputStream());
                await feed.VerifyAndInstallBlobUpload(uploadId, digest, context.Request.ContentType);
                break;
            default:
                throw new HttpException(405, "Method not supported.");
        }
    }

    /// <summary>
    /// Keeps at most 50 characters, so a 60-character value becomes its first 50; null passes
    /// through unchanged.
    /// </summary>
    internal static string? Truncate(string? s)
    {
        if (s?.Length > 50) return s[..50];
        return s;
    }

    /// <summary>
    /// Streams package entries into an open JSON array. The current group and name mark which
    /// package object is still open.
    /// </summary>
    private sealed class MetadataWriter(JsonTextWriter writer) : IDisposable
    {
        private string? group;
        private string? name;

        /// <summary>
        /// A row whose group and name match the open package, ignoring case, only adds a version.
        /// Otherwise the open package is closed and {"g":...,"n":...,"v":[ is started, with "g"
        /// left out when the group is empty.
        /// </summary>
        public void BeginPackage(string group, string name)
        {
            if (string.Equals(this.name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(this.group, group, StringComparison.OrdinalIgnoreCase))
                return;

            EndPackage();
            this.group = group;
            this.name = name;

            writer.WriteStartObject();
            if (!string.IsNullOrEmpty(group))
            {
                writer.WritePropertyName("g");
                writer.WriteValue(group);
            }

            writer.WritePropertyName("n");
            writer.WriteValue(name);
            writer.WritePropertyName("v");
            writer.WriteStartArray();
        }

        /// <summary>
        /// Must follow BeginPackage, because it writes into the open "v" array. The n, f, h and d
        /// properties are each written only when present. The hash is written as uppercase hex, so
        /// bytes 0x1F, 0xA0 become "1FA0". The date is marked UTC and written in round-trip format.
        /// </summary>
        public void WriteVersion(string versionNumber, string? fileType = null, byte[]? hash = null, DateTime? updated = null)
        {
            writer.WriteStartObject();
            if (!string.IsNullOrEmpty(versionNumber))
            {
                writer.WritePropertyName("n");
                writer.WriteValue(versionNumber);
            }

            if (!string.IsNullOrEmpty(fileType))
            {
                writer.WritePropertyName("f");
                writer.WriteValue(fileType);
            }

            if (hash != null && hash.Length > 0)
            {
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    sb.Append(FormatHex(b >> 4));
                    sb.Append(FormatHex(b & 0xf));
                }
                writer.WritePropertyName("h");
                writer.WriteValue(sb.ToString());
            }

            if (updated != null)
            {
                writer.WritePropertyName("d");
                writer.WriteValue(DateTime.SpecifyKind(updated.Value, DateTimeKind.Utc).ToString("o"));
            }

            writer.WriteEndObject();
        }

        public void Dispose() => EndPackage();

        /// <summary>
        /// A null name means nothing is open, so calling this twice, or disposing with no packages,
        /// writes nothing. Resetting the fields makes the next BeginPackage always open a new
        /// object.
        /// </summary>
        private void EndPackage()
        {
            if (name != null)
            {
                writer.WriteEndArray();
                writer.WriteEndObject();
                group = null;
                name = null;
            }
        }

        /// <summary>
        /// Turns a nibble from 0 to 15 into an uppercase hex digit; for example, 11 gives 'B'.
        /// </summary>
        private static char FormatHex(int n)
        {
            if (n >= 10)
                return (char)('A' + n - 10);
            else
                return (char)('0' + n);
        }
    }

    /// <summary>
    /// Log entry for one replication attempt, tied to the feed id when a feed was found.
    /// </summary>
    private sealed class ReplicationLogMessage(string message, Feeds.Feed? feed, Exception? ex = null) : IMessage, IProGetLogContext
    {
        public string Message { get; } = message;

        public MessageLevel Level
        {
            get
            {
                // An HttpException is logged at Information, any other exception at Error, and
                // success at Debug.
                if (ex != null)
                {
                    if (ex is not HttpException)
                        return MessageLevel.Error;

                    return MessageLevel.Information;
                }
                return MessageLevel.Debug;
            }
        }

        public string Category => "Feed Replication";
        /// <summary>
        /// The request data is read from AhHttpContext.Current when Details is read, not when the
        /// message is created.
        /// </summary>
        public string? Details
        {
            get
            {
                var sb = new StringBuilder();

                if (ex != null)
                {
                    sb.AppendLine("Stack trace:");
                    sb.AppendLine(ex.ToString());
                }

                sb.AppendLine("Request details:");
                sb.AppendLine("IP address: " + Web.AhHttpContext.Current.Request.GetClientIPAddress());
                sb.AppendLine("User agent: " + Web.AhHttpContext.Current.Request.UserAgent);
                sb.AppendLine("Headers:");
                sb.AppendLine($"X-ProGet-ClientSyncMode: {Web.AhHttpContext.Current.Request.Headers["X-ProGet-ClientSyncMode"]}");

                return sb.ToString();
            }
        }
        public object ContextData => this;
        public int? FeedId => feed?.FeedId;
        public int? ConnectorId => null;
    }

    /// <summary>
    /// Gives the byte-array keys of the deletes lookup in WriteDockerFeedState the equality of
    /// AH.Equals and AH.GetHashCode. The keys looked up there are new arrays built from UTF-8
    /// literals each time, so they match only under an equality that does not compare references.
    /// </summary>
    private sealed class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[]? x, byte[]? y)
        {
            return Privobex.AH.Equals(x, y);
        }

        public int GetHashCode([DisallowNull] byte[] obj)
        {
            return Privobex.AH.GetHashCode(obj);
        }
    }
}

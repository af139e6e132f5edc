/*
 * Serves the server side of feed replication over HTTP. A remote instance calls
 * /api/feed-replication/{feed}/{endpoint} with a sync token, and ProcessRequestInternalAsync
 * resolves the feed, picks the matching incoming replication, checks the token or the API key's
 * permissions and the remote version, then dispatches on the endpoint segment. The state endpoint
 * writes a JSON snapshot of the whole feed in one of three shapes: an asset tree, Docker
 * repositories, images and tags, or package versions grouped by MetadataWriter. The asset, package
 * and Docker endpoints then move single items, each gated by the replication's PushContent,
 * PullContent and PullDeletes flags. Large transfers may be split: GETs honour X-ProGet-Range on
 * seekable streams, and PUTs append ordered parts to a temp file under the packages root until a
 * "complete" request installs it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.IO;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Docker.Replication;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using static Privobex.Serialization.Persistence;
using Privobex.Web;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.FeedSync;

/// <summary>
/// Requests under this prefix reach ProcessRequestInternalAsync, which reparses the path itself
/// into the feed name and endpoint segments.
/// </summary>
[RegexUrl("/api/feed-replication/", "(?>[^/]+/.*)")]
internal sealed class FeedSyncHandler : ApiHandlerBase
{
    /// <summary>
    /// Largest asset size in bytes (24 KiB) whose content HandleGetAssetMetadataAsync inlines as
    /// base64 when includeContent is set; a larger file gets no "content" key in the metadata
    /// response.
    /// </summary>
    private const int MaxInlineSize = 24576;

    /// <summary>
    /// Writes the asset feed as a nested JSON tree {"all":[...]}. Each entry has "n" (name) and
    /// either "d" (deletion time) or "m" (modification time), both as round-trip UTC strings. Live
    /// files add "h" (base64 SHA-1), and directories add "c" (children) whether or not they are
    /// deleted.
    /// </summary>
    public static void WriteAssetFeedState(TextWriter output, Feed feed)
    {
        // Loads every item of the feed, including deleted ones, in a single call; the tree is then
        // rebuilt in memory from parent ids.
        var everything = DB.Context.Default.Assets_GetItems(feed.FeedId, null, true, true);
        // Groups items by parent folder id so that children can be looked up during recursion.
        // Root items have no parent and are filed under -1, which is why the top-level array reads
        // everythingByFolder[-1]. A missing key yields an empty sequence, so an empty folder
        // writes [].
        var everythingByFolder = everything.ToLookup(a => a.Parent_AssetItem_Id ?? -1);

        // CloseOutput is off, so disposing this writer leaves the caller's TextWriter open for the
        // caller to dispose.
        using var writer = new JsonTextWriter(output) { CloseOutput = false };

        writer.WriteStartObject();
        writer.WritePropertyName("all");
        Write(everythingByFolder[-1]);
        writer.WriteEndObject();

        // Recursive: each directory writes its children's array inside its own object, so nesting
        // depth in the JSON matches folder depth.
        void Write(IEnumerable<AssetItems_Extended> items)
        {
            writer.WriteStartArray();
            foreach (var asset in items)
            {
                writer.WriteStartObject();
                writer.WriteProperty("n", asset.AssetItem_Name);
                // A deleted item carries its deletion time under "d" instead of "m", so a receiver
                // can tell deleted entries from live ones by which key is present.
                if (asset.Deleted_Date != null)
                {
                    writer.WritePropertyName("d");
                    writer.WriteValue(asset.Deleted_Date.GetValueOrDefault().ToUniversalTime().ToString("o"));
                }
                else
                {
                    writer.WritePropertyName("m");
                    writer.WriteValue(asset.Modified_Date.GetValueOrDefault().ToUniversalTime().ToString("o"));
                }

                // Files get a hash only while they are live, and SHA1Hash_Bytes is asserted
                // non-null for them; deleted files carry no hash.
                if (!asset.Directory_Indicator)
                {
                    if (asset.Deleted_Date == null)
                        writer.WriteProperty("h", Convert.ToBase64String(asset.SHA1Hash_Bytes!));
                }
                else
                {
                    writer.WritePropertyName("c");
                    Write(everythingByFolder[asset.AssetItem_Id]);
                }

                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
    }
    /// <summary>
    /// Writes {"all":[...],"deleted":[...]} for package feeds, streaming both lists from the feed's
    /// replication enumerators. Each array holds package objects {"g","n","v":[versions]}. Live
    /// versions carry the package hash and deleted ones never do. The feed is cast to IPackageFeed,
    /// so callers may only pass feeds that implement it, as ProcessRequestInternalAsync does after
    /// its type checks.
    /// </summary>
    public static async Task WriteMetadata(TextWriter output, Feed feed, FeedSyncContext feedSyncContext, CancellationToken cancellationToken)
    {
        using var dbContext = new DB.Context();

        using var writer = new JsonTextWriter(output);

        writer.WriteStartObject();

        writer.WritePropertyName("all");
        writer.WriteStartArray();
        var replicationFeed = (IPackageFeed)feed;
        // The MetadataWriter's Dispose closes the last open package object. The using block
        // therefore has to end before WriteEndArray, or the array would be closed inside an
        // unfinished object.
        using (var metaWriter = new MetadataWriter(writer))
        {
            await foreach (var p in replicationFeed.GetReplicationPackagesAsync(feedSyncContext, cancellationToken))
            {
                // Rows for one package share a single object only when they arrive one after
                // another; see MetadataWriter.BeginPackage.
                metaWriter.BeginPackage(p.Group_Name, p.Package_Name);
                metaWriter.WriteVersion(p.Version_Text, p.File_Type, p.Package_Hash, p.Updated_Date);
            }
        }
        writer.WriteEndArray();

        writer.WritePropertyName("deleted");
        writer.WriteStartArray();
        using (var metaWriter2 = new MetadataWriter(writer))
        {
            await foreach (var p in replicationFeed.GetReplicationPackageDeletesAsync(feedSyncContext, cancellationToken))
            {
                metaWriter2.BeginPackage(p.Group_Name, p.Package_Name);
                // Deleted versions are sent with a null hash, so only their identity, file type
                // and Updated_Date go out.
                metaWriter2.WriteVersion(p.Version_Text, p.File_Type, null, p.Updated_Date);
            }
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
    }
    /// <summary>
    /// Writes the Docker feed state as UTF-8 JSON straight to a byte stream. Three delete lists
    /// (images, repositories, tags) come first, followed by live images, repositories and tags.
    /// Deleted entries come from one deleted-packages query, split by File_Type. Live data comes
    /// from one DockerImages_GetFeedSyncData call. Keys are the short pre-encoded names in
    /// PropertyNames.
    /// </summary>
    public static void WriteDockerFeedState(Stream output, Feed feed)
    {
        using var dbContext = new DB.Context();
        using var writer = new Utf8JsonWriter(output);

        // File_Type is a byte array, and arrays compare by reference by default. ByteArrayComparer
        // makes the lookup match on content, which the later lookups depend on because each one
        // builds a fresh array from a UTF-8 literal. A type with no rows gives an empty sequence
        // and writes [].
        var deletedPackages = dbContext.Packages_GetDeletedPackages(feed.FeedId, null)
            .ToLookup(p => p.File_Type, new ByteArrayComparer());

        writer.WriteStartObject();

        writer.WritePropertyName(PropertyNames.ImageDeletes);
        writer.WriteStartArray();
        foreach (var pkg in deletedPackages["image"u8.ToArray()])
        {
            writer.WriteStartObject();
            // A null or empty repository name leaves out "r" instead of writing an empty string.
            if (pkg.Group_Name is { Length: > 0 })
                writer.WriteString(PropertyNames.R, pkg.Group_Name);
            writer.WriteString(PropertyNames.D, pkg.Package_Name!);
            writer.WriteString(PropertyNames.M, pkg.DeletedOn_Date);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WritePropertyName(PropertyNames.RepoDeletes);
        writer.WriteStartArray();
        foreach (var pkg in deletedPackages["repo"u8.ToArray()])
        {
            writer.WriteStartObject();
            writer.WriteString(PropertyNames.N, pkg.Package_Name!);
            writer.WriteString(PropertyNames.M, pkg.DeletedOn_Date);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WritePropertyName(PropertyNames.TagDeletes);
        writer.WriteStartArray();
        foreach (var pkg in deletedPackages["tag"u8.ToArray()])
        {
            writer.WriteStartObject();
            if (pkg.Group_Name is { Length: > 0 })
                writer.WriteString(PropertyNames.R, pkg.Group_Name);
            writer.WriteString(PropertyNames.N, pkg.Package_Name!);
            writer.WriteString(PropertyNames.M, pkg.DeletedOn_Date);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        var (repositories, images, tags, blobs) = dbContext.DockerImages_GetFeedSyncData(feed.FeedId);
        // These keyed lists let images resolve their repository name, and tags resolve their image
        // and repository, by id without further queries.
        var repositoriesById = repositories.ToSortedList(r => r.DockerRepository_Id);
        var imagesById = images.ToSortedList(i => i.DockerImage_Id);

        writer.WritePropertyName(PropertyNames.Images);
        writer.WriteStartArray();
        foreach (var i in images)
        {
            writer.WriteStartObject();
            writer.WriteString(PropertyNames.D, i.Image_Digest);
            // Assumes each image's repository id is present in repositoriesById from the same
            // result set.
            writer.WriteString(PropertyNames.R, repositoriesById[i.DockerRepository_Id].Repository_Name);
            writer.WriteString(PropertyNames.M, i.Published_Date);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();


        writer.WritePropertyName(PropertyNames.Repos);
        writer.WriteStartArray();
        foreach (var r in repositories)
        {
            writer.WriteStartObject();
            writer.WriteString(PropertyNames.R, r.Repository_Name);
            writer.WritePropertyName(PropertyNames.M);
            // A repository with no modification date writes an explicit JSON null, so "m" is
            // present in every repo entry.
            if (r.Modified_Date != null)
                writer.WriteStringValue(r.Modified_Date.GetValueOrDefault());
            else
                writer.WriteNullValue();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WritePropertyName(PropertyNames.Tags);
        writer.WriteStartArray();
        foreach (var tag in tags)
        {
            // A tag whose image, or whose image's repository, is absent from this snapshot is left
            // out instead of failing the whole state response.
            if (!imagesById.TryGetValue(tag.DockerImage_Id, out var image) || !repositoriesById.TryGetValue(image.DockerRepository_Id, out var repo))
                continue;

            writer.WriteStartObject();
            writer.WriteString(PropertyNames.N, tag.Tag_Name);
            writer.WriteString(PropertyNames.R, repo.Repository_Name);
            writer.WriteString(PropertyNames.D, image.Image_Digest);
            // Unlike repositories, a tag with no creation date leaves out "m" entirely.
            if (tag.Created_Date != null)
                writer.WriteString(PropertyNames.M, tag.Created_Date.GetValueOrDefault());

            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
    }

    /// <summary>
    /// UTF-8 literal exposed as a span over static data. It is written as the whole body when the
    /// request names only the feed.
    /// </summary>
    private static ReadOnlySpan<byte> StatusResponse => "{\"status\":\"available\"}"u8;

    /// <summary>
    /// Returns false; failures are logged instead by the outer catch in ProcessRequestInternalAsync
    /// as ReplicationLogMessage entries.
    /// </summary>
    protected override bool LogExceptions => false;

    /// <summary>
    /// Validates in a fixed order before touching any endpoint: the feed exists and supports
    /// replication, the license, the sync-token header, a matching incoming replication, then key
    /// permissions when the token is not the replication's own. Only after the mode is derived is
    /// the endpoint segment read, and a bare feed path returns the status JSON. Each rejection is
    /// an HttpException carrying its status code.
    /// </summary>
    protected override async Task ProcessRequestInternalAsync(AhHttpContext context)
    {
        // All replications are loaded up front; the one used is chosen only after the feed is
        // resolved.
        var replications = await DB.FeedReplications_GetReplicationsAsync();

        // Takes the path after the fixed prefix, trims slashes and splits it. For example,
        // /api/feed-replication/My%20Feed/state/ gives ["My%20Feed", "state"], and each segment is
        // unescaped where it is used.
        var pathParts = context.Request.Url.AbsolutePath["/api/feed-replication/".Length..].Trim('/').Split('/');
        if (pathParts.Length == 0)
            throw new HttpException(400, "Missing feed name.");

        // The feed is disposed when the method exits. Declaring it outside the try keeps it in
        // scope for the failure log in the catch.
        using var feed = Feed.GetFeedOrNull(Uri.UnescapeDataString(pathParts[0]));
        try
        {
            if (feed == null)
                throw new HttpException(404, "Feed \"" + Uri.UnescapeDataString(pathParts[0]) + "\" not found.");

            if (feed is not IPackageFeed and not AssetFeed and not DockerFeed)
                throw new HttpException(400, "Feed does not support replication.");

            if (!LicensingInformation.IsReplicationInclused)
                throw new HttpException(403, "Feed replication requires a ProGet Enterprise license.");

            var syncToken = context.Request.Headers["X-ProGet-SyncToken"];
            if (string.IsNullOrEmpty(syncToken))
                throw new HttpException(401, "Missing X-ProGet-SyncToken request header.");

            // Among incoming replications that cover this feed, one whose SyncToken equals the
            // header sorts first, because true orders above false. Otherwise the first covering
            // replication is used, and the header is treated as an API key below.
            var replication = replications
                .Where(r => r.Configuration.Direction == ReplicationDirection.Incoming && r.Configuration.FeedIds.Contains(feed.FeedId))
                .OrderByDescending(r => r.Configuration.SyncToken == syncToken)
                .FirstOrDefault();

            if (replication == null)
                throw new HttpException(400, "Replication is not enabled for this feed.");

            // A token that is not the replication's own must be an API key with rights for each
            // enabled direction: download when pushing content or deletes, add when pulling
            // content, delete when pulling deletes. Only an explicit false from a permission check
            // rejects the request.
            if (syncToken != replication.Configuration.SyncToken)
            {
                var authHandler = WebApiContext.CreateFromKey(context, syncToken, resolvePseudoKeys: true);
                if (authHandler.CanDownloadPackage(null) == false && (replication.Configuration.PushContent || replication.Configuration.PushDeletes))
                    throw new HttpException(403, "API key does not have permission to download packages.");

                if (authHandler.CanAddPackage(null) == false && replication.Configuration.PullContent)
                    throw new HttpException(403, "API key does not have permission to add packages.");

                if (authHandler.CanDeletePackage(null) == false && replication.Configuration.PullDeletes)
                    throw new HttpException(403, "API key does not have permission to delete packages.");
            }

            // Patterns are tried top to bottom, so later arms only see configurations that failed
            // the earlier ones. Example: PullContent true and all else false fails the first two
            // arms, matches the third (no push flags) and yields WriteOnly; PushContent plus
            // PullDeletes falls to the default, ReadWrite.
            var mode = replication.Configuration switch
            {
                { PullContent: false, PullDeletes: false, PushContent: false, PushDeletes: false } => ServerReplicationMode.Disabled,
                { PullContent: false, PullDeletes: false } => ServerReplicationMode.ReadOnly,
                { PushContent: false, PushDeletes: false } => ServerReplicationMode.WriteOnly,
                _ => ServerReplicationMode.ReadWrite,
            };

            // A request that names only the feed stops here, after authorization but before the
            // remote version check and before any client log.
            if (pathParts.Length < 2)
            {
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(StatusResponse);
                return;
            }


            var endpointType = Uri.UnescapeDataString(pathParts[1]).ToLowerInvariant();
            var feedSyncContext = new FeedSyncContext(context.Request.Headers);
            // A null RemoteVersion is rejected the same way as one below 24.0.20.0.
            if (feedSyncContext.RemoteVersion == null || feedSyncContext.RemoteVersion < new Version(24, 0, 20, 0))
                throw new HttpException(400, $"Remote ProGet version {feedSyncContext.RemoteVersion} is not supported. Replication with this instance requires v2024.20 or later.");


            if (endpointType == "state")
            {
                // The method is checked and the client is logged before the state comparison, so
                // the remote is recorded even when 304 is returned.
                context.Request.EnsureMethod("GET");
                await LogClientChange();

                // If the remote sends back the FeedState number it received last time, and that
                // number still equals the feed's current one, nothing has changed and 304 is
                // returned with no body. The list pattern requires a non-empty header, and a
                // non-numeric value falls through to a full response.
                if (context.Request.Headers["X-ProGet-FeedState"] is string sinceStr and [_, ..] && int.TryParse(sinceStr, out var listId) && feed.Data.FeedState_Number == listId)
                {
                    context.Response.StatusCode = 304;
                    return;
                }

                var sinceDate = AH.ParseDate(context.Request.QueryString["since"]);

                // Headers are added before any body is written. X-ProGet-FeedState is the number a
                // remote can echo back to get the 304 above.
                context.Response.AppendHeader("X-ProGet-ChunkedUpload", "true");
                context.Response.AppendHeader("X-ProGet-ServerSyncMode", mode.ToString());
                if (feed.Data.FeedState_Number != null)
                    context.Response.AppendHeader("X-ProGet-FeedState", feed.Data.FeedState_Number.ToString());

                context.Response.ContentType = "application/json";

                // NuGet sync version 2 is advertised only when the feed has snupkg enabled and the
                // remote reports version 2 or later.
                if (feed is NuGetFeed nugetFeed && nugetFeed.SnupkgEnabled && int.TryParse(context.Request.Headers["X-ProGet-NuGetSyncVersion"], out var nugetSyncVersion) && nugetSyncVersion >= 2)
                {
                    context.Response.AppendHeader("X-ProGet-NuGetSyncVersion", "2");
                }

                // The writer wraps the possibly compressed output stream, and disposing it at the
                // end of the block flushes the body.
                using (var writer = new StreamWriter(context.GetOutputStreamWithCompression(), PrivobexLib.UTF8Encoding))
                {
                    if (feed is AssetFeed)
                        WriteAssetFeedState(writer, feed);
                    else if (feed is DockerFeed)
                    {
                        // Docker state is written as UTF-8 bytes by Utf8JsonWriter to the same
                        // (possibly compressed) stream that the StreamWriter wraps.
                        context.Response.AppendHeader("X-ProGet-DockerSyncVersion", "2");
                        // Flushing first ensures anything buffered in the StreamWriter reaches the
                        // stream before the raw UTF-8 bytes are written.
                        writer.Flush();
                        WriteDockerFeedState(writer.BaseStream, feed);
                    }
                    else
                        await WriteMetadata(writer, feed, feedSyncContext, context.CancellationToken);
                }
            }
            else if (endpointType == "asset-metadata")
            {
                // asset-metadata carries one item's properties and user metadata as JSON. GET
                // serves it when this side pushes content, and PUT applies it when this side pulls
                // content.
                if (feed is not AssetFeed assetFeed)
                    throw new HttpException(400, "Feed is not an asset feed.");

                var assetPath = context.Request.QueryString["path"];
                // A missing or unparsable includeContent value leaves it false.
                _ = bool.TryParse(context.Request.QueryString["includeContent"], out var includeContent);

                if (string.IsNullOrEmpty(assetPath))
                    throw new HttpException(400, "Missing \"path\" argument.");

                if (context.Request.HttpMethod == "GET")
                {
                    if (!replication.Configuration.PushContent)
                        throw new HttpException(403, "This replication endpoint does not support pulling assets.");

                    context.Response.ContentType = "application/json";

                    using (var writer = new StreamWriter(context.GetOutputStreamWithCompression(), PrivobexLib.UTF8Encoding))
                    {
                        await HandleGetAssetMetadataAsync(writer, assetFeed, assetPath, includeContent);
                    }
                }
                else if (context.Request.HttpMethod == "PUT")
                {
                    if (!replication.Configuration.PullContent)
                        throw new HttpException(403, "This replication endpoint does not support pushing assets.");

                    using (var reader = new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding))
                    {
                        await HandlePutAssetMetadataAsync(reader, assetFeed, assetPath);
                    }
                }
                else
                {
                    throw new HttpException(405, "Method not supported.");
                }

                // Logged only on success; a failure in this branch goes straight to the outer
                // catch without a per-item client entry.
                await LogClientChange($"{context.Request.HttpMethod} {assetPath}");
            }
            else if (endpointType == "asset")
            {
                if (feed is not AssetFeed assetFeed)
                    throw new HttpException(400, "Feed is not an asset feed.");

                var assetPath = context.Request.QueryString["path"];

                if (string.IsNullOrEmpty(assetPath))
                    throw new HttpException(400, "Missing \"path\" argument.");

                // The inner catch records the failed item against the client and rethrows, so the
                // outer catch still logs and the HTTP error still reaches the remote.
                try
                {
                    if (context.Request.HttpMethod == "GET")
                    {
                        if (!replication.Configuration.PushContent)
                            throw new HttpException(403, "This replication endpoint does not support pulling assets.");

                        context.Response.ContentType = "application/octet-stream";

                        // An asset GET may be served in parts when the opened stream can seek.
                        using var source = await assetFeed.OpenFileAsync(assetPath);
                        await HandlePossiblyChunkedGetRequestAsync(context, source);
                    }
                    else if (context.Request.HttpMethod == "PUT")
                    {
                        if (!replication.Configuration.PullContent)
                            throw new HttpException(403, "This replication endpoint does not support pushing assets.");

                        // The factory runs only when the upload is whole: a plain body, or the
                        // temp file after a "complete" request. Ranged part requests only store
                        // bytes.
                        await HandlePossiblyChunkedPutRequestAsync(context, stream => assetFeed.CreateFileAsync(assetPath, true, stream));
                    }
                    else if (context.Request.HttpMethod == "DELETE")
                    {
                        if (!replication.Configuration.PullDeletes)
                            throw new HttpException(403, "This replication endpoint does not support deleting assets.");

                        // Deleting a missing or already-deleted asset does nothing, so repeating a
                        // delete request succeeds.
                        await HandleDeleteAssetAsync(assetFeed, assetPath);
                    }
                    else
                    {
                        throw new HttpException(405, "Method not supported.");
                    }
                }
                catch (Exception ex)
                {
                    await LogClientChange($"{context.Request.HttpMethod} {assetPath}", ex);
                    throw;
                }

                await LogClientChange($"{context.Request.HttpMethod} {assetPath}");
            }
            else if (endpointType is "docker-blob" or "docker-image" or "docker-tag" or "docker-repo")
            {
                if (feed is not DockerFeed dockerFeed)
                    throw new HttpException(400, "Feed is not a Docker feed.");

                try
                {
                    // Method permissions and the item kind are checked inside
                    // HandleDockerRequestAsync.
                    await HandleDockerRequestAsync(context, dockerFeed, endpointType, replication.Configuration);
                }
                catch (Exception ex)
                {
                    await LogClientChange($"{context.Request.HttpMethod} {endpointType}", ex);
                    throw;
                }

                await LogClientChange($"{context.Request.HttpMethod} {endpointType}");
            }
            else if (string.Equals(Uri.UnescapeDataString(pathParts[1]), "blob", StringComparison.OrdinalIgnoreCase))
            {
                _ = feed as DockerFeed ?? throw new HttpException(400, "Feed is not a Docker feed.");
            }
            else if (endpointType == "package")
            {
                if (feed is not IPackageFeed extendedFeed)
                    throw new HttpException(400, "Feed does not support replication.");

                // Any method other than these three is rejected here, so the if chain below has no
                // else.
                context.Request.EnsureMethod("GET", "PUT", "DELETE");

                var group = context.Request.QueryString["group"];
                var name = context.Request.QueryString["name"];
                var version = context.Request.QueryString["version"];
                var file = context.Request.QueryString["file"];

                // group and file are optional; name and version are required for every method.
                if (string.IsNullOrEmpty(name))
                    throw new HttpException(400, "Missing \"name\" argument.");
                if (string.IsNullOrEmpty(version))
                    throw new HttpException(400, "Missing \"version\" argument.");

                // The id is also interpolated into the client log text for success and failure
                // alike.
                var packageId = new ReplicationPackageId(group, name, version, file);
                try
                {
                    if (context.Request.HttpMethod == "GET")
                    {
                        if (!replication.Configuration.PushContent)
                            throw new HttpException(403, "This replication endpoint does not support pulling packages.");

                        // A null result means there is no such package. The finally block still
                        // runs, and the null-conditional Dispose skips it.
                        var package = await extendedFeed.GetReplicationPackageAsync(packageId, feedSyncContext, context.CancellationToken);
                        try
                        {
                            if (package == null)
                                throw new HttpException(404, "The specified package was not found.");

                            context.Response.ContentType = "application/octet-stream";
                            // Download count, publish date and unlisted state travel as headers so
                            // that the body stays the raw package; the PUT branch reads the same
                            // headers back.
                            context.Response.AppendHeader("X-ProGet-DownloadCount", package.DownloadCount.ToString());

                            if (package.PublishDate != null)
                                context.Response.AppendHeader("X-ProGet-PublishDate", package.PublishDate.Value.ToString("o"));
                            if (package.Unlisted)
                                context.Response.AppendHeader("X-ProGet-Unlisted", "true");

                            await HandlePossiblyChunkedGetRequestAsync(context, package.PackageStream);
                        }
                        finally
                        {
                            package?.Dispose();
                        }
                    }
                    else if (context.Request.HttpMethod == "PUT")
                    {
                        if (!replication.Configuration.PullContent)
                            throw new HttpException(403, "This replication endpoint does not support pushing packages.");

                        // Header values are read when the install delegate runs. A missing publish
                        // date stays null, a missing or non-numeric download count becomes 0, and
                        // only a case-insensitive "true" marks the package unlisted.
                        await HandlePossiblyChunkedPutRequestAsync(context,
                            stream => extendedFeed.InstallReplicationPackageAsync(
                                new(packageId, stream)
                                {
                                    Unlisted = string.Equals(context.Request.Headers["X-ProGet-Unlisted"], "true", StringComparison.OrdinalIgnoreCase),
                                    PublishDate = AH.ParseDate(context.Request.Headers["X-ProGet-PublishDate"])?.ToUniversalTime(),
                                    Tags = context.Request.Headers["X-ProGet-PackageTags"],
                                    DownloadCount = AH.ParseInt(context.Request.Headers["X-ProGet-DownloadCount"]) ?? 0
                                },
                                feedSyncContext,
                                context.CancellationToken
                            )
                        );
                    }
                    else if (context.Request.HttpMethod == "DELETE")
                    {
                        if (!replication.Configuration.PullDeletes)
                            throw new HttpException(403, "This replication endpoint does not support deleting packages.");

                        await extendedFeed.DeleteReplicationPackageAsync(packageId, feedSyncContext, context.CancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    await LogClientChange($"{context.Request.HttpMethod} {packageId}", ex);
                    throw;
                }
                await LogClientChange($"{context.Request.HttpMethod} {packageId}");
            }
            else
            {
                throw new HttpException(404, "Invalid handler URL.");
            }

            // Reached only when a branch falls through to here. The early returns for the status
            // body and for 304 skip this success entry.
            Logger.Log(new ReplicationLogMessage("Feed replication connection attempt succeeded for feed " + feed.FeedName + ".", feed));
        }
        catch (Exception ex)
        {
            // Logs and then rethrows so the HTTP error status still reaches the remote. feed may
            // be null here when the lookup failed.
            Logger.Log(new ReplicationLogMessage("Feed replication connection attempt failed for feed " + (feed?.FeedName ?? "<null>") + ": " + ex.Message, feed, ex));
            throw;
        }

        // Records the calling instance against the feed: IP address, instance name, user agent,
        // edge-node flag, category and subcategory, each cut to 50 characters, plus whether this
        // event failed, its text and the remote's last execution. It reads feed.FeedId, so it is
        // only called after the null check on feed.
        Task LogClientChange(string? eventText = null, Exception? exception = null)
        {
            LastReplicationInformation? lastExecution = null;
            // Last-execution details are sent only when the remote supplies a numeric execution
            // id, and they are stored as persisted-object XML. A missing run date falls back to
            // the current UTC time. LastDownloadDateTicks is set to now only when the state header
            // equals "X" exactly.
            if (AH.ParseInt(context.Request.Headers["X-ProGet-LastExecutionId"]) != null)
            {
                lastExecution = new()
                {
                    ExecutionId = AH.ParseInt(context.Request.Headers["X-ProGet-LastExecutionId"]) ?? -1,
                    ExecutionState = context.Request.Headers["X-ProGet-LastExecutionState"],
                    ExecutionStatus = context.Request.Headers["X-ProGet-LastExecutionStatus"],
                    ExecutionRunDateTicks = (AH.ParseDate(context.Request.Headers["X-ProGet-LastExecutionRunDate"]) ?? DateTime.UtcNow).ToUniversalTime().Ticks,
                    LastDownloadDateTicks = (context.Request.Headers["X-ProGet-LastExecutionState"] == "X" ? DateTime.UtcNow : (DateTime?)null)?.Ticks
                };
            }

            return DB.ReplicationClients_CreateOrUpdateEntryAsync(
                feed.FeedId,
                TruncateIfNeeded(context.Request.GetClientIPAddress()),
                TruncateIfNeeded(AH.NullIf(context.Request.Headers["X-ProGet-InstanceName"], string.Empty)),
                TruncateIfNeeded(AH.NullIf(context.Request.UserAgent, string.Empty)),
                bool.TryParse(context.Request.Headers["X-ProGet-EdgeNode"], out var b) && b,
                TruncateIfNeeded(AH.NullIf(context.Request.Headers["X-ProGet-InstanceCategory"], string.Empty)),
                TruncateIfNeeded(AH.NullIf(context.Request.Headers["X-ProGet-InstanceSubcategory"], string.Empty)),
                exception != null,
                exception?.Message,
                AH.NullIf(eventText, string.Empty),
                AH.NullIf(context.Request.Headers["X-ProGet-ExecutionLogUrl"], string.Empty),
                bool.TryParse(context.Request.Headers["X-ProGet-ReplicationComplete"], out var c) && c,
                lastExecution == null ? null : Persistence.SerializeToPersistedObjectXml(lastExecution)
            );
        }
    }

    /// <summary>
    /// Copies source to the response, or only the range named by X-ProGet-Range. A range answers
    /// 206 with X-ProGet-Content-Range. Non-seekable streams and requests without a matching header
    /// always get the full content with the default status.
    /// </summary>
    private static async Task HandlePossiblyChunkedGetRequestAsync(AhHttpContext context, Stream source)
    {
        if (source.CanSeek)
        {
            // only return partial content if the stream allows seeking
            var rangeMatch = RequestRangeRegex.Match(context.Request.Headers["X-ProGet-Range"] ?? string.Empty);
            if (rangeMatch.Success)
            {
                if (!long.TryParse(rangeMatch.Groups[1].Value, out var begin) || begin < 0)
                    throw new HttpException(416, "Invalid Range header.");

                long? end = null;
                if (!string.IsNullOrWhiteSpace(rangeMatch.Groups[2].Value))
                {
                    // The end must parse, be at or after begin and lie inside the stream. The one
                    // exception is a range starting at 0 on a non-empty stream, where an overlong
                    // end is clamped to the last byte: bytes=0-999 on a 500-byte stream becomes
                    // 0-499.
                    if (!long.TryParse(rangeMatch.Groups[2].Value, out var e) || e < begin || e >= source.Length)
                    {
                        if (begin == 0 && source.Length != 0 && e >= source.Length)
                            e = source.Length - 1;
                        else
                            throw new HttpException(416, "Invalid Range header.");
                    }

                    end = e;
                }

                context.Response.StatusCode = 206;
                // When no end is given, the reported range uses the last byte index: bytes=100- on
                // 500 bytes reports bytes 100-499/500.
                context.Response.AppendHeader("X-ProGet-Content-Range", $"bytes {begin}-{end ?? source.Length - 1}/{source.Length}");
                source.Position = begin;

                // With an end, exactly end - begin + 1 bytes are copied, so bytes=0-9 sends 10.
                // Without an end, the copy below sends everything from begin to the end of the
                // stream.
                if (end != null && end > begin)
                {
                    await CopyPartAsync(source, context.Response.OutputStream, end.Value - begin + 1);
                    return;
                }
            }
        }


        // Also the path for non-seekable streams, requests with no matching header, and open-ended
        // ranges.
        await source.CopyToAsync(context.Response.OutputStream);
    }
    /// <summary>
    /// Handles three request forms: a ranged part appended to a temp file named by
    /// X-ProGet-Sync-RequestId, a "complete" request that installs that temp file, and a plain body
    /// installed at once. Parts must arrive in order. Any failure deletes the temp file, so a
    /// failed upload restarts from byte 0.
    /// </summary>
    private static async Task HandlePossiblyChunkedPutRequestAsync(AhHttpContext context, Func<Stream, Task> installAsync)
    {
        var requestId = context.Request.Headers["X-ProGet-Sync-RequestId"];
        try
        {
            // The range checks come before the request id check, so a bad range yields 416 even
            // when the id is also missing.
            var rangeMatch = RequestRangeRegex.Match(context.Request.Headers["X-ProGet-Range"] ?? string.Empty);
            if (rangeMatch.Success)
            {
                if (!long.TryParse(rangeMatch.Groups[1].Value, out var begin) || begin < 0)
                    throw new HttpException(416, "Invalid Range header.");
                // Unlike GET, an uploaded part must state its end.
                if (!long.TryParse(rangeMatch.Groups[2].Value, out var end) || end < begin)
                    throw new HttpException(416, "Invalid Range header.");
                if (string.IsNullOrWhiteSpace(requestId))
                    throw new HttpException(400, "Missing X-ProGet-Sync-RequestId header.");

                using (var partStream = OpenNextPart(requestId))
                {
                    // The file is opened in append mode, so Position equals the bytes already
                    // stored: after a 0-1048575 part the next part must begin at 1048576. The end
                    // value is only checked for order, and the whole request body is appended.
                    if (partStream.Position != begin)
                        throw new HttpException(400, "Unexpected part; parts must be uploaded in order.");

                    await using Stream inputStream = context.Request.GetBufferlessInputStream();
                    await inputStream.CopyToAsync(partStream);
                }
            }
            else if (context.Request.Headers["X-ProGet-Range"] == "complete")
            {
                if (string.IsNullOrWhiteSpace(requestId))
                    throw new HttpException(400, "Missing X-ProGet-Sync-RequestId header.");

                // The temp file is opened with DeleteOnClose, so it is removed once installAsync
                // finishes and the stream is disposed, whether or not the install succeeded.
                await using Stream inputStream = OpenCompleteUpload(requestId);
                await installAsync(inputStream);
            }
            else
            {
                await using Stream inputStream = await WUtil.GetUnlimitedInputStreamAsync(context.Request);
                await installAsync(inputStream);
            }
        }
        catch
        {
            // DeleteTempUpload swallows its own errors, so the original exception is the one
            // rethrown.
            DeleteTempUpload(requestId);
            throw;
        }
    }

    /// <summary>
    /// Creates the temp folder if needed and opens the upload file for appending with no sharing. A
    /// concurrent part for the same id therefore fails to open instead of interleaving its bytes.
    /// </summary>
    private static Stream OpenNextPart(string id)
    {
        var partPath = GetTempUploadPath(id);
        Directory.CreateDirectory(Path.GetDirectoryName(partPath)!);

        return new FileStream(partPath, FileMode.Append, FileAccess.Write, FileShare.None, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
    }
    private static Stream OpenCompleteUpload(string id)
    {
        var tempPath = GetTempUploadPath(id);
        return new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.DeleteOnClose | FileOptions.SequentialScan | FileOptions.Asynchronous);
    }
    private static void DeleteTempUpload(string? id)
    {
        try
        {
            var tempPath = GetTempUploadPath(id);
            File.Delete(tempPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps an upload id to &lt;PackagesRootPath&gt;/.temp/&lt;id&gt;.syncTemp and rejects any id
    /// whose full path lands outside that folder. For example, abc stays inside, while ../abc or
    /// a/b resolve to another directory and get 400.
    /// </summary>
    private static string GetTempUploadPath(string? id)
    {
        var tempPath = Path.GetFullPath(Path.Combine(ProGetConfig.Storage.PackagesRootPath, ".temp"));
        var filePath = Path.GetFullPath(Path.Combine(tempPath, id + ".syncTemp"));
        if (!string.Equals(Path.GetDirectoryName(filePath), tempPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.Ordinal))
            throw new HttpException(400, "Invalid X-ProGet-Sync-RequestId header.");

        return filePath;
    }

    /// <summary>
    /// Copies at most bytesToCopy bytes in reads of up to 64 KiB, never asking for more than
    /// remains. For example, 100000 bytes takes a 65536-byte read and then a 34464-byte read. It
    /// stops early if the source ends, and returns the count copied.
    /// </summary>
    private static ValueTask<long> CopyPartAsync(Stream source, Stream destination, long bytesToCopy)
    {
        var buffer = new byte[65536];
        return helper(0);


        async ValueTask<long> helper(long totalBytesCopied)
        {
            // The int cast never exceeds 65536, because Math.Min caps it at the buffer length.
            var bytesRead = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, bytesToCopy - totalBytesCopied)));
            while (bytesRead > 0 && totalBytesCopied < bytesToCopy)
            {
                await destination.WriteAsync(buffer.AsMemory(0, bytesRead));
                totalBytesCopied += bytesRead;
                bytesRead = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, bytesToCopy - totalBytesCopied)));
            }
            return totalBytesCopied;
        }
    }

    /// <summary>
    /// Caps stored client fields at 50 characters; null stays null.
    /// </summary>
    internal static string? TruncateIfNeeded(string? s)
    {
        if (s?.Length > 50)
            return s.Substring(0, 50);

        return s;
    }

    /// <summary>
    /// Writes one asset item's properties as JSON, with dates as ticks so the PUT side can rebuild
    /// them exactly; missing or deleted items give 404. Directories stop after the "directory"
    /// flag. Files add size, content type, download data, whichever hashes exist, user metadata,
    /// and inlined content when it is requested and small enough.
    /// </summary>
    private static async Task HandleGetAssetMetadataAsync(TextWriter output, AssetFeed feed, string path, bool includeContent)
    {
        // GetAssetItemFromXml splits the stored record into the item and its user metadata; the
        // other two parts are discarded.
        var (item, metadata, _, _) = AssetFeed.GetAssetItemFromXml(await DB.Assets_GetItemFromPathAsync(feed.FeedId, path, false, feed.CaseInsensitiveMode));
        if (item == null || item.Deleted_Date != null)
            throw new HttpException(404, "Asset not found.");

        using var writer = new JsonTextWriter(output);

        writer.WriteStartObject();
        writer.WriteProperty("name", item.AssetItem_Name);
        writer.WriteProperty("created", item.Created_Date.Ticks);
        writer.WriteProperty("modified", item.Modified_Date?.Ticks);
        writer.WriteProperty("directory", (bool)item.Directory_Indicator);
        if (!item.Directory_Indicator)
        {
            writer.WriteProperty("size", item.AssetItem_Size);
            writer.WriteProperty("contentType", item.ContentType_Text);
            writer.WriteProperty("downloads", item.Download_Count);
            writer.WriteProperty("lastDownloaded", item.LastDownloaded_Date);
            if (item.SHA1Hash_Bytes is byte[] sha1)
                writer.WriteProperty("sha1", Convert.ToBase64String(sha1));
            if (item.MD5Hash_Bytes is byte[] md5)
                writer.WriteProperty("md5", Convert.ToBase64String(md5));
            if (item.SHA256Hash_Bytes is byte[] sha256)
                writer.WriteProperty("sha256", Convert.ToBase64String(sha256));
            if (item.SHA512Hash_Bytes is byte[] sha512)
                writer.WriteProperty("sha512", Convert.ToBase64String(sha512));

            if (metadata.Count > 0)
            {
                writer.WritePropertyName("userMetadata");
                writer.WriteStartObject();
                foreach (var item2 in metadata)
                {
                    writer.WritePropertyName(item2.Key_Name);
                    writer.WriteStartObject();
                    writer.WriteProperty("value", item2.Value_Text);
                    writer.WriteProperty("includeInResponseHeader", item2.IncludeInResponseHeader_Boolean);
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
            }


            // A 24576-byte file is inlined, while a 24577-byte file is not and the receiver gets
            // no "content" key.
            if (includeContent && item.AssetItem_Size <= MaxInlineSize)
            {
                using var source = await feed.FileSystem.OpenReadAsync(path, FileAccessHints.SequentialScan);
                using var buffer = new MemoryStream();
                await source.CopyToAsync(buffer);
                writer.WriteProperty("content", Convert.ToBase64String(buffer.ToArray()));
            }
        }
        writer.WriteEndObject();
    }
    /// <summary>
    /// Applies metadata in the shape HandleGetAssetMetadataAsync writes. created, modified and
    /// directory are required, and the casts throw if any is absent. Ticks are read as UTC. Files
    /// are created from the inlined content when "content" is present, and otherwise with no
    /// content stream.
    /// </summary>
    private static async Task HandlePutAssetMetadataAsync(TextReader input, AssetFeed feed, string path)
    {
        using var reader = new JsonTextReader(input);
        var jInfo = JObject.Load(reader);

        List<AssetItemMetadataEntry>? userMetadata = null;
        // userMetadata stays null when the property is missing. Entries whose value is not a JSON
        // object are skipped.
        if (jInfo.Property("userMetadata")?.Value is JObject jUserMetadata)
        {
            userMetadata = [];
            foreach (var p in jUserMetadata.Properties())
            {
                if (p.Value is JObject jValue)
                {
                    userMetadata.Add(new()
                    {
                        Key_Name = p.Name,
                        Value_Text = (string?)jValue.Property("value"),
                        IncludeInResponseHeader_Boolean = (bool?)jValue.Property("includeInResponseHeader") ?? false
                    });
                }
            }
        }

        var created = new DateTime((long)jInfo.Property("created")!, DateTimeKind.Utc);
        var modified = new DateTime((long)jInfo.Property("modified")!, DateTimeKind.Utc);

        // The directory flag decides between CreateDirectoryAsync and CreateFileAsync; any inlined
        // content is ignored for directories.
        if ((bool)jInfo.Property("directory")!)
        {
            await feed.CreateDirectoryAsync(path, created, modified, userMetadata).ConfigureAwait(false);
        }
        else
        {
            var base64 = (string?)jInfo.Property("content");
            if (base64 != null)
            {
                // An empty string decodes to a zero-length file, and the read-only MemoryStream
                // wraps the decoded bytes.
                byte[] content = base64.Length > 0 ? Convert.FromBase64String(base64) : [];
                using var source = new MemoryStream(content, writable: false);
                await feed.CreateFileAsync(path, true, source, (string?)jInfo.Property("contentType"), modified, created, userMetadata).ConfigureAwait(false);
            }
            else
            {
                await feed.CreateFileAsync(path, true, null, (string?)jInfo.Property("contentType"), modified, created, userMetadata).ConfigureAwait(false);
            }
        }
    }

    private static async Task HandleDeleteAssetAsync(AssetFeed feed, string path)
    {
        var item = await feed.GetItemAsync(path).ConfigureAwait(false);
        if (item != null && item.Deleted == null)
        {
            if (item.IsDirectory)
                await feed.DeleteDirectoryAsync(path, true).ConfigureAwait(false);
            else
                await feed.DeleteFileAsync(path, false).ConfigureAwait(false);
        }
    }


    /// <summary>
    /// Checks the replication flag for the HTTP method first, then routes by item type. GET needs
    /// PushContent; POST, PATCH and PUT need PullContent; DELETE needs PullDeletes. Any other
    /// method gets 405 before the item type is looked at.
    /// </summary>
    private static async Task HandleDockerRequestAsync(AhHttpContext context, DockerFeed feed, string itemType, ReplicationConfiguration config)
    {
        switch (context.Request.HttpMethod)
        {
            case "GET":
                if (!config.PushContent)
                    throw new HttpException(403, "This replication endpoint does not support pushing content.");
                break;

            case "POST" or "PATCH" or "PUT":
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
            await HandleDockerBlobRequestAsync(context, feed);
        else if (itemType == "docker-image")
            await HandleDockerImageRequestAsync(context, feed);
        else if (itemType == "docker-tag")
            await HandleDockerTagRequestAsync(context, feed);
        else if (itemType == "docker-repo")
            await HandleDockerRepoRequestAsync(context, feed);
        else
            throw new HttpException(404, "Endpoint is not defined.");
    }
    /// <summary>
    /// GET returns the repository as JSON or 404. POST creates or updates from the JSON body,
    /// passing the existing id when the query name found one. DELETE removes the repository only if
    /// it was found, so deleting a missing repository succeeds.
    /// </summary>
    private static async Task HandleDockerRepoRequestAsync(AhHttpContext context, DockerFeed feed)
    {
        var name = context.Request.QueryString.GetRequired("name");
        var repo = await DB.DockerImages_GetRepositoryByNameAsync(feed.FeedId, name);
        if (context.Request.HttpMethod == "GET")
        {
            if (repo == null)
                throw new HttpException(404, $"Repository \"{name}\" not found.");

            context.Response.ContentType = "application/json";
            // Serialization uses the source-generated DockerJsonContext metadata rather than
            // reflection.
            await System.Text.Json.JsonSerializer.SerializeAsync(context.Response.OutputStream, new JsonDockerRepo(repo), DockerJsonContext.Default.JsonDockerRepo, context.CancellationToken);
        }
        else if (context.Request.HttpMethod == "POST")
        {
            var input = await System.Text.Json.JsonSerializer.DeserializeAsync(context.Request.InputStream, DockerJsonContext.Default.JsonDockerRepo, context.CancellationToken);
            await DB.DockerImages_CreateOrUpdateRepositoryAsync(
                feed.FeedId,
                input!.Name,
                input.IconUrl,
                input.ShortDescription,
                input.FullDescription,
                input.Modified,
                repo?.DockerRepository_Id
            );
        }
        else if (context.Request.HttpMethod == "DELETE")
        {
            if (repo != null)
                await feed.DeleteRepositoryAsync(repo);
        }
        else
        {
            throw new HttpException(405, "Method not supported.");
        }
    }
    /// <summary>
    /// GET and DELETE require the repo and tag query arguments. POST ignores them and reads an
    /// array of tags from the body, creating or updating each one in order.
    /// </summary>
    private static async Task HandleDockerTagRequestAsync(AhHttpContext context, DockerFeed feed)
    {
        if (context.Request.HttpMethod == "GET")
        {
            var repoName = context.Request.QueryString.GetRequired("repo");
            var tagName = context.Request.QueryString.GetRequired("tag");

            var tag = await DB.DockerImages_GetTagAsync(feed.FeedId, repoName, tagName);
            if (tag == null)
                throw new HttpException(404, $"Docker tag \"{tagName}\" not found.");

            context.Response.ContentType = "application/json";
            await System.Text.Json.JsonSerializer.SerializeAsync(context.Response.OutputStream, new JsonDockerTag(tag), DockerJsonContext.Default.JsonDockerTag, context.CancellationToken);
        }
        else if (context.Request.HttpMethod == "POST")
        {
            var tags = await System.Text.Json.JsonSerializer.DeserializeAsync(context.Request.InputStream, DockerJsonContext.Default.IEnumerableJsonDockerTag, context.CancellationToken);
            foreach (var tag in tags!)
                await DB.DockerImages_CreateOrUpdateTagAsync(feed.FeedId, tag.Repo, tag.Name, tag.Digest, tag.Comments, tag.Created);
        }
        else if (context.Request.HttpMethod == "DELETE")
        {
            var repoName = context.Request.QueryString.GetRequired("repo");
            var tagName = context.Request.QueryString.GetRequired("tag");

            await feed.DeleteTagAsync(repoName, tagName);
        }
        else
        {
            throw new HttpException(405, "Method not supported.");
        }
    }
    /// <summary>
    /// digest and repo are required query arguments for every method, and a digest that fails to
    /// parse gives 400.
    /// </summary>
    private static async Task HandleDockerImageRequestAsync(AhHttpContext context, DockerFeed feed)
    {
        var digestStr = context.Request.QueryString.GetRequired("digest");
        var digest = DockerDigest.TryParse(digestStr)
            ?? throw new HttpException(400, "Invalid value for \"digest\" argument.");

        var repoName = context.Request.QueryString.GetRequired("repo");

        if (context.Request.HttpMethod == "GET")
        {
            var image = await DB.DockerImages_GetImageAsync(feed.FeedId, repoName, digest.ToString())
                ?? throw new HttpException(404, $"Docker image digest={digest} not found.");

            context.Response.ContentType = "application/json";
            await System.Text.Json.JsonSerializer.SerializeAsync(context.Response.OutputStream, new JsonDockerImage(image), DockerJsonContext.Default.JsonDockerImage, context.CancellationToken);
        }
        else if (context.Request.HttpMethod == "POST")
        {
            var input = await System.Text.Json.JsonSerializer.DeserializeAsync(context.Request.InputStream, DockerJsonContext.Default.JsonDockerImage, context.CancellationToken);
            var image = await DB.DockerImages_GetImageAsync(feed.FeedId, input!.Repo, input.Digest);
            // A new image is created only once every blob its manifest references is present, so
            // blobs must be replicated first; the error lists the missing ones.
            if (image == null)
            {
                var manifest = new DockerManifest(input.Manifest);

                var missingBlobs = await feed.GetMissingBlobsAsync(manifest);
                if (missingBlobs.Count != 0)
                {
                    throw new HttpException(400, "Missing blobs for image " + input.Digest + ": " + string.Join(", ", missingBlobs));
                }

                await feed.CreateManifestAsync(manifest, input.Repo, null, false, null, input.Published, input.CanonicalTag, DockerDigest.Parse(input.Digest, null));
            }
            else
            {
                // An existing image only has its canonical tag and publish date updated, each only
                // when it differs from the incoming value.
                if (image.Canonical_Tag_Name != input.CanonicalTag)
                    await DB.DockerImages_SetCanonicalTagAsync(image.DockerImage_Id, input.CanonicalTag);
                if (image.Published_Date != input.Published)
                    await DB.DockerImages_SetPublishedDateAsync(feed.FeedId, input.Repo, input.Digest, input.Published);
            }
        }
        else if (context.Request.HttpMethod == "DELETE")
        {
            await feed.DeleteImageAsync(repoName, digest);
        }
        else
        {
            throw new HttpException(405, "Method not supported.");
        }
    }
    /// <summary>
    /// digest is required for every method. An upload starts with POST, which returns 200 with no
    /// upload if the blob already exists, or otherwise starts one from the body and returns 201
    /// with Docker-Upload-UUID. PATCH then adds chunks, and PUT writes the final chunk and verifies
    /// the whole upload against digest before installing it.
    /// </summary>
    private static async Task HandleDockerBlobRequestAsync(AhHttpContext context, DockerFeed feed)
    {
        var digestStr = context.Request.QueryString.GetRequired("digest");
        var digest = DockerDigest.TryParse(digestStr)
            ?? throw new HttpException(400, "Invalid value for \"digest\" argument.");

        switch (context.Request.HttpMethod)
        {
            case "GET":
                context.Response.ContentType = "application/octet-stream";
                using (var source = await feed.OpenBlobAsync(digest))
                    await HandlePossiblyChunkedGetRequestAsync(context, source);
                break;
            case "POST":
                // An already stored blob is acknowledged with 200, and the request body is not
                // read.
                if (await feed.HasBlobAsync(digest))
                {
                    context.Response.StatusCode = 200;
                    return;
                }

                var uploadId = await feed.CreateUploadAsync(context.Request.InputStream);
                context.Response.StatusCode = 201;
                context.Response.AppendHeader("Docker-Upload-UUID", uploadId);
                break;
            case "PATCH":
                await feed.WriteBlobChunkAsync(context.Request.Headers.GetRequired("Docker-Upload-UUID"), context.Request.GetBufferlessInputStream());
                break;
            case "PUT":
                var uploadId2 = context.Request.Headers.GetRequired("Docker-Upload-UUID");
                await feed.WriteBlobChunkAsync(uploadId2, context.Request.GetBufferlessInputStream());
                // Installation happens only after the final chunk is written, and it checks the
                // upload against the requested digest.
                await feed.VerifyAndInstallBlobUpload(uploadId2, digest, context.Request.ContentType);
                break;

            default:
                throw new HttpException(405, "Method not supported.");
        }
    }

    /// <summary>
    /// Log entry tied to a feed. Level is Debug on success, Information when the failure is an
    /// HttpException, and Error for any other exception. Details is built when it is read, from
    /// AhHttpContext.Current, so a current request must exist at that moment.
    /// </summary>
    private sealed class ReplicationLogMessage(string message, Feed? feed, Exception? ex = null) : IMessage, IProGetLogContext
    {
        public string Message { get; } = message;
        public MessageLevel Level => ex != null
            ? ex is HttpException ? MessageLevel.Information : MessageLevel.Error
            : MessageLevel.Debug;
        public string Category => "Feed Replication";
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
                sb.AppendLine("IP address: " + AhHttpContext.Current!.Request.GetClientIPAddress());
                sb.AppendLine("User agent: " + AhHttpContext.Current!.Request.UserAgent);
                sb.AppendLine("Headers:");
                sb.AppendLine($"X-ProGet-ClientSyncMode: {AhHttpContext.Current!.Request.Headers["X-ProGet-ClientSyncMode"]}");

                return sb.ToString();
            }
        }
        /// <summary>
        /// The message itself serves as context data, exposing FeedId and a null ConnectorId.
        /// </summary>
        public object? ContextData => this;

        public int? FeedId => feed?.FeedId;
        public int? ConnectorId => default;
    }

    /// <summary>
    /// Matches bytes=&lt;begin&gt;-&lt;end&gt; with an optional end, such as bytes=0-99 or
    /// bytes=100-, case-insensitively. The groups are numbered explicitly because ExplicitCapture
    /// drops unnamed groups.
    /// </summary>
    private static readonly LazyRegex RequestRangeRegex = new("^bytes=(?<1>[0-9]+)-(?<2>[0-9]+)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
    /// <summary>
    /// Compares byte arrays by content so that the File_Type lookup in WriteDockerFeedState works
    /// with freshly built keys.
    /// </summary>
    private sealed class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[]? x, byte[]? y) => AH.Equals(x, y);
        public int GetHashCode([DisallowNull] byte[] obj) => AH.GetHashCode(obj);
    }

    /// <summary>
    /// Turns a flat, ordered stream of package and version rows into nested package objects. It
    /// keeps the open package's group and name: BeginPackage with the same pair, ignoring case,
    /// continues that package, and a different pair closes it first. Callers must call BeginPackage
    /// before WriteVersion and dispose the writer to close the last package.
    /// </summary>
    private sealed class MetadataWriter(JsonTextWriter writer) : IDisposable
    {
        private readonly JsonTextWriter writer = writer;
        private string? group;
        private string? name;

        public void BeginPackage(string? group, string name)
        {
            // Only consecutive rows merge: the sequence A, A, B, A writes package A twice.
            if (string.Equals(this.name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(this.group, group, StringComparison.OrdinalIgnoreCase))
                return;

            this.EndPackage();

            this.group = group;
            this.name = name;
            var writer = this.writer;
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
        /// Each version object holds only the fields supplied: "n" for the version, "f" for the
        /// file type, "h" for the hash as uppercase hex, and "d" for the update time in round-trip
        /// UTC form.
        /// </summary>
        public void WriteVersion(string? versionNumber, string? fileType = null, byte[]? hash = null, DateTime? updated = null)
        {

            var writer = this.writer;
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

            if (hash is { Length: > 0 })
            {
                // Two characters per byte; for example, byte 0x3C writes "3C".
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    sb.Append(FormatHex(b >> 4));
                    sb.Append(FormatHex(b & 0xF));
                }

                writer.WritePropertyName("h");
                writer.WriteValue(sb.ToString());
            }

            if (updated != null)
            {
                writer.WritePropertyName("d");
                writer.WriteValue(updated.Value.ToUniversalTime().ToString("o"));
            }

            writer.WriteEndObject();
        }

        public void Dispose()
        {
            this.EndPackage();
        }

        /// <summary>
        /// Does nothing when no package is open, so disposing after zero rows leaves the
        /// surrounding array empty.
        /// </summary>
        private void EndPackage()
        {
            if (this.name != null)
            {
                this.writer.WriteEndArray();
                this.writer.WriteEndObject();
                this.group = null;
                this.name = null;
            }
        }

        /// <summary>
        /// Maps 0-9 to '0'-'9' and 10-15 to 'A'-'F'.
        /// </summary>
        private static char FormatHex(int n) => n >= 10 ? (char)(65 + n - 10) : (char)(48 + n);
    }
    /// <summary>
    /// Keys are encoded once for Utf8JsonWriter. A letter can mean different things in different
    /// arrays: "d" holds a digest in images but a package name in imageDeletes.
    /// </summary>
    private sealed class PropertyNames
    {
        public static readonly JsonEncodedText R = JsonEncodedText.Encode("r");
        public static readonly JsonEncodedText D = JsonEncodedText.Encode("d");
        public static readonly JsonEncodedText T = JsonEncodedText.Encode("t");

        public static readonly JsonEncodedText N = JsonEncodedText.Encode("n"); // repo name / tag name
        public static readonly JsonEncodedText M = JsonEncodedText.Encode("m");

        // top level
        public static readonly JsonEncodedText ImageDeletes = JsonEncodedText.Encode("imageDeletes");
        public static readonly JsonEncodedText RepoDeletes = JsonEncodedText.Encode("repoDeletes");
        public static readonly JsonEncodedText TagDeletes = JsonEncodedText.Encode("tagDeletes");
        public static readonly JsonEncodedText Images = JsonEncodedText.Encode("images");
        public static readonly JsonEncodedText Repos = JsonEncodedText.Encode("repos");
        public static readonly JsonEncodedText Tags = JsonEncodedText.Encode("tags");
    }
}

/*
 * Runs two-way replication of a tree-shaped asset feed against a remote server.
 * ProcessRemoteFeedStateAsync parses the remote tree from JSON and builds the local tree from the
 * database. It then compares the two by name, timestamp, deletion date and hash, and sorts the
 * differences into four work lists. ReplicateAsync later empties those lists in a fixed order
 * through HTTP requests built by CreateAssetRequest. The lists are the state shared by the two
 * phases, so the comparison must run first. RemoteAsset and its two subclasses model both trees,
 * and Parent links give each node its path and depth.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Licensing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.Service.Replication;

internal sealed class AssetFeedReplicator : FeedReplicator
{
    /// <summary>
    /// Largest file size whose content is embedded as base64 in the metadata PUT instead of being
    /// uploaded separately: 24 * 1024 = 24,576 bytes. A 10,000-byte file goes inline, while a
    /// 30,000-byte file follows in a second upload.
    /// </summary>
    private const int MaxInlineSize = 24 * 0x400;

    /// <summary>
    /// Local nodes to send to the remote feed. Like the other three lists, it is filled by
    /// ProcessRemoteFeedStateAsync, emptied item by item in ReplicateAsync and then set to null.
    /// </summary>
    private List<RemoteAsset> assetsToPush = new List<RemoteAsset>();
    /// <summary>
    /// Items to pull include both files and folders.
    /// </summary>
    private List<RemoteAsset> assetsToPull = new List<RemoteAsset>();
    /// <summary>
    /// Local nodes to delete because the remote copy was deleted later than the local copy was
    /// modified.
    /// </summary>
    private List<RemoteAsset> localDeletes = new List<RemoteAsset>();
    /// <summary>
    /// Remote nodes to delete because the local copy was deleted later than the remote copy was
    /// modified.
    /// </summary>
    private List<RemoteAsset> remoteDeletes = new List<RemoteAsset>();

    public AssetFeedReplicator(FeedReplicatorInput input)
        : base(input)
    {
    }

    private AssetFeed Feed => (AssetFeed)base.Feed;
    /// <summary>
    /// True while any work list still has items. The null-conditional checks make a list already
    /// set to null by ReplicateAsync count as empty. CreateAssetRequest reads this to flag the last
    /// request of a run.
    /// </summary>
    private bool AnythingLeft => this.assetsToPush?.Count > 0 || assetsToPull?.Count > 0 || localDeletes?.Count > 0 || remoteDeletes?.Count > 0;

    /// <summary>
    /// Returns true when at least one list still has work after the direction flags are applied.
    /// Throws InvalidDataException unless the stream holds a single object whose only property is
    /// an "all" array.
    /// </summary>
    protected override ValueTask<bool> ProcessRemoteFeedStateAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Removes nodes whose full path the content filter excludes, which drops an excluded
        // folder together with its whole subtree. It then recurses into the folders that remain.
        // It runs after parsing, so FullPath already reflects the Parent links.
        void applyFilter(List<RemoteAsset> assets)
        {
            assets.RemoveAll(h => !Config.IncludedInContentFilter(h.FullPath));

            foreach (var asset in assets)
            {
                if (asset is RemoteAssetFolder folder)
                    applyFilter(folder.Children);
            }
        }

        // Compares one folder level of the local tree with the same level of the remote tree,
        // matching nodes by name, and recurses into matched folder pairs. ToDictionary throws if
        // two siblings share a name.
        void checkFolder(IReadOnlyList<RemoteAsset> local, IReadOnlyList<RemoteAsset> remote)
        {
            var localByName = local.ToDictionary(x => x.Name);
            var remoteByName = remote.ToDictionary(y => y.Name);

            foreach (var localAsset in local)
            {
                if (remoteByName.TryGetValue(localAsset.Name, out var remoteMatch))
                {
                    // Both sides are live, so the newer Modified wins. ForceOverwrite on the local
                    // node forces a pull whatever the timestamps say.
                    if (localAsset.Deleted == null && remoteMatch.Deleted == null)
                    {
                        var contentCheckDone = false;

                        if (localAsset.Modified > remoteMatch.Modified && !localAsset.ForceOverwrite)
                        {
                            contentCheckDone = true;
                            this.assetsToPush.Add(localAsset);

                            // When a folder replaces a file of the same name, the folder itself
                            // was just added, so only its live descendants are appended.
                            if (localAsset is RemoteAssetFolder && remoteMatch is not RemoteAssetFolder)
                                AddToList(assetsToPush, localAsset, childrenOnly: true);
                        }
                        else if (localAsset.Modified < remoteMatch.Modified || localAsset.ForceOverwrite)
                        {
                            contentCheckDone = true;
                            this.assetsToPull.Add(remoteMatch);

                            if (remoteMatch is RemoteAssetFolder && localAsset is not RemoteAssetFolder)
                                AddToList(this.assetsToPull, remoteMatch, childrenOnly: true);
                        }

                        // Both sides are files. A matching hash clears ContentChanged, so a queued
                        // push or pull moves only metadata, unless the local file is marked
                        // ForceOverwrite.
                        if (localAsset is RemoteAssetFile localFile && remoteMatch is RemoteAssetFile remoteFile)
                        {
                            if (AH.Equals(localFile.Hash, remoteFile.Hash))
                            {
                                // even if the content changed based on metadata, the files are the same, so no need to check content
                                if (!localFile.ForceOverwrite)
                                {
                                    localFile.ContentChanged = false;
                                    remoteFile.ContentChanged = false;
                                }
                            }
                            else if (!contentCheckDone)
                            {
                                // Reached with equal timestamps and different hashes. The file is
                                // pulled when pulling is enabled and either pushing is off or this
                                // node is an edge node.
                                if (Config.PullContent && (!Config.PushContent || LicensingInformation.IsEdgeNode))
                                    this.assetsToPull.Add(remoteMatch);
                                else if (Config.PushContent && !Config.PullContent)
                                    this.assetsToPush.Add(remoteMatch);
                            }
                        }

                        // Recurse only when both sides are folders; a folder matched with a file
                        // was already handled whole through AddToList.
                        if (localAsset is RemoteAssetFolder localFolder && remoteMatch is RemoteAssetFolder remoteFolder)
                            checkFolder(localFolder.Children, remoteFolder.Children);
                    }
                    else if (localAsset.Deleted != null && remoteMatch.Deleted != null)
                    {
                        // both already deleted
                    }
                    else if (localAsset.Deleted != null && localAsset.Deleted > remoteMatch.Modified)
                    {
                        // The local deletion is newer than the remote modification, so the remote
                        // node and its live descendants are queued for deletion.
                        AddToList(remoteDeletes, remoteMatch);
                    }
                    else if (remoteMatch.Deleted != null && remoteMatch.Deleted > localAsset.Modified)
                    {
                        // The remote deletion is newer than the local modification, so the local
                        // node and its live descendants are queued for local deletion.
                        AddToList(localDeletes, localAsset);
                    }
                    else if (localAsset.Modified > remoteMatch.Deleted)
                    {
                        AddToList(this.assetsToPush, localAsset);  // local file was modified after remote was deleted
                    }
                    else
                    {
                        // Reached, for example, when the local node was deleted no later than the
                        // live remote node was modified; the remote copy is then restored locally
                        // with its live descendants.
                        AddToList(this.assetsToPull, remoteMatch);
                    }
                }
                else if (localAsset.Deleted == null)
                {
                    AddToList(this.assetsToPush, localAsset);
                }
            }

            foreach (var remoteAsset in remote)
            {
                // Remote-only live nodes are pulled with their live descendants; remote-only
                // deleted nodes are ignored.
                if (remoteAsset.Deleted == null && !localByName.ContainsKey(remoteAsset.Name))
                {
                    AddToList(this.assetsToPull, remoteAsset);
                }
            }
        }

        // Any property other than "all", or any token other than a property name or the closing
        // brace, throws InvalidDataException.
        using (var reader = new JsonTextReader(new StreamReader(stream, PrivobexLib.UTF8Encoding)))
        {
            if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                throw new InvalidDataException();

            List<RemoteAsset> assets = null;

            // Cancellation stops reading early. If that happens before "all" is read, assets stays
            // null and the check below throws.
            while (reader.Read() && !cancellationToken.IsCancellationRequested)
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    if (reader.Value?.ToString() == "all")
                    {
                        if (!reader.Read() || reader.TokenType != JsonToken.StartArray)
                            throw new InvalidDataException();

                        assets = this.ReadRemoteAssets(reader);
                    }
                    else
                    {
                        throw new InvalidDataException();
                    }
                }
                else if (reader.TokenType == JsonToken.EndObject)
                {
                    break;
                }
                else
                {
                    throw new InvalidDataException();
                }
            }

            if (assets == null)
                throw new InvalidDataException();

            if (Config.HasContentFilter)
                applyFilter(assets);

            // The comparison starts at the root level of the local tree, which is built from the
            // feed's database rows.
            var localAssets = this.GetLocalAssets();

            checkFolder(localAssets, assets);

            // Direction flags are applied only after the full comparison, so the comparison logic
            // does not depend on which directions are enabled.
            if (!Config.PullContent)
                this.assetsToPull.Clear();
            if (!Config.PullDeletes)
                this.localDeletes.Clear();
            if (!Config.PushContent)
                this.assetsToPush.Clear();
            if (!Config.PushDeletes)
                this.remoteDeletes.Clear();

            // A bitwise OR of the four counts is nonzero exactly when at least one count is
            // nonzero, e.g. 0|3|0|0 = 3.
            return ValueTask.FromResult((assetsToPull.Count | assetsToPush.Count | localDeletes.Count | remoteDeletes.Count) != 0);
        }
    }

    /// <summary>
    /// Empties the lists in order: local deletes, remote deletes, pulls, pushes. Deletes run
    /// deepest level first so children go before their folders. Pulls and pushes run shallowest
    /// first so a folder exists before its contents.
    /// </summary>
    protected override async Task ReplicateAsync(CancellationToken cancellationToken)
    {
        this.localDeletes.Sort(RemoteAsset.CompareLevelDescending);
        foreach (var item in this.localDeletes)
        {
            this.SetHeartbeat();
            if (item is RemoteAssetFile)
                await this.Feed.DeleteFileAsync(item.FullPath, false);
            else
                await this.Feed.DeleteDirectoryAsync(item.FullPath, true);
        }

        // Setting an emptied list to null lets AnythingLeft ignore it.
        this.localDeletes = null;

        this.remoteDeletes.Sort(RemoteAsset.CompareLevelDescending);
        foreach (var item in this.remoteDeletes.ToList())
        {
            // Each node is removed before its request is sent. The request for the final node of
            // the final non-empty list therefore sees AnythingLeft as false and carries the
            // completion header.
            this.remoteDeletes.Remove(item);
            await this.DeleteRemoteAssetAsync(item);
        }

        this.remoteDeletes = null;

        this.assetsToPull.Sort(RemoteAsset.CompareLevelAscending);
        foreach (var item in this.assetsToPull.ToList())
        {
            this.assetsToPull.Remove(item);
            await this.PullRemoteAssetAsync(item);
        }

        this.assetsToPull = null;

        this.assetsToPush.Sort(RemoteAsset.CompareLevelAscending);
        foreach (var item in this.assetsToPush.ToList())
        {
            this.assetsToPush.Remove(item);
            await this.PushRemoteAssetAsync(item);
        }

        this.assetsToPush = null;
    }

    /// <summary>
    /// Appends a node, or with childrenOnly only its descendants, and recurses into folders.
    /// Deleted children, and with them their whole subtrees, are skipped. For a folder a holding
    /// live b.txt and deleted folder c, the list gains a and a/b.txt.
    /// </summary>
    private static void AddToList(List<RemoteAsset> list, RemoteAsset item, bool childrenOnly = false)
    {
        if (!childrenOnly)
            list.Add(item);

        if (item is RemoteAssetFolder folder)
        {
            foreach (var child in folder.Children)
            {
                if (child.Deleted == null)
                    AddToList(list, child);
            }
        }
    }

    /// <summary>
    /// Loads every asset row of the feed in one query and groups the rows by parent id, with -1
    /// standing for the root. It then rebuilds the tree recursively from the root group. Modified
    /// falls back to the creation date when no modification date is stored.
    /// </summary>
    private IReadOnlyList<RemoteAsset> GetLocalAssets()
    {
        var context = DB.Context.Default;
        var assetsByFolder = context.Assets_GetItems(feedId: this.FeedId, includeProperties: true, includeMetadata: true)
            .ToLookup(a => a.Parent_AssetItem_Id ?? -1);

        List<RemoteAsset> getAssets(IEnumerable<AssetItems_Extended> items)
        {
            var assets = new List<RemoteAsset>();
            foreach (var item in items)
            {
                if (item.Directory_Indicator)
                {
                    var children = getAssets(assetsByFolder[item.AssetItem_Id]);
                    assets.Add(new RemoteAssetFolder(item.AssetItem_Name, item.Modified_Date ?? item.Created_Date, item.Deleted_Date, children));
                }
                else
                {
                    // A live file row with no stored size gets ForceOverwrite. The comparison then
                    // pulls it and keeps ContentChanged set even when the hashes match.
                    assets.Add(new RemoteAssetFile(item.AssetItem_Name, item.Modified_Date ?? item.Created_Date, item.Deleted_Date, item.SHA1Hash_Bytes,
                        forceOverwrite: item.Deleted_Date == null && item.AssetItem_Size == null));
                }
            }

            return assets;
        }

        return getAssets(assetsByFolder[-1]);
    }
    /// <summary>
    /// Reads the elements of an array whose StartArray token the caller already consumed, stopping
    /// at EndArray. Any element that is not an object throws InvalidDataException.
    /// </summary>
    private List<RemoteAsset> ReadRemoteAssets(JsonTextReader reader)
    {
        var assets = new List<RemoteAsset>();

        while (reader.Read())
        {
            if (reader.TokenType == JsonToken.StartObject)
            {
                var asset = this.ReadRemoteAsset(reader);
                if (asset != null)
                    assets.Add(asset);
            }
            else if (reader.TokenType == JsonToken.EndArray)
            {
                break;
            }
            else
            {
                throw new InvalidDataException();
            }
        }

        return assets;
    }

    /// <summary>
    /// Sends the stored metadata as a JSON body in a PUT to the metadata endpoint. If the content
    /// changed and could not be inlined, it then uploads the content separately.
    /// </summary>
    private async Task PushRemoteAssetAsync(RemoteAsset asset, CancellationToken cancellationToken = default)
    {
        this.LogInformation("Pushing " + asset.FullPath + " to target...");

        // The local database record for the path, not the snapshot taken during the comparison,
        // supplies the dates, content type and metadata that are sent.
        var (dbAsset, metadata, contentType, hash) = AssetFeed.GetAssetItemFromXml(await DB.Assets_GetItemFromPathAsync(
                this.FeedId,
                asset.FullPath,
                includeProperties: YNIndicator.No,
                includeMetadata: YNIndicator.No
            ));

        // Only files whose content is marked changed carry content; folders and hash-matched files
        // send metadata only.
        bool needsContent = (asset is RemoteAssetFile f) && f.ContentChanged;

        using var request = this.CreateAssetRequest(asset, metadata: true);
        request.Method = HttpMethod.Put;

        var headers = new StringWriter();
        using (var writer = new JsonTextWriter(headers) { CloseOutput = false })
        {
            writer.WriteStartObject();
            writer.WritePropertyName("created");
            // Dates travel as DateTime tick counts, the form PullRemoteAssetAsync reads back as
            // UTC.
            writer.WriteValue(dbAsset.Created_Date.Ticks);
            writer.WritePropertyName("modified");
            writer.WriteValue((dbAsset.Modified_Date ?? dbAsset.Created_Date).Ticks);
            writer.WritePropertyName("directory");
            writer.WriteValue((bool)dbAsset.Directory_Indicator);
            if (metadata.Count > 0)
            {
                writer.WritePropertyName("userMetadata");
                writer.WriteStartObject();
                foreach (var item in metadata)
                {
                    writer.WritePropertyName(item.Key_Name);
                    writer.WriteStartObject();
                    writer.WritePropertyName("value");
                    writer.WriteValue(item.Value_Text);
                    writer.WritePropertyName("includeInResponseHeader");
                    writer.WriteValue(item.IncludeInResponseHeader_Boolean);
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
            }
            if (!dbAsset.Directory_Indicator)
            {
                writer.WritePropertyName("contentType");
                writer.WriteValue(dbAsset.ContentType_Text);
                // A null size compares false here, so an unsized file is never inlined. Inlining
                // clears needsContent, which skips the second upload.
                if (dbAsset.AssetItem_Size <= MaxInlineSize && needsContent)
                {
                    writer.WritePropertyName("content");

                    using var source = await this.Feed.OpenFileAsync(asset.FullPath);
                    using var buffer = new MemoryStream();
                    await source.CopyToAsync(buffer);

                    writer.WriteValue(Convert.ToBase64String(buffer.ToArray()));
                    needsContent = false;
                }
            }
            writer.WriteEndObject();
        }

        using var headerContent = new StringContent(headers.ToString(), PrivobexLib.UTF8Encoding, "application/json");
        request.Content = headerContent;
        this.SetHeartbeat();

        using (var response = await this.Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
        }

        this.SetHeartbeat();

        // Changed files that were too large or unsized are uploaded through the content endpoint,
        // possibly in chunks.
        if (needsContent)
        {
            using var source = await this.Feed.OpenFileAsync(asset.FullPath);

            await this.HandlePossiblyChunkedUploadAsync(() => this.CreateAssetRequest(asset, false), source, cancellationToken);
            this.SetHeartbeat();
        }
    }
    /// <summary>
    /// Fetches the remote metadata, asking for inline content when the file content changed, and
    /// writes the folder or file record locally. When no inline content comes back, it falls back
    /// to a separate download that may be chunked.
    /// </summary>
    private async Task PullRemoteAssetAsync(RemoteAsset asset, CancellationToken cancellationToken = default)
    {
        this.LogInformation("Fetching " + asset.FullPath + " from target...");

        bool needsMetadata = true;
        bool needsContent = (asset is RemoteAssetFile f) && f.ContentChanged;

        using var request = this.CreateAssetRequest(asset, metadata: needsMetadata, includeContent: needsContent);

        this.SetHeartbeat();

        using (var response = await this.Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
        {
            if (this.Verbose)
                this.LogDebug("HTTP Response: " + (int)response.StatusCode);

            response.EnsureSuccessStatusCode();

            var stream = await response.Content.ReadAsStreamAsync();

            JObject headers;
            DateTime created;
            DateTime modified;
            List<AssetItemMetadataEntry> metadata;

            using (var reader = new JsonTextReader(new StreamReader(stream, PrivobexLib.UTF8Encoding)))
            {
                headers = JObject.Load(reader);
                // The created and modified values are tick counts and are interpreted as UTC.
                created = new DateTime((long)headers.Property("created"), DateTimeKind.Utc);
                modified = new DateTime((long)headers.Property("modified"), DateTimeKind.Utc);

                metadata = null;
                if (headers.Property("userMetadata")?.Value is JObject metadataObj)
                {
                    metadata = new List<AssetItemMetadataEntry>();
                    foreach (var item in metadataObj.Properties())
                    {
                        if (item.Value is JObject entry)
                        {
                            var key = item.Name;
                            var value = (string)entry.Property("value");
                            // A missing includeInResponseHeader value counts as false.
                            var include = ((bool?)entry.Property("includeInResponseHeader")) == true;
                            metadata.Add(new AssetItemMetadataEntry { Key_Name = key, Value_Text = value, IncludeInResponseHeader_Boolean = include });
                        }
                    }
                }

                if (!(bool)headers.Property("directory"))
                {
                    var size = (long)headers.Property("size");
                    var mimeType = (string)headers.Property("contentType");
                    var downloadsCount = (int)headers.Property("downloads");
                    var lastDownloaded = (DateTime?)headers.Property("lastDownloaded");
                    var contentString = (string)headers.Property("content");

                    // A present but empty content string means an empty file and is written from
                    // Stream.Null. A missing property leaves contentString null, so the content is
                    // downloaded further down.
                    if (needsContent && contentString != null)
                    {
                        using (var contentStream = contentString.Length > 0 ? new MemoryStream(Convert.FromBase64String(contentString), writable: false) : Stream.Null)
                        {
                            await this.Feed.CreateFileAsync(asset.FullPath, true, contentStream, mimeType, modified, created, metadata);
                            needsContent = false;
                        }
                    }
                    else
                    {
                        // Without inline content the record is written with no content stream.
                        // needsContent, still true for a changed file, then triggers the download
                        // below.
                        await this.Feed.CreateFileAsync(asset.FullPath, true, null, mimeType, modified, created, metadata);
                    }
                }
                else
                {
                    await this.Feed.CreateDirectoryAsync(asset.FullPath, created, modified, metadata);
                }
            }

        }

        if (needsContent)
        {
            this.SetHeartbeat();

            // The downloaded stream is stored together with the hash taken from the remote
            // listing.
            await this.HandlePossiblyChunkedDownloadAsync(
                () => this.CreateAssetRequest(asset, false),
                (s, d, t, r) => this.Feed.CreateFileAsync(asset.FullPath, true, s, sha1Hash: (asset as RemoteAssetFile)?.Hash),
                cancellationToken);
        }

        this.SetHeartbeat();
        this.LogInformation(asset.FullPath + " fetched.");
    }
    /// <summary>
    /// Issues a DELETE against the content endpoint for the node's path and fails on any
    /// non-success status.
    /// </summary>
    private async Task DeleteRemoteAssetAsync(RemoteAsset asset, CancellationToken cancellationToken = default)
    {
        this.LogInformation("Deleting " + asset.FullPath + " from target...");

        using var request = this.CreateAssetRequest(asset, false);
        request.Method = HttpMethod.Delete;
        using (var response = await this.Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
        }

        this.SetHeartbeat();
        this.LogInformation(asset.FullPath + " deleted from target.");
    }

    /// <summary>
    /// Parses one asset object with single-letter keys: n for name, h for base64 hash, m for
    /// modified date, d for deleted date and c for the child array. An unknown key or an unexpected
    /// token type throws InvalidDataException.
    /// </summary>
    private RemoteAsset ReadRemoteAsset(JsonTextReader reader)
    {
        string name = null;
        byte[] hash = null;
        DateTime? modified = null;
        DateTime? deleted = null;
        List<RemoteAsset> children = null;

        while (reader.Read())
        {
            if (reader.TokenType == JsonToken.PropertyName)
            {
                string p = reader.Value?.ToString();
                switch (p)
                {
                    case "n":
                        if (!reader.Read() || reader.TokenType != JsonToken.String)
                            throw new InvalidDataException();

                        name = reader.Value?.ToString();
                        if (string.IsNullOrEmpty(name))
                            throw new InvalidDataException();
                        break;
                    case "h":
                        if (!reader.Read() || reader.TokenType != JsonToken.String)
                            throw new InvalidDataException();

                        var hashString = reader.Value?.ToString();
                        // A blank hash string leaves hash null.
                        if (!string.IsNullOrWhiteSpace(hashString))
                            hash = Convert.FromBase64String(hashString);
                        break;
                    case "m":
                        if (!reader.Read() || reader.TokenType != JsonToken.Date)
                            throw new InvalidDataException();

                        modified = reader.Value as DateTime?;
                        break;
                    case "d":
                        if (!reader.Read() || reader.TokenType != JsonToken.Date)
                            throw new InvalidDataException();

                        deleted = reader.Value as DateTime?;
                        break;
                    case "c":
                        if (!reader.Read() || reader.TokenType != JsonToken.StartArray)
                            throw new InvalidDataException();

                        children = this.ReadRemoteAssets(reader);
                        break;
                    default:
                        throw new InvalidDataException();
                }
            }
            else if (reader.TokenType == JsonToken.EndObject)
            {
                break;
            }
            else
            {
                throw new InvalidDataException();
            }
        }

        if (string.IsNullOrEmpty(name))
            throw new InvalidDataException();

        // Modified falls back to the deletion date, so a deleted node may omit m; a node with
        // neither date throws.
        modified ??= deleted ?? throw new InvalidDataException();

        // A c property, even an empty array, makes the node a folder. Without it the node is a
        // file, and its ForceOverwrite is always false.
        if (children == null)
            return new RemoteAssetFile(name, modified.Value, deleted, hash, false);
        else
            return new RemoteAssetFolder(name, modified.Value, deleted, children);
    }
    /// <summary>
    /// Builds a GET to the metadata or content endpoint of the remote feed, with the escaped full
    /// path as a query value; callers switch the method for PUT or DELETE. For path docs/a b.txt
    /// with metadata false, the URL ends in /asset?path=docs%2Fa%20b.txt.
    /// </summary>
    private HttpRequestMessage CreateAssetRequest(RemoteAsset asset, bool metadata, bool includeContent = false)
    {
        string uri = this.Config.RemoteUrl.TrimEnd('/');

        if (metadata)
            uri += "/asset-metadata?";
        else
            uri += "/asset?";

        uri += "path=" + Uri.EscapeDataString(asset.FullPath);

        if (includeContent)
            uri += "&includeContent=true";

        var request = this.NewHttpRequestMessage(HttpMethod.Get, uri);

        if (this.ExecutionId != null && !string.IsNullOrEmpty(ProGetConfig.Web.BaseUrl))
            request.Headers.Add("X-ProGet-ExecutionLogUrl", $"{ProGetConfig.Web.BaseUrl.TrimEnd('/')}/executions/execution-details?executionId={this.ExecutionId}");

        // Marks the request as the last one of the run once every work list is empty or null.
        if (!this.AnythingLeft)
            request.Headers.Add("X-ProGet-ReplicationComplete", "true");

        // The status and state headers carry fixed strings. The run date falls back to the current
        // UTC time when no start date is recorded.
        if (this.ExecutionId != null)
        {
            request.Headers.Add("X-ProGet-LastExecutionId", this.ExecutionId?.ToString());
            request.Headers.Add("X-ProGet-LastExecutionStatus", "S");
            request.Headers.Add("X-ProGet-LastExecutionState", "X");
            request.Headers.Add("X-ProGet-LastExecutionRunDate", (this.ExecutionStartDate ?? DateTime.UtcNow).ToString("o"));
        }

        return request;
    }

    /// <summary>
    /// A node of either tree. Parent is assigned by the constructor of the containing
    /// RemoteAssetFolder, so path and depth are only correct once the node sits inside its folder.
    /// </summary>
    private abstract class RemoteAsset
    {
        protected RemoteAsset(string name, DateTime modified, DateTime? deleted)
        {
            this.Name = name;
            this.Modified = modified;
            this.Deleted = deleted;
        }

        public string Name { get; }
        public DateTime Modified { get; }
        public DateTime? Deleted { get; }

        public RemoteAssetFolder Parent { get; set; }
        /// <summary>
        /// Walks up the Parent chain and joins the names from the root down with '/'. A root-level
        /// node returns its bare name.
        /// </summary>
        public string FullPath
        {
            get
            {
                if (this.Parent == null)
                    return this.Name;

                var names = new List<string>();
                for (RemoteAsset item = this; item != null; item = item.Parent)
                {
                    names.Add(item.Name);
                }

                names.Reverse();
                return string.Join("/", names);
            }
        }
        /// <summary>
        /// Counts ancestor folders: a root node is level 0, and a/b/c.txt is level 2.
        /// ReplicateAsync sorts by this value to order deletes and creates.
        /// </summary>
        public int Level
        {
            get
            {
                int level = 0;
                for (RemoteAssetFolder p = this.Parent; p != null; p = p.Parent)
                    level++;
                return level;
            }
        }

        /// <summary>
        /// Folders never force an overwrite; RemoteAssetFile overrides this with a value set at
        /// construction.
        /// </summary>
        public virtual bool ForceOverwrite => false;

        public static int CompareLevelAscending(RemoteAsset a, RemoteAsset b) => a.Level.CompareTo(b.Level);
        public static int CompareLevelDescending(RemoteAsset a, RemoteAsset b) => -CompareLevelAscending(a, b);
    }
    private sealed class RemoteAssetFile : RemoteAsset
    {
        public RemoteAssetFile(string name, DateTime modified, DateTime? deleted, byte[] hash, bool forceOverwrite)
            : base(name, modified, deleted)
        {
            this.Hash = hash;
            this.ForceOverwrite = forceOverwrite;
        }

        public byte[] Hash { get; }
        public override bool ForceOverwrite { get; }
        /// <summary>
        /// Starts true and is cleared only by the comparison when both sides' hashes match. Its
        /// value decides whether a push or pull moves content.
        /// </summary>
        public bool ContentChanged { get; set; } = true;
    }
    /// <summary>
    /// Sets each child's Parent to itself, so the tree is linked as it is built from the leaves
    /// upward.
    /// </summary>
    private sealed class RemoteAssetFolder : RemoteAsset
    {
        public RemoteAssetFolder(string name, DateTime modified, DateTime? deleted, List<RemoteAsset> children)
            : base(name, modified, deleted)
        {
            this.Children = children;
            foreach (var child in children)
            {
                child.Parent = this;
            }
        }

        public List<RemoteAsset> Children { get; }
    }
}

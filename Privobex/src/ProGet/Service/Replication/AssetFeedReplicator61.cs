/*
 * Compares a feed's tree of asset files and folders with a remote instance's tree and copies the
 * differences in both directions. ProcessRemoteFeedState parses the remote tree from JSON and
 * builds the local tree from the database. It then walks both trees by name to fill four work
 * lists, and configuration flags empty the lists for disabled directions. The lists are filled
 * only there, so ReplicateAsync acts on whatever that step left. ReplicateAsync drains the lists
 * in a fixed order: local deletes, remote deletes, pulls, then pushes. Every HTTP request is built
 * by CreateAssetRequest, which adds a replication-complete header once the work lists are empty or
 * nulled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Privobex;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.Service.Replication
{
    internal sealed class AssetFeedReplicator61 : FeedReplicator61
    {
        /// <summary>
        /// Files up to 24 * 1024 = 24576 bytes travel base64-encoded inside the metadata JSON on
        /// push. Larger files go through a separate content request.
        /// </summary>
        private const int MaxInlineSize = 24 * 1024;

        /// <summary>
        /// The work lists are filled by ProcessRemoteFeedState and emptied by ReplicateAsync.
        /// assetsToPush and localDeletes hold local tree nodes, while assetsToPull and
        /// remoteDeletes hold remote tree nodes, so FullPath and ContentChanged come from the
        /// matching side.
        /// </summary>
        private List<RemoteAsset> assetsToPush = new List<RemoteAsset>();
        private List<RemoteAsset> assetsToPull = new List<RemoteAsset>();
        private List<RemoteAsset> localDeletes = new List<RemoteAsset>();
        private List<RemoteAsset> remoteDeletes = new List<RemoteAsset>();

        public AssetFeedReplicator61(FeedReplicatorInput input)
            : base(input)
        {
        }

        private AssetFeed Feed => (AssetFeed)base.Feed;
        /// <summary>
        /// ReplicateAsync nulls each list once it is finished with it. The null-conditional check
        /// makes a null list count as empty, because a lifted comparison of null with 0 is false.
        /// </summary>
        private bool AnythingLeft
        {
            get
            {
                return
                    this.assetsToPush?.Count > 0 ||
                    this.assetsToPull?.Count > 0 ||
                    this.localDeletes?.Count > 0 ||
                    this.remoteDeletes?.Count > 0;
            }
        }

        /// <summary>
        /// The expected input is an object whose only property is "all", an array of asset entries.
        /// Any other property or token raises InvalidDataException. The method returns true when at
        /// least one work list is non-empty after the configuration filters are applied.
        /// </summary>
        protected override bool ProcessRemoteFeedState(JsonTextReader reader, CancellationToken cancellationToken)
        {
            if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                throw new InvalidDataException();

            IReadOnlyList<RemoteAsset> remoteAssets = null;

            // The loop also stops when cancellation is requested. If that happens before "all" has
            // been read, remoteAssets is still null and the check below throws.
            while (reader.Read() && !cancellationToken.IsCancellationRequested)
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    switch (reader.Value?.ToString())
                    {
                        case "all":
                            if (!reader.Read() || reader.TokenType != JsonToken.StartArray)
                                throw new InvalidDataException();
                            remoteAssets = ReadRemoteAssets(reader);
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

            if (remoteAssets == null)
                throw new InvalidDataException();

            // The local tree is rebuilt from the database on each call, so every node starts with
            // ContentChanged set to true.
            var localAssets = this.GetLocalAssets();

            checkFolder(localAssets, remoteAssets);

            // Walks one folder level of both trees and recurses into pairs of matching subfolders.
            // Names match ignoring case, so two siblings whose names differ only in case make
            // ToDictionary throw.
            void checkFolder(IReadOnlyList<RemoteAsset> local, IReadOnlyList<RemoteAsset> remote)
            {
                var localDictionary = local.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
                var remoteDictionary = remote.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

                foreach (var localItem in local)
                {
                    // if it doesn't exist on remote, push it
                    if (remoteDictionary.TryGetValue(localItem.Name, out var remoteItem))
                    {
                        // folders only care about the name and force it to get pushed
                        if (localItem.Deleted == null && remoteItem.Deleted == null)
                        {
                            // The newer Modified wins when both sides are live. Equal timestamps
                            // queue nothing, but the hash check and the recursion into children
                            // below still run.
                            if (localItem.Modified > remoteItem.Modified)
                            {
                                this.assetsToPush.Add(localItem);
                                // When a folder replaces a file of the same name, the folder
                                // itself is queued on the line above. AddToList with childrenOnly
                                // then queues its live descendants, because the other side has no
                                // children to compare them with.
                                if (localItem is RemoteAssetFolder && !(remoteItem is RemoteAssetFolder))
                                    AddToList(this.assetsToPush, localItem, true);
                            }
                            else if (localItem.Modified < remoteItem.Modified)
                            {
                                this.assetsToPull.Add(remoteItem);
                                if (remoteItem is RemoteAssetFolder && !(localItem is RemoteAssetFolder))
                                    AddToList(this.assetsToPull, remoteItem, true);
                            }

                            // if the file hash is the same, no need to transfer content
                            if (localItem is RemoteAssetFile localFile && remoteItem is RemoteAssetFile remoteFile && AH.Equals(localFile.Hash, remoteFile.Hash))
                            {
                                // Clearing ContentChanged on both nodes makes PushRemoteAssetAsync
                                // and PullRemoteAssetAsync move only metadata for this file.
                                localFile.ContentChanged = false;
                                remoteFile.ContentChanged = false;
                            }

                            // check children
                            if (localItem is RemoteAssetFolder localFolder && remoteItem is RemoteAssetFolder remoteFolder)
                                checkFolder(localFolder.Children, remoteFolder.Children);
                        }
                        // if deleted state is different, newer one wins
                        else if (localItem.Deleted.HasValue != remoteItem.Deleted.HasValue)
                        {
                            // Exactly one side is deleted here, and comparisons against the null
                            // Deleted are false. Example: local deleted at 10 and remote modified
                            // at 5 gives a remote delete. Local deleted at 3 and remote modified
                            // at 5 fails the first three tests and falls to the pull. When both
                            // sides are deleted, nothing is queued.
                            if (localItem.Deleted > remoteItem.Modified)
                                AddToList(this.remoteDeletes, remoteItem);
                            else if (remoteItem.Deleted > localItem.Modified)
                                AddToList(this.localDeletes, localItem);
                            else if (localItem.Modified > remoteItem.Deleted)
                                AddToList(this.assetsToPush, localItem);
                            else
                                AddToList(this.assetsToPull, remoteItem);
                        }
                    }
                    else
                    {
                        // only push if not deleted
                        if (localItem.Deleted == null)
                            AddToList(this.assetsToPush, localItem);
                    }
                }

                // anything left in remote should be pulled, unless it's deleted
                foreach (var remoteItem in remote)
                {
                    // Remote entries with no local name match are pulled. Remote entries that are
                    // already deleted are ignored rather than deleted locally.
                    if (remoteItem.Deleted == null && !localDictionary.ContainsKey(remoteItem.Name))
                        AddToList(this.assetsToPull, remoteItem);
                }
            }

            // The direction filters run after the diff, so a disabled direction still influences
            // which direction an item was assigned to. Its list is simply emptied.
            if (!this.Config.PullContent)
                this.assetsToPull.Clear();

            if (!this.Config.PullDeletes)
                this.localDeletes.Clear();

            if (!this.Config.PushContent)
                this.assetsToPush.Clear();

            if (!this.Config.PushDeletes)
                this.remoteDeletes.Clear();

            // Counts are never negative, so the bitwise OR is non-zero exactly when at least one
            // list has entries.
            return (this.assetsToPull.Count | this.assetsToPush.Count | this.localDeletes.Count | this.remoteDeletes.Count) != 0;
        }

        protected override async Task ReplicateAsync(CancellationToken cancellationToken)
        {
            // Deepest-first ordering removes children before their parent folder. Local deletes
            // make no HTTP request, so nulling this list only after its loop does not affect any
            // header.
            this.localDeletes.Sort(RemoteAsset.CompareLevelDescending);
            foreach (var item in this.localDeletes)
            {
                this.SetHeartbeat();
                if (item is RemoteAssetFile)
                    await this.Feed.DeleteFileAsync(item.FullPath, false);
                else
                    await this.Feed.DeleteDirectoryAsync(item.FullPath, true);
            }
            // Nulling each finished list makes AnythingLeft ignore it. Each list is nulled just
            // before its last item is handled, so the requests for the last items carry the
            // replication-complete header.
            this.localDeletes = null;


            this.remoteDeletes.Sort(RemoteAsset.CompareLevelDescending);
            var remainingDeletes = this.remoteDeletes.Count;
            foreach (var item in this.remoteDeletes)
            {
                // foreach keeps its enumerator on the original list, so nulling the field does not
                // stop the loop. With three items the counter goes 2, 1, 0, and the field is
                // nulled just before the third request. That request carries the complete header
                // only if the pull and push lists are already empty.
                if (--remainingDeletes == 0)
                    this.remoteDeletes = null;
                await this.DeleteRemoteAssetAsync(item);
            }
            // This covers an empty list, where the loop body never ran to null the field.
            this.remoteDeletes = null;

            // Shallowest-first ordering creates parent folders before anything inside them, both
            // for pulls here and for pushes below.
            this.assetsToPull.Sort(RemoteAsset.CompareLevelAscending);
            var remainingPulls = this.assetsToPull.Count;
            foreach (var item in this.assetsToPull)
            {
                if (--remainingPulls == 0)
                    this.assetsToPull = null;
                await this.PullRemoteAssetAsync(item);
            }
            this.assetsToPull = null;

            this.assetsToPush.Sort(RemoteAsset.CompareLevelAscending);
            var remainingPushes = this.assetsToPush.Count;
            foreach (var item in this.assetsToPush)
            {
                if (--remainingPushes == 0)
                    this.assetsToPush = null;
                await this.PushRemoteAssetAsync(item);
            }
            this.assetsToPush = null;
        }

        /// <summary>
        /// Recursively adds a node and every live descendant. Deleted children and their whole
        /// subtrees are skipped. With childrenOnly set, only the node itself is left out, and its
        /// descendants are still added in full.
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

        private IReadOnlyList<RemoteAsset> GetLocalAssets()
        {
            var db = DB.Context.Default;
            // Root items have no parent id and are grouped under -1. Looking up a folder id with
            // no children yields an empty sequence, not an error.
            var assetsByFolder = db.Assets_GetItems(feedId: this.FeedId, directoriesOnly: true, filesOnly: true).ToLookup(a => a.Parent_AssetItem_Id ?? -1);

            // Builds one folder level from its database rows and recurses through the lookup for
            // each directory row. The nodes' Parent links are set when the enclosing
            // RemoteAssetFolder is constructed.
            IReadOnlyList<RemoteAsset> getAssets(IEnumerable<AssetItems> items)
            {
                List<RemoteAsset> assets = null;
                foreach (var item in items)
                {
                    if (assets == null)
                        assets = new List<RemoteAsset>();

                    if (item.Directory_Indicator)
                    {
                        var children = getAssets(assetsByFolder[item.AssetItem_Id]);

                        // Items never modified fall back to their creation date, so Modified
                        // always has a value for the timestamp comparisons in checkFolder.
                        assets.Add(new RemoteAssetFolder(item.AssetItem_Name, item.Modified_Date ?? item.Created_Date, item.Deleted_Date, children));
                    }
                    else
                    {
                        assets.Add(new RemoteAssetFile(item.AssetItem_Name, item.Modified_Date ?? item.Created_Date, item.Deleted_Date, (byte[])item.SHA1Hash_Bytes));
                    }
                }

                // An empty level becomes an empty array rather than null, because
                // RemoteAssetFolder iterates its children in the constructor.
                return assets?.ToArray() ?? PrivobexLib.EmptyArray<RemoteAsset>();
            }

            return getAssets(assetsByFolder[-1]);
        }
        /// <summary>
        /// Called after the StartArray token has been consumed. It reads object elements until
        /// EndArray, and any other token throws. It recurses indirectly through ReadRemoteAsset for
        /// nested "c" arrays.
        /// </summary>
        private IReadOnlyList<RemoteAsset> ReadRemoteAssets(JsonTextReader reader)
        {
            List<RemoteAsset> assets = null;

            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.StartObject)
                {
                    if (assets == null)
                        assets = new List<RemoteAsset>();
                    assets.Add(this.ReadRemoteAsset(reader));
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

            return assets?.ToArray() ?? PrivobexLib.EmptyArray<RemoteAsset>();
        }

        /// <summary>
        /// Reloads the item from the local database by path, so the pushed timestamps, metadata and
        /// content type come from the database row rather than from the tree node.
        /// </summary>
        private async Task PushRemoteAssetAsync(RemoteAsset asset, CancellationToken cancellationToken = default(CancellationToken))
        {
            this.LogInformation("Pushing " + asset.FullPath + " to target...");

            var item = await DB.Assets_GetItemFromPathAsync(this.FeedId, asset.FullPath, metadata: false, content: false);
            var file = item.AssetItems;

            var remoteAssetFile = asset as RemoteAssetFile;
            // Folders never carry content. Files whose hash matched the remote side have
            // ContentChanged cleared and upload metadata only.
            var needsContent = remoteAssetFile != null && remoteAssetFile.ContentChanged;

            // perform metadata upload
            using (var request = this.CreateAssetRequest(asset, true))
            {
                request.Method = HttpMethod.Put;

                var text = new StringWriter();
                using (var writer = new JsonTextWriter(text) { CloseOutput = false })
                {
                    writer.WriteStartObject();

                    writer.WritePropertyName("created");
                    writer.WriteValue(file.Created_Date.Ticks);

                    writer.WritePropertyName("modified");
                    writer.WriteValue((file.Modified_Date ?? file.Created_Date).Ticks);

                    writer.WritePropertyName("directory");
                    writer.WriteValue((bool)file.Directory_Indicator);

                    if (item.AssetItemMetadata.Count > 0)
                    {
                        writer.WritePropertyName("userMetadata");
                        writer.WriteStartObject();

                        foreach (var meta in item.AssetItemMetadata)
                        {
                            writer.WritePropertyName(meta.Key_Name);
                            writer.WriteStartObject();
                            writer.WritePropertyName("value");
                            writer.WriteValue(meta.Value_Text);
                            writer.WritePropertyName("includeInResponseHeader");
                            writer.WriteValue(meta.IncludeInResponseHeader_Boolean);
                            writer.WriteEndObject();
                        }

                        writer.WriteEndObject();
                    }

                    if (!file.Directory_Indicator)
                    {
                        writer.WritePropertyName("contentType");
                        writer.WriteValue(file.ContentType_Text);

                        // Small changed files are embedded in the metadata PUT, and needsContent
                        // is cleared so the separate upload below is skipped. Example: a
                        // 10000-byte changed file goes inline, while a 30000-byte one is sent
                        // afterwards through HandlePossiblyChunkedUploadAsync.
                        if (file.AssetItem_Size <= MaxInlineSize && needsContent)
                        {
                            writer.WritePropertyName("content");
                            using (var source = await this.Feed.OpenFileAsync(asset.FullPath, FileAccessHints.Default))
                            using (var buffer = new MemoryStream())
                            {
                                await source.CopyToAsync(buffer);
                                writer.WriteValue(Convert.ToBase64String(buffer.ToArray()));
                                needsContent = false;
                            }
                        }
                    }

                    writer.WriteEndObject();
                }

                // The metadata PUT must succeed before any separate content upload starts.
                // EnsureSuccessStatusCode throws on a non-success status, which skips that upload.
                using (var content = new StringContent(text.ToString(), PrivobexLib.UTF8Encoding, "application/json"))
                {
                    request.Content = content;

                    this.SetHeartbeat();
                    using (var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                    }
                    this.SetHeartbeat();

                    if (needsContent)
                    {
                        using (var source = await this.Feed.OpenFileAsync(asset.FullPath, FileAccessHints.Default))
                        {
                            // The factory builds a content request, not a metadata request, so
                            // each request the upload helper sends targets the /asset endpoint.
                            await this.HandlePossiblyChunkedUploadAsync(() => this.CreateAssetRequest(asset, false), source, cancellationToken);
                        }

                        this.SetHeartbeat();
                    }
                }
            }
        }
        private async Task PullRemoteAssetAsync(RemoteAsset asset, CancellationToken cancellationToken = default(CancellationToken))
        {
            this.LogInformation("Fetching " + asset.FullPath + " from target...");

            var remoteAssetFile = asset as RemoteAssetFile;
            // Asking for includeContent only when content changed lets the server return small
            // files inline in the metadata response.
            var needsContent = remoteAssetFile != null && remoteAssetFile.ContentChanged;

            // perform metadata download
            using (var request = this.CreateAssetRequest(asset, metadata: true, includeContent: needsContent))
            {
                this.SetHeartbeat();
                using (var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    if (this.Verbose)
                        this.LogDebug("HTTP Response: " + (int)response.StatusCode);

                    response.EnsureSuccessStatusCode();

                    var text = await response.Content.ReadAsStreamAsync();
                    using (var reader = new JsonTextReader(new StreamReader(text, PrivobexLib.UTF8Encoding)))
                    {
                        var obj = JObject.Load(reader);

                        // Timestamps arrive as tick counts, the same form PushRemoteAssetAsync
                        // writes, and are read as UTC.
                        var created = new DateTime((long)obj.Property("created"), DateTimeKind.Utc);
                        var modified = new DateTime((long)obj.Property("modified"), DateTimeKind.Utc);

                        var metadataEntries = (List<AssetItemMetadataEntry>)null;
                        // Entries in userMetadata whose values are not objects are skipped. A
                        // missing includeInResponseHeader defaults to false.
                        if (obj.Property("userMetadata")?.Value is JObject userMetadata)
                        {
                            metadataEntries = new List<AssetItemMetadataEntry>();

                            foreach (var meta in userMetadata.Properties())
                            {
                                if (meta.Value is JObject md)
                                {
                                    var key = meta.Name;
                                    var value = (string)md.Property("value");
                                    var inc = ((bool?)md.Property("includeInResponseHeader")).GetValueOrDefault();

                                    metadataEntries.Add(new AssetItemMetadataEntry
                                    {
                                        Key_Name = key,
                                        Value_Text = value,
                                        IncludeInResponseHeader_Boolean = inc
                                    });
                                }
                            }
                        }

                        var directory = (bool)obj.Property("directory");
                        if (!directory)
                        {
                            var size = (long)obj.Property("size");
                            var contentType = (string)obj.Property("contentType");
                            var downloads = (int)obj.Property("downloads");
                            var lastDownloaded = (DateTime?)obj.Property("lastDownloaded");

                            var content = (string)obj.Property("content");
                            // Inline content is written together with the metadata, and
                            // needsContent is cleared. An empty string produces a zero-length file
                            // through Stream.Null.
                            if (needsContent && content != null)
                            {
                                // serve up the buffered content we got back
                                using (var contentStream = content.Length > 0 ? new MemoryStream(Convert.FromBase64String(content), false) : Stream.Null)
                                {
                                    await this.Feed.CreateFileAsync(asset.FullPath, true, contentStream, contentType, modified, created, metadataEntries); // overwrite
                                    needsContent = false;
                                }
                            }
                            else
                            {
                                // With no inline content, the file is created or overwritten
                                // without a content stream. A separate download follows when
                                // needsContent is still true.
                                await this.Feed.CreateFileAsync(asset.FullPath, true, null, contentType, modified, created, metadataEntries);
                            }
                        }
                        else
                        {
                            await this.Feed.CreateDirectoryAsync(asset.FullPath, created, modified, metadataEntries);
                        }
                    }
                }
                // The download helper receives a factory for content requests. Its callback writes
                // the stream to the same path with overwrite enabled.
                if (needsContent)
                {
                    this.SetHeartbeat();
                    await this.HandlePossiblyChunkedDownloadAsync(
                        () => this.CreateAssetRequest(asset, false),
                        (s, d, r) => this.Feed.CreateFileAsync(asset.FullPath, true, s),
                        cancellationToken
                    );
                }
                this.SetHeartbeat();

                this.LogInformation(asset.FullPath + " fetched.");
            }
        }

        /// <summary>
        /// Sends a DELETE to the content endpoint for the node's path. A non-success status throws
        /// and stops the remaining replication steps.
        /// </summary>
        private async Task DeleteRemoteAssetAsync(RemoteAsset asset, CancellationToken cancellationToken = default(CancellationToken))
        {
            this.LogInformation("Deleting " + asset.FullPath + " from target...");

            using (var request = this.CreateAssetRequest(asset, false))
            {
                request.Method = HttpMethod.Delete;
                using (var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                }
                this.SetHeartbeat();

                this.LogInformation(asset.FullPath + " deleted from target.");
            }
        }

        /// <summary>
        /// Reads one object whose properties are "n" (name), "h" (base64 hash), "m" and "d"
        /// (timestamps) and "c" (children). Any other property or token type throws.
        /// </summary>
        private RemoteAsset ReadRemoteAsset(JsonTextReader reader)
        {
            string name = null;
            byte[] hash = null;
            DateTime? modified = null;
            DateTime? deleted = null;
            IReadOnlyList<RemoteAsset> children = null;

            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    switch (reader.Value?.ToString())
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
                            var b64Hash = reader.Value?.ToString();
                            // An empty or whitespace hash leaves hash null rather than producing
                            // an empty array.
                            if (!string.IsNullOrWhiteSpace(b64Hash))
                                hash = Convert.FromBase64String(b64Hash);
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

            // Entries that only carry a deletion time use it as their Modified value. An entry
            // with neither timestamp is rejected.
            if (!modified.HasValue)
                modified = deleted;

            if (!modified.HasValue)
                throw new InvalidDataException();

            // The presence of a "c" array alone decides the node type. An empty "c" array still
            // produces a folder.
            if (children == null)
                return new RemoteAssetFile(name, modified.Value, deleted, hash);
            else
                return new RemoteAssetFolder(name, modified.Value, deleted, children);
        }

        /// <summary>
        /// Metadata requests go to /asset-metadata and content requests to /asset, with the path
        /// percent-encoded. Example: FullPath "docs/a b.txt" becomes path=docs%2Fa%20b.txt. The
        /// method defaults to GET, and callers change it for PUT and DELETE.
        /// </summary>
        private HttpRequestMessage CreateAssetRequest(RemoteAsset asset, bool metadata, bool includeContent = false)
        {
            var u = this.Config.RemoteUrl.TrimEnd('/');
            u += metadata ? "/asset-metadata?" : "/asset?";
            u += "path=" + Uri.EscapeDataString(asset.FullPath);
            if (includeContent)
                u += "&includeContent=true";

            var request = new HttpRequestMessage(HttpMethod.Get, u);
            request.Headers.Add("X-ProGet-SyncToken", this.Config.SyncToken);
            request.Headers.Add("X-ProGet-InstanceName", Environment.MachineName);
            request.Headers.Add("X-ProGet-EdgeNode", Privobex.ProGet.Licensing.LicensingInformation.IsEdgeNode.ToString());
            // The execution log header is added only when there is an execution id and a
            // configured web base URL.
            if (this.ExecutionId != null && !string.IsNullOrEmpty(ProGetConfig.Web.BaseUrl))
                request.Headers.Add(
                    "X-ProGet-ExecutionLogUrl",
                    string.Format("{0}/executions/execution-details?executionId={1}", ProGetConfig.Web.BaseUrl.TrimEnd('/'), this.ExecutionId)
                );

            // AnythingLeft is read when the request is built, so the header reflects the state of
            // the work lists at that moment, not when the request is sent.
            if (!this.AnythingLeft)
                request.Headers.Add("X-ProGet-ReplicationComplete", "true");

            return request;
        }

        /// <summary>
        /// A node of the comparison tree, built both from the local database and from the remote
        /// JSON. Parent is assigned by the enclosing folder's constructor and stays null for
        /// top-level nodes.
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
            /// Joins the names from the root down with "/". Example: file "b.txt" in folder "a"
            /// inside top-level folder "docs" gives "docs/a/b.txt".
            /// </summary>
            public string FullPath
            {
                get
                {
                    if (this.Parent == null)
                        return this.Name;

                    var names = new List<string>();
                    RemoteAsset asset = this;
                    while (asset != null)
                    {
                        names.Add(asset.Name);
                        asset = asset.Parent;
                    }
                    names.Reverse();
                    return string.Join("/", names);
                }
            }
            /// <summary>
            /// Counts ancestors, so a top-level node is 0. In the example above, "b.txt" is 2.
            /// </summary>
            public int Level
            {
                get
                {
                    var level = 0;
                    var parent = this.Parent;
                    while (parent != null)
                    {
                        level++;
                        parent = parent.Parent;
                    }
                    return level;
                }
            }

            public static int CompareLevelAscending(RemoteAsset a, RemoteAsset b) => a.Level.CompareTo(b.Level);
            /// <summary>
            /// Negating the ascending comparison puts deeper nodes first for the delete passes.
            /// </summary>
            public static int CompareLevelDescending(RemoteAsset a, RemoteAsset b) => -CompareLevelAscending(a, b);
        }
        private sealed class RemoteAssetFile : RemoteAsset
        {
            public RemoteAssetFile(string name, DateTime modified, DateTime? deleted, byte[] hash)
                : base(name, modified, deleted)
            {
                this.Hash = hash;
            }
            public byte[] Hash { get; }
            /// <summary>
            /// Starts true so that content is transferred by default. checkFolder clears it when
            /// both sides' hashes match.
            /// </summary>
            public bool ContentChanged { get; set; } = true;
        }
        private sealed class RemoteAssetFolder : RemoteAsset
        {
            /// <summary>
            /// Sets Parent on every child, which FullPath and Level depend on. children must not be
            /// null.
            /// </summary>
            public RemoteAssetFolder(string name, DateTime modified, DateTime? deleted, IReadOnlyList<RemoteAsset> children)
                : base(name, modified, deleted)
            {
                this.Children = children;
                foreach (var child in children)
                    child.Parent = this;
            }
            public IReadOnlyList<RemoteAsset> Children { get; }
        }
    }
}

/*
 * Replicates one package feed with a remote server over the feed-replication-v3 HTTP API, in both
 * directions. GetSyncStateAsync compares the remote state number with the one recorded locally.
 * When they differ, it downloads the remote list document. ProcessRemoteFeedStateAsync parses that
 * document and diffs it against local packages, symbol packages and tags, storing FeedDiffs queues
 * in fields. ReplicateAsync must run after that: it reports an in-progress status to the remote,
 * drains each kind's queues through push, pull and delete callbacks, and reports completion in a
 * finally block.
 */
using System.Collections.Frozen;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.SimpleHandlers.FeedSync;

namespace Privobex.ProGet.Service.Replication;

/// <summary>
/// Responsible for replicating a single remote feed, using the v3 replication API.
/// </summary>
internal sealed partial class PackageFeedReplicatorV2 : FeedReplicator
{
    /// <summary>
    /// Per-feed entry from the remote's feed list. Its FeedState number lets GetSyncStateAsync skip
    /// the list download when nothing has changed, and the constructor rejects input without it.
    /// </summary>
    private readonly ReplicationV3Feed remoteConfig;
    /// <summary>
    /// These three fields are filled by ProcessRemoteFeedStateAsync and consumed by ReplicateAsync,
    /// which throws while any of them is still null.
    /// </summary>
    private FeedDiffs<TinyPurl, PackageToReplicate>? packageDiffs;
    private FeedDiffs<TinyPurl, SymbolToReplicate>? symbolDiffs;
    private FeedDiffs<ReplicationTagId, TagToReplicate>? tagDiffs;
    /// <summary>
    /// Highest message level passed through Log during this run; SetRemoteStatusAsync maps it to
    /// the W, E or S status letter reported to the remote.
    /// </summary>
    private MessageLevel highestLogLevel;

    public PackageFeedReplicatorV2(FeedReplicatorInput input)
        : base(input)
    {
        // Fails at construction, since every v3 request and the state-number short-circuit depend
        // on this entry.
        this.remoteConfig = input.V3Config ?? throw new ArgumentException($"{nameof(input.V3Config)} property was not set.");
    }

    /// <summary>
    /// Cast without a check: an InvalidCastException surfaces on first use if the base Feed is not
    /// an IPackageFeed.
    /// </summary>
    private IPackageFeed PackageFeed => (IPackageFeed)this.Feed;

    /// <summary>
    /// Checks the remote feed state and returns a dictionary of feed names and their current feed state numbers.
    /// </summary>
    public static async Task<Dictionary<string, ReplicationV3Feed>> CheckRemoteFeedStateAsync(string url, string token, CancellationToken cancellationToken)
    {
        // Trailing slashes are trimmed, so a base URL with or without a final slash yields exactly
        // one slash before "api".
        using var request = new HttpRequestMessage(HttpMethod.Get, url.TrimEnd('/') + "/api/feed-replication-v3/");
        request.Headers.Add("X-ProGet-SyncToken", token);
        // Offers brotli only; the body is therefore read through GetPossiblyCompressedStreamAsync
        // below rather than directly.
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("br"));

        // Static method with no instance, so it creates and disposes its own client instead of
        // using the instance Http.
        using var client = SDK.CreateHttpClient();
        var ver = PrivobexLib.ApplicationVersion;
        if (ver != null)
            client.DefaultRequestHeaders.Add("X-ProGet-Version", ver.ToString());

        // ResponseHeadersRead lets the body be streamed into the JSON enumerator instead of being
        // buffered first.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A 404 gets its own message because it means the v3 endpoint is absent, not that the
        // request was malformed.
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new HttpRequestException("Server replied with 404; replication API v3 is not enabled or not supported on the remote server.", null, response.StatusCode);

        // Any other non-success status throws here with the server's response body as the message.
        await CheckResponseAsync(response, cancellationToken);

        var feeds = new Dictionary<string, ReplicationV3Feed>();
        using var responseStream = await response.GetPossiblyCompressedStreamAsync(cancellationToken);
        // The body is a JSON array read one element at a time. A repeated feed name overwrites the
        // earlier entry, and the null-forgiving operator assumes no element is JSON null.
        await foreach (var feed in JsonSerializer.DeserializeAsyncEnumerable(responseStream, ReplicationV3JsonContext.Default.ReplicationV3Feed, cancellationToken))
            feeds[feed!.FeedName] = feed;

        return feeds;
    }

    /// <summary>
    /// Retrieves the sync state from the remote replication server.
    /// </summary>
    /// <returns><see langword="true"/> if there is anything to do; otherwise, <see langword="false"/>.</returns>
    public override async ValueTask<bool> GetSyncStateAsync(CancellationToken cancellationToken)
    {
        var remoteStateNumber = this.remoteConfig.FeedState;
        // Short-circuits only when the remote supplied a state number and the locally recorded
        // number equals it. With no remote number, the full list is always fetched.
        if (remoteStateNumber != null && this.TryGetRemoteFeedStateNumber(out var localFeedState) && localFeedState == remoteStateNumber.GetValueOrDefault())
        {
            return false;
        }

        // Unlike CheckRemoteFeedStateAsync, the base URL is used exactly as configured; the remote
        // feed name is escaped for the query string.
        using var request = new HttpRequestMessage(HttpMethod.Get, this.Config.RemoteBaseUrl + "/api/feed-replication-v3/list?feedName=" + Uri.EscapeDataString(this.Config.RemoteFeedName));
        request.Headers.Add("X-ProGet-SyncToken", this.Config.SyncToken);
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("br"));

        using var response = await this.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await CheckResponseAsync(response, cancellationToken);

        using var stream = await response.GetPossiblyCompressedStreamAsync(cancellationToken);
        // The response stream is wrapped in a BufferedStream before ReadRemoteState consumes it.
        using var bufferedStream = new BufferedStream(stream);

        // Besides returning whether any work exists, this stores the three diff sets in fields for
        // ReplicateAsync.
        var result = await this.ProcessRemoteFeedStateAsync(bufferedStream, cancellationToken);
        // When there is work, the state number is not recorded here, so the next check downloads
        // the list again unless something else records it.
        if (!result && remoteStateNumber is not null)
        {
            // nothing to do, so just record the remote state as caught up
            this.SetRemoteFeedStateNumber(remoteStateNumber.GetValueOrDefault());
        }

        return result;
    }

    /// <summary>
    /// Reads the remote feed's state (the v3 list response) and computes the package, symbol and tag differences.
    /// </summary>
    /// <returns><see langword="true"/> if there is anything to do; otherwise, <see langword="false"/>.</returns>
    protected override async ValueTask<bool> ProcessRemoteFeedStateAsync(Stream stream, CancellationToken cancellationToken)
    {
        // One reader serves the remote parse and every local conversion, so both sides share the
        // same per-component pools and purl parsing.
        var packageReader = new TinyPackageReader();
        // The whole remote document is parsed into frozen dictionaries before any local
        // enumeration starts.
        var remoteState = this.ReadRemoteState(stream, packageReader, cancellationToken);

        // Calculate differences in package data between the two feeds
        this.packageDiffs = await FeedDiffs.ComputeDiffsAsync<TinyPurl, TinyPackageInfo, PackageToReplicate>(
            localItems: this.PackageFeed.GetReplicationPackages25Async(cancellationToken).Where(p => this.Config.IncludedInContentFilter(p.Purl.PackageGroupName, p.Purl.PackageName)).Select(packageReader.ReadPackage),
            remoteItems: remoteState.Packages,
            localDeletes: this.PackageFeed.GetReplicationPackageDeletes25Async(cancellationToken).Select(packageReader.ReadPackageDelete),
            remoteDeletes: remoteState.PackageDeletes,
            config: this.Config,
            cancellationToken
        );

        // same but for symbol-only packages
        this.symbolDiffs = await FeedDiffs.ComputeDiffsAsync<TinyPurl, TinySymbolInfo, SymbolToReplicate>(
            localItems: this.PackageFeed.GetReplicationSymbolPackages25Async(cancellationToken).Select(packageReader.ReadSymbol),
            remoteItems: remoteState.Symbols,
            null,
            null,
            config: this.Config,
            cancellationToken
        );

        // and the same but for tagged versions
        this.tagDiffs = await FeedDiffs.ComputeDiffsAsync<ReplicationTagId, ReplicationTagInfo, TagToReplicate>(
            localItems: this.PackageFeed.GetReplicationTags25Async(cancellationToken).Select(packageReader.ReadTag),
            remoteItems: remoteState.Tags,
            localDeletes: this.PackageFeed.GetReplicationTagDeletes25Async(cancellationToken).Select(packageReader.ReadTagDelete),
            remoteDeletes: remoteState.TagDeletes,
            config: this.Config,
            cancellationToken
        );

        // Disabled directions are cleared only after all diffs are computed, so turning a
        // direction off never changes how other keys are classified. For example, with PushContent
        // off, a local-only package is still kept out of the pull queue; it is simply dropped from
        // the push queue.
        this.packageDiffs.RemoveDisqualified(this.Config);
        this.symbolDiffs.RemoveDisqualified(this.Config);
        this.tagDiffs.RemoveDisqualified(this.Config);

        // True when any queue of any of the three kinds survived the config switches.
        return this.packageDiffs.AnythingToDo() || this.symbolDiffs.AnythingToDo() || this.tagDiffs.AnythingToDo();
    }

    /// <summary>
    /// Records the highest level before delegating, so the status report reflects every message
    /// logged through this override. "Higher" follows the ordering of MessageLevel's values.
    /// </summary>
    public override void Log(IMessage message)
    {
        if (message.Level > this.highestLogLevel)
            this.highestLogLevel = message.Level;

        base.Log(message);
    }

    /// <summary>
    /// Requires ProcessRemoteFeedStateAsync to have run first, normally through GetSyncStateAsync.
    /// </summary>
    protected override async Task ReplicateAsync(CancellationToken cancellationToken)
    {
        if (this.packageDiffs == null || this.symbolDiffs == null || this.tagDiffs == null)
            throw new InvalidOperationException("Cannot perform replication: queues not intialized.");

        // Reports the in-progress state "X" to the remote before any item moves.
        await this.SetRemoteStatusAsync(completed: false, cancellationToken);

        try
        {
            // Kinds run in the order packages, symbols, tags, one item at a time. An exception
            // from any callback stops all remaining work, but the finally block still reports
            // completion.
            await this.ReplicateItemsAsync(this.packageDiffs, this.PullRemotePackageAsync, this.PushRemotePackageAsync, this.DeleteLocalPackageAsync, this.DeleteRemotePackageAsync, cancellationToken);
            await this.ReplicateItemsAsync(this.symbolDiffs, this.PullRemoteSymbolPackageAsync, this.PushRemoteSymbolPackageAsync, null, null, cancellationToken);
            await this.ReplicateItemsAsync(this.tagDiffs, this.PullRemoteTagAsync, this.PushRemoteTagAsync, this.DeleteLocalTagAsync, this.DeleteRemoteTagAsync, cancellationToken);
        }
        finally
        {
            // Runs after success, failure or cancellation alike, so the remote is told the run
            // ended even when replication threw. With an already-cancelled token, the send throws
            // and is only logged by SetRemoteStatusAsync's catch.
            await this.SetRemoteStatusAsync(completed: true, cancellationToken);
        }
    }

    /// <summary>
    /// Best effort: every exception, cancellation included, is caught and logged. The response
    /// status is not inspected, so a failed report never interrupts replication.
    /// </summary>
    public async Task SetRemoteStatusAsync(bool completed, CancellationToken cancellationToken)
    {
        try
        {
            var execLogUrlBase = AH.CoalesceString(SDK.BaseUrl?.TrimEnd('/'), "https://" + Dns.GetHostName());
            // Edge nodes add their category and subcategory and set EdgeNodeIndicator; other
            // instances report the machine name with null categories. ExecutionLogUrl is null when
            // there is no ExecutionId, and ExecutionState is "C" only for the completion call.
            var info = new FeedSyncV3Handler.FeedStatusInformation
            {
                FeedName = this.Config.RemoteFeedName,
                InstanceName = Licensing.LicensingInformation.IsEdgeNode ? AH.CoalesceString(ProGetConfig.Licensing.EdgeNodeName, Environment.MachineName) : Environment.MachineName,
                Completed = completed,
                InstanceCategoryName = Licensing.LicensingInformation.IsEdgeNode ? ProGetConfig.Licensing.EdgeNodeCategory : null,
                InstanceSubcategoryName = Licensing.LicensingInformation.IsEdgeNode ? ProGetConfig.Licensing.EdgeNodeSubcategory : null,
                EdgeNodeIndicator = Licensing.LicensingInformation.IsEdgeNode,
                ExecutionId = this.ExecutionId,
                ExecutionLogUrl = this.ExecutionId == null ? null : execLogUrlBase + WebApplication.Pages.Executions.ExecutionInProgressPage.BuildUrl(this.ExecutionId.GetValueOrDefault()),
                ExecutionStatus = this.highestLogLevel switch { MessageLevel.Warning => "W", MessageLevel.Error => "E", _ => "S" },
                ExecutionRunDate = this.ExecutionStartDate,
                ExecutionState = completed ? "C" : "X",
            };

            // Built with NewHttpRequestMessage, as are all instance requests after the list fetch,
            // while that fetch adds the sync token header itself.
            using var request = this.NewHttpRequestMessage(HttpMethod.Post, this.Config.RemoteBaseUrl + "/api/feed-replication-v3/set-status?feedName=" + Uri.EscapeDataString(this.Config.RemoteFeedName));
            request.Content = JsonContent.Create(info, jsonTypeInfo: FeedSyncV3Handler.FeedSyncV3JsonContext.Default.FeedStatusInformation);

            // The response is disposed without being read; only transport failures reach the
            // catch.
            using var response = await this.Http.SendAsync(request, cancellationToken);
        }
        catch (Exception ex)
        {
            // ignore this error
            this.LogError($"Failed to set remote replication status: {ex}");
        }
    }

    /// <summary>
    /// Turns any non-success status into an HttpRequestException carrying the raw response body as
    /// its message, so the server's error text reaches the log. On success the body is left unread.
    /// </summary>
    private static async Task CheckResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            var message = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException(message, null, response.StatusCode);
        }
    }

    /// <summary>
    /// Drains one FeedDiffs in a fixed order: content pushes, content pulls, delete pushes, then
    /// delete pulls, each awaited one at a time. Delete callbacks are optional and are skipped when
    /// null, as for symbols.
    /// </summary>
    private async Task ReplicateItemsAsync<TKey, TOutput>(
        FeedDiffs<TKey, TOutput> diffs,
        Func<TOutput, CancellationToken, Task> pullItemAsync,
        Func<TOutput, CancellationToken, Task> pushItemAsync,
        Func<TKey, CancellationToken, Task>? pullDeleteAsync = null,
        Func<TKey, CancellationToken, Task>? pushDeleteAsync = null,
        CancellationToken cancellationToken = default
    ) where TOutput : IReplicationOutputItem<TOutput, TKey>
    {
        // Checked only in debug builds: deletes must be supported in both directions or in
        // neither.
        Debug.Assert(
            (pushDeleteAsync != null) == (pullDeleteAsync != null),
            "if pullDeleteAsync is null then pushDeleteAsync must also be null"
        );

        // foreach enumerates the queue without dequeuing, so items stay in the queue afterwards. A
        // callback that changed this queue would invalidate the enumerator.
        foreach (var item in diffs.ItemsToPush)
        {
            await pushItemAsync(item, cancellationToken);
        }

        foreach (var item in diffs.ItemsToPull)
        {
            await pullItemAsync(item, cancellationToken);
        }

        if (pushDeleteAsync != null)
        {
            foreach (var item in diffs.DeletesToPush)
            {
                await pushDeleteAsync(item, cancellationToken);
            }
        }

        if (pullDeleteAsync != null)
        {
            foreach (var item in diffs.DeletesToPull)
            {
                await pullDeleteAsync(item, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Parses the v3 list document: a root object whose properties "all", "deleted", "symbols",
    /// "tags" and "tagDeletes" each hold an array. Properties may come in any order or be absent,
    /// leaving the matching dictionary empty. Entries outside the content filter are dropped. For
    /// each key only the first entry is kept, and later ones produce a warning.
    /// </summary>
    private ReplicationFeedState ReadRemoteState(Stream stream, TinyPackageReader packageReader, CancellationToken cancellationToken)
    {
        var reader = new Utf8JsonStreamReader(stream);

        // Throws unless the document begins with an object.
        reader.ReadAndEnsureType(JsonTokenType.StartObject);

        var packages = new Dictionary<TinyPurl, TinyPackageInfo>();
        var packageDeletes = new Dictionary<TinyPurl, DateTime>();
        var symbols = new Dictionary<TinyPurl, TinySymbolInfo>();
        var tags = new Dictionary<ReplicationTagId, ReplicationTagInfo>();
        var tagDeletes = new Dictionary<ReplicationTagId, DateTime>();

        // Each pass starts on a property name of the root object. The loop ends at the root's
        // closing brace, or when Read reports no more tokens.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            reader.EnsureType(JsonTokenType.PropertyName);
            if (reader.ValueTextEquals("all"u8))
            {
                reader.ReadAndEnsureType(JsonTokenType.StartArray);
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    // ReadPackage leaves the reader on the entry's EndObject, so the next Read
                    // lands on the following entry or on the EndArray.
                    var (purl, pkg) = packageReader.ReadPackage(ref reader);
                    // Because of &&, filtered-out entries are neither added nor warned about.
                    // TryAdd fails only for a repeated key, and the first value stays.
                    if (this.Config.IncludedInContentFilter(purl.Group, purl.Name) && !packages.TryAdd(purl, pkg))
                    {
                        this.LogWarning($"Package {purl} was listed more than once in remote feed state; ignoring all except the first occurrence.");
                    }

                    // Cancellation is checked only inside this package loop, once per entry.
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            else if (reader.ValueTextEquals("deleted"u8))
            {
                reader.ReadAndEnsureType(JsonTokenType.StartArray);
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    // Package delete records use the entry's publishedDate as the deletion time;
                    // any tag value is discarded.
                    var (purl, timestamp, _) = packageReader.ReadTagOrSymbolOrDelete(ref reader);
                    if (this.Config.IncludedInContentFilter(purl.Group, purl.Name) && !packageDeletes.TryAdd(purl, timestamp))
                    {
                        this.LogWarning($"Package delete record {purl} was listed more than once in remote feed state; ignoring all except the first occurrence.");
                    }
                }
            }
            else if (reader.ValueTextEquals("symbols"u8))
            {
                reader.ReadAndEnsureType(JsonTokenType.StartArray);
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    var (purl, timestamp, _) = packageReader.ReadTagOrSymbolOrDelete(ref reader);
                    // Symbols keep only their timestamp, which is all TinySymbolInfo holds.
                    var symbol = new TinySymbolInfo(timestamp);
                    if (this.Config.IncludedInContentFilter(purl.Group, purl.Name) && !symbols.TryAdd(purl, symbol))
                    {
                        this.LogWarning($"Symbol package {purl} was listed more than once in remote feed state; ignoring all except the first occurrence.");
                    }
                }
            }
            else if (reader.ValueTextEquals("tags"u8))
            {
                reader.ReadAndEnsureType(JsonTokenType.StartArray);
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    var (purl, timestamp, tag) = packageReader.ReadTagOrSymbolOrDelete(ref reader);
                    if (this.Config.IncludedInContentFilter(purl.Group, purl.Name))
                    {
                        // A tag name is required only for entries that pass the filter; an
                        // included entry without one aborts the whole read.
                        if (string.IsNullOrEmpty(tag))
                            throw new InvalidDataException("Tag was missing required property: tag");

                        var id = new ReplicationTagId(purl, tag);
                        var info = new ReplicationTagInfo(purl.Version, timestamp);
                        if (!tags.TryAdd(id, info))
                        {
                            this.LogWarning($"Tag {id} was listed more than once in remote feed state; ignoring all except the first occurrence.");
                        }
                    }
                }
            }
            else if (reader.ValueTextEquals("tagDeletes"u8))
            {
                reader.ReadAndEnsureType(JsonTokenType.StartArray);
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    var (purl, timestamp, tag) = packageReader.ReadTagOrSymbolOrDelete(ref reader);
                    if (this.Config.IncludedInContentFilter(purl.Group, purl.Name))
                    {
                        // Same rule as for tags: only included delete records must carry a tag
                        // name.
                        if (string.IsNullOrEmpty(tag))
                            throw new InvalidDataException("Tag delete was missing required property: tag");

                        var id = new ReplicationTagId(purl, tag);
                        // Tag deletes map the unversioned tag key to the time of deletion,
                        // compared later against local tag timestamps.
                        if (!tagDeletes.TryAdd(id, timestamp))
                        {
                            this.LogWarning($"Tag delete record {id} was listed more than once in remote feed state; ignoring all except the first occurrence.");
                        }
                    }
                }
            }
            else
            {
                // The warning names the unexpected property, then Skip discards its value so the
                // loop resumes at the next property name.
                this.LogWarning("Unexpected property \"" + reader.GetString() + "\" on root state object.");
                reader.Skip();
            }
        }

        // Frozen copies are built once, because the diff step only looks up and enumerates these
        // maps.
        return new()
        {
            Packages = packages.ToFrozenDictionary(),
            PackageDeletes = packageDeletes.ToFrozenDictionary(),
            Symbols = symbols.ToFrozenDictionary(),
            Tags = tags.ToFrozenDictionary(),
            TagDeletes = tagDeletes.ToFrozenDictionary()
        };
    }


    /// <summary>
    /// Runs when the remote deleted this version after it was published locally; it removes the
    /// version from the local feed.
    /// </summary>
    private async Task DeleteLocalPackageAsync(TinyPurl purl, CancellationToken cancellationToken)
    {
        this.LogInformation($"Deleting {purl} from local feed...");
        await this.PackageFeed.DeleteReplicationPackage25Async(purl, cancellationToken);
        this.LogInformation($"{purl} deleted from source.");
    }

    /// <summary>
    /// The DELETE request identifies the exact version by its full purl string, escaped into the
    /// query.
    /// </summary>
    private async Task DeleteRemotePackageAsync(TinyPurl purl, CancellationToken cancellationToken)
    {
        this.LogInformation($"Deleting {purl} on target...");

        using var request = this.NewHttpRequestMessage(
            HttpMethod.Delete,
            $"{this.Config.RemoteBaseUrl}/api/feed-replication-v3/package?feedName={Uri.EscapeDataString(this.Config.RemoteFeedName)}&purl={Uri.EscapeDataString(purl.ToString())}"
        );

        using var response = await this.Http.SendAsync(request, cancellationToken);
        await CheckResponseAsync(response, cancellationToken);

        this.LogInformation($"{purl} deleted from target.");
    }

    /// <summary>
    /// Pushes the remote package.
    /// </summary>
    private async Task PushRemotePackageAsync(PackageToReplicate package, CancellationToken cancellationToken)
    {
        this.LogInformation($"Pushing {package.Purl} to target..");

        // The local package is opened before any request, even when only metadata will be sent. A
        // missing package throws FileNotFoundException, which aborts the whole run, and the using
        // disposes it after both requests.
        using var info = await this.PackageFeed.GetReplicationPackage25Async(package.Purl, false, cancellationToken) ?? throw new FileNotFoundException();

        // Content goes up before metadata; metadata-only items go straight to the metadata POST.
        if (!package.MetadataOnly)
        {
            // The factory builds a fresh PUT each time it is invoked. The local publish date is
            // sent in round-trip "O" format, escaped for the query.
            await this.HandlePossiblyChunkedUploadAsync(() => this.NewHttpRequestMessage(
                HttpMethod.Put,
                $"{this.Config.RemoteBaseUrl}/api/feed-replication-v3/package?feedName={Uri.EscapeDataString(this.Config.RemoteFeedName)}&purl={Uri.EscapeDataString(package.Purl.ToString())}&publishDate={Uri.EscapeDataString(package.PackageInfo.Published.ToString("O"))}"
            ), info.PackageStream, cancellationToken);
        }

        // The metadata POST goes out even after a content upload, so the remote gets listing,
        // cache and deprecation values along with the content.
        using var request = this.NewHttpRequestMessage(HttpMethod.Post, this.Config.RemoteBaseUrl + "/api/feed-replication-v3/package/metadata?feedName=" + Uri.EscapeDataString(this.Config.RemoteFeedName));

        // The fields mirror those TinyPackageInfo carries; the SHA-256 itself is not sent.
        var packageMetadata = new FeedReplicationPackageMetadata()
        {
            Purl = package.Purl.ToString(),
            Cached = package.PackageInfo.Cached,
            Deprecated = package.PackageInfo.Deprecated,
            DeprecationReason = package.PackageInfo.DeprecationReason,
            Listed = package.PackageInfo.Listed,
            PublishedBy = package.PackageInfo.PublishedBy,
            PublishedDate = package.PackageInfo.Published,
            OriginUrl = package.PackageInfo.OriginUrl
        };
        // Serialized with the source-generated FeedSyncV3 JSON context, the same type information
        // the remote handler uses for this payload.
        request.Content = JsonContent.Create(
            packageMetadata,
            jsonTypeInfo: FeedSyncV3Handler.FeedSyncV3JsonContext.Default.FeedReplicationPackageMetadata
        );

        using var response = await this.Http.SendAsync(request, cancellationToken);
        await CheckResponseAsync(response, cancellationToken);

        this.LogInformation($"{package.Purl} pushed.");
    }

    /// <summary>
    /// Pulls a remote package.
    /// </summary>
    private async Task PullRemotePackageAsync(PackageToReplicate package, CancellationToken cancellationToken)
    {
        // Content is fetched only for full items. The download callback ignores the response's
        // publish date, tags and response object, and installs with the publish date from the
        // remote list instead.
        if (!package.MetadataOnly)
        {
            this.LogInformation($"Fetching {package.Purl} content from target...");
            await this.HandlePossiblyChunkedDownloadAsync(() => this.NewHttpRequestMessage(
                HttpMethod.Get,
                $"{this.Config.RemoteBaseUrl}/api/feed-replication-v3/package?feedName={Uri.EscapeDataString(this.Config.RemoteFeedName)}&purl={Uri.EscapeDataString(package.Purl.ToString())}"
            ), (s, publishDate, tags, response) => this.PackageFeed.InstallReplicationPackage25Async(new FeedReplicationPackageInfo25(package.Purl, s, package.PackageInfo.Published), cancellationToken), cancellationToken);
            this.LogInformation($"{package.Purl} content fetched.");
        }

        this.LogInformation($"Updating {package.Purl} metadata...");
        // Local metadata is written after content for every pulled item, including metadata-only
        // ones, with the remote's values.
        await this.PackageFeed.SetReplicationPackageMetadata25Async(new FeedReplicationPackageMetadata
        {
            Purl = package.Purl.ToString(),
            Cached = package.PackageInfo.Cached,
            Deprecated = package.PackageInfo.Deprecated,
            DeprecationReason = package.PackageInfo.DeprecationReason,
            Listed = package.PackageInfo.Listed,
            PublishedBy = package.PackageInfo.PublishedBy,
            PublishedDate = package.PackageInfo.Published,
            OriginUrl = package.PackageInfo.OriginUrl
        }, cancellationToken);
        this.LogInformation($"{package.Purl} metadata updated.");
    }

    /// <summary>
    /// Downloads one symbol package through the possibly chunked download path and installs it
    /// locally, stamped with the remote list's publish date.
    /// </summary>
    private async Task PullRemoteSymbolPackageAsync(SymbolToReplicate symbol, CancellationToken cancellationToken)
    {
        this.LogInformation($"Fetching {symbol.Purl} symbol from target...");
        // Mirrors the package pull, but against the symbols endpoint, and with no separate
        // metadata step afterwards.
        await this.HandlePossiblyChunkedDownloadAsync(() => this.NewHttpRequestMessage(
            HttpMethod.Get,
            $"{this.Config.RemoteBaseUrl}/api/feed-replication-v3/symbols?feedName={Uri.EscapeDataString(this.Config.RemoteFeedName)}&purl={Uri.EscapeDataString(symbol.Purl.ToString())}"
        ), (s, publishDate, tags, response) => this.PackageFeed.InstallSymbolReplicationPackage25Async(new FeedReplicationPackageInfo25(symbol.Purl, s, symbol.SymbolInfo.Published), cancellationToken), cancellationToken);
        this.LogInformation($"{symbol.Purl} symbol fetched.");
    }

    /// <summary>
    /// Uploads a local symbol package. If the symbol package is missing locally, a
    /// FileNotFoundException aborts the run.
    /// </summary>
    private async Task PushRemoteSymbolPackageAsync(SymbolToReplicate symbol, CancellationToken cancellationToken)
    {
        this.LogInformation($"Pushing {symbol.Purl} symbol to target...");
        using var info = await this.PackageFeed.GetReplicationSymbolPackage25Async(symbol.Purl, cancellationToken) ?? throw new FileNotFoundException();

        // Same request shape as the package PUT: a fresh request for each factory call, with the
        // publish date in round-trip format.
        await this.HandlePossiblyChunkedUploadAsync(() => this.NewHttpRequestMessage(
            HttpMethod.Put,
            $"{this.Config.RemoteBaseUrl}/api/feed-replication-v3/symbols?feedName={Uri.EscapeDataString(this.Config.RemoteFeedName)}&purl={Uri.EscapeDataString(symbol.Purl.ToString())}&publishDate={Uri.EscapeDataString(symbol.SymbolInfo.Published.ToString("O"))}"
        ), info.PackageStream, cancellationToken);

        this.LogInformation($"{symbol.Purl} symbol pushed.");
    }

    /// <summary>
    /// Applies a remote tag locally by rebuilding a versioned purl from the unversioned key plus
    /// the remote version. The remote timestamp becomes the local UpdatedDate, which later acts as
    /// Published in the newer-wins comparison.
    /// </summary>
    private async Task PullRemoteTagAsync(TagToReplicate tag, CancellationToken cancellationToken)
    {
        this.LogInformation($"Updating tag {tag} from target...");

        // PackageVersionId is built without a qualifier, since ReplicationTagId keeps only type,
        // name and group.
        var info = new FeedReplicationTag()
        {
            Purl = new PackageVersionId(new PackageNameId(tag.Id.PackageType, tag.Id.PackageName, tag.Id.PackageGroup), tag.TagInfo.Version).ToString(),
            Tag = tag.Id.TagName,
            UpdatedDate = tag.TagInfo.Published
        };

        await this.PackageFeed.InstallReplicationTag25Async(info, cancellationToken);
        this.LogInformation($"tag {tag} updated.");
    }

    /// <summary>
    /// Sends a local tag to the remote as a JSON FeedReplicationTag built the same way as in
    /// PullRemoteTagAsync.
    /// </summary>
    private async Task PushRemoteTagAsync(TagToReplicate tag, CancellationToken cancellationToken)
    {
        this.LogInformation($"Updating tag {tag} on target...");

        using var request = this.NewHttpRequestMessage(HttpMethod.Post, this.Config.RemoteBaseUrl + "/api/feed-replication-v3/tag?feedName=" + Uri.EscapeDataString(this.Config.RemoteFeedName));

        request.Content = JsonContent.Create(
                new FeedReplicationTag()
                {
                    Purl = new PackageVersionId(new PackageNameId(tag.Id.PackageType, tag.Id.PackageName, tag.Id.PackageGroup), tag.TagInfo.Version).ToString(),
                    Tag = tag.Id.TagName,
                    UpdatedDate = tag.TagInfo.Published
                }
            , jsonTypeInfo: FeedSyncV3Handler.FeedSyncV3JsonContext.Default.FeedReplicationTag
        );

        using var response = await this.Http.SendAsync(request, cancellationToken);
        // A rejected tag update throws, which stops the remaining tag work for this run.
        await CheckResponseAsync(response, cancellationToken);

        this.LogInformation($"tag {tag} updated.");
    }

    /// <summary>
    /// Removes a tag on the remote after a local tag deletion newer than the remote's tag
    /// timestamp.
    /// </summary>
    private async Task DeleteRemoteTagAsync(ReplicationTagId tagId, CancellationToken cancellationToken)
    {
        this.LogInformation($"Deleting {tagId} on target...");

        // The packageName parameter carries the key's unversioned "pkg:" string from
        // ReplicationTagId.ToString; the tag name is sent separately.
        using var request = this.NewHttpRequestMessage(
            HttpMethod.Delete,
            $"{this.Config.RemoteBaseUrl}/api/feed-replication-v3/tag?feedName={Uri.EscapeDataString(this.Config.RemoteFeedName)}&packageName={Uri.EscapeDataString(tagId.ToString())}&tagName={Uri.EscapeDataString(tagId.TagName)}"
        );

        using var response = await this.Http.SendAsync(request, cancellationToken);
        await CheckResponseAsync(response, cancellationToken);

        this.LogInformation($"{tagId} deleted from target.");
    }

    private async Task DeleteLocalTagAsync(ReplicationTagId tagId, CancellationToken cancellationToken)
    {
        this.LogInformation($"Deleting {tagId} from local feed...");

        // Deletes by package name identity and tag name only; no version is needed because the key
        // never holds one.
        await this.PackageFeed.DeleteReplicationTag25Async(
            new PackageNameId(tagId.PackageType, tagId.PackageName, tagId.PackageGroup),
            tagId.TagName,
            cancellationToken
        );

        this.LogInformation($"{tagId} deleted from source.");
    }

    /// <summary>
    /// Holds the generic diff algorithm. The non-generic name lets callers write
    /// FeedDiffs.ComputeDiffsAsync beside the generic FeedDiffs&lt;TKey, TOutput&gt; result type.
    /// </summary>
    private static class FeedDiffs
    {
        /// <summary>
        /// Sorts every key from up to four sources into four queues. Pass one walks local items,
        /// pass two walks local deletes, and pass three walks remote items. foundKeys records keys
        /// settled by the first two passes, so the last pass does not pull them.
        /// </summary>
        public static async Task<FeedDiffs<TKey, TOutput>> ComputeDiffsAsync<TKey, TValue, TOutput>(
            IAsyncEnumerable<KeyValuePair<TKey, TValue>> localItems,
            FrozenDictionary<TKey, TValue> remoteItems,
            IAsyncEnumerable<KeyValuePair<TKey, DateTime>>? localDeletes,
            FrozenDictionary<TKey, DateTime>? remoteDeletes,
            FeedReplicatorInput config,
            CancellationToken cancellationToken
        )
            where TKey : IReplicationItemKey
            where TValue : IReplicationInputItem<TValue>
            where TOutput : IReplicationOutputItem<TOutput, TKey, TValue>
        {
            var diffs = new FeedDiffs<TKey, TOutput>();

            // Only one combination is rejected: the remote side has delete data but the local side
            // does not. Both null, as for symbols, or both present are the normal cases.
            if (remoteDeletes != null && localDeletes == null)
                throw new InvalidOperationException("local state does not support deletes, but remote state requires it");

            // figure out which items are new or changed
            var foundKeys = new HashSet<TKey>();
            // Local items are enumerated lazily inside this loop, and cancellation is checked for
            // each item.
            await foreach (var (key, localValue) in localItems)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // ignore anything without a match on the filter
                if (!key.IsIncluded(config))
                    continue;

                // Recorded before classification, so every included local key is excluded from the
                // final pull pass, even one queued for a local delete.
                foundKeys.Add(key);

                // Rules for each local key. If it is missing remotely, it is either deleted here
                // or pushed. If both sides have it but the content differs, the newer Published
                // wins, and ties go to the remote. If the content is the same, nothing is queued.
                // Example: a local item published at 10:00 is missing remotely. A remote delete at
                // 11:00 (not earlier than 10:00) queues a local delete. A remote delete at 09:00,
                // or no delete record, queues a push.
                if (!remoteItems.TryGetValue(key, out var remoteValue))
                {
                    // deleted in target after it was published here, so delete it here too
                    if (remoteDeletes != null && remoteDeletes.TryGetValue(key, out var deleted) && deleted >= localValue.Published)
                        diffs.DeletesToPull.Enqueue(key);
                    else
                        // this item was not found in target, so it will need to be pushed
                        diffs.ItemsToPush.Enqueue(TOutput.Create(key, localValue));
                }
                else if (remoteValue.IsContentDifferent(localValue))
                {
                    // this item has different content on each side, so the newer one wins
                    if (localValue.Published > remoteValue.Published)
                        diffs.ItemsToPush.Enqueue(TOutput.Create(key, localValue));
                    else
                        diffs.ItemsToPull.Enqueue(TOutput.Create(key, remoteValue));
                }
            }

            // figure out which items were deleted locally
            if (localDeletes != null)
            {
                await foreach (var (key, deleted) in localDeletes)
                {
                    // Keys still present locally were settled in pass one, so any delete record
                    // for them is ignored here.
                    if (!key.IsIncluded(config) || foundKeys.Contains(key))
                        continue;

                    // only schedule a remote delete if the remote was not republished since the local delete
                    if (remoteItems.TryGetValue(key, out var remoteValue) && remoteValue.Published <= deleted)
                    {
                        // Example: a local delete at 12:00 with the remote item published at 11:00
                        // queues a remote delete. If the remote item was published at 13:00,
                        // nothing is queued and the last pass pulls it back. If the remote lacks
                        // the key, nothing happens.
                        diffs.DeletesToPush.Enqueue(key);
                        // Marking the key settled keeps the final pass from pulling the item that
                        // is about to be deleted remotely.
                        foundKeys.Add(key);
                    }
                }
            }

            // anything else that only exists in target needs to be pulled
            foreach (var (key, remoteValue) in remoteItems)
            {
                // Remaining remote keys exist only on the remote and are pulled, including ones
                // republished after their local deletion.
                if (key.IsIncluded(config) && !foundKeys.Contains(key))
                    diffs.ItemsToPull.Enqueue(TOutput.Create(key, remoteValue));
            }

            return diffs;
        }
    }

    /// <summary>
    /// Tracks differences (pending changes) between both sides of a feed sync (or some other thing
    /// identified by <typeparamref name="TKey"/>).
    /// </summary>
    private sealed class FeedDiffs<TKey, TOutput>
    {
        /// <summary>
        /// Items whose local version should be sent to the remote.
        /// </summary>
        public Queue<TOutput> ItemsToPush { get; } = new();
        /// <summary>
        /// Items whose remote version should be installed locally.
        /// </summary>
        public Queue<TOutput> ItemsToPull { get; } = new();

        /// <summary>
        /// Keys to delete on the remote.
        /// </summary>
        public Queue<TKey> DeletesToPush { get; } = new();
        /// <summary>
        /// Keys to delete locally.
        /// </summary>
        public Queue<TKey> DeletesToPull { get; } = new();

        /// <summary>
        /// Queue counts are never negative, so OR-ing them gives zero only when all four queues are
        /// empty.
        /// </summary>
        public bool AnythingToDo()
            => (this.ItemsToPush.Count | this.ItemsToPull.Count | this.DeletesToPush.Count | this.DeletesToPull.Count) != 0;

        /// <summary>
        /// Each config switch empties its matching queue. For example, with PullDeletes false,
        /// remote deletions never remove anything locally.
        /// </summary>
        public void RemoveDisqualified(FeedReplicatorInput config)
        {
            if (!config.PushContent)
                this.ItemsToPush.Clear();

            if (!config.PullContent)
                this.ItemsToPull.Clear();

            if (!config.PushDeletes)
                this.DeletesToPush.Clear();

            if (!config.PullDeletes)
                this.DeletesToPull.Clear();
        }
    }

    /// <summary>
    /// Holds a 32-byte digest inline as four longs, with no array, so each TinyPackageInfo carries
    /// it directly. Pack = 1 and Size = 32 fix the layout at exactly those 32 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 32)]
    private readonly struct InlineSha256 : IEquatable<InlineSha256>
    {
        public InlineSha256(ReadOnlySpan<byte> source)
        {
            // Any other length, for example a truncated base64 value in the state document, throws
            // ArgumentException.
            if (source.Length != 32)
                ThrowHelper();

            // Copies the 32 bytes directly into the struct. The read is unaligned because a span's
            // start has no alignment guarantee.
            this = Unsafe.ReadUnaligned<InlineSha256>(in MemoryMarshal.GetReference(source));
        }

        private readonly long p1, p2, p3, p4; // 32 bytes

        public static bool operator ==(InlineSha256 a, InlineSha256 b) => a.Equals(b);

        public static bool operator !=(InlineSha256 a, InlineSha256 b) => !a.Equals(b);

        public bool Equals(InlineSha256 other)
        {
            // Both branches compare all 32 bytes: one 256-bit vector comparison when the hardware
            // accelerates it, otherwise four long comparisons.
            if (Vector256.IsHardwareAccelerated)
            {
                // Unsafe.AsRef drops readonly from "this" only to take a byte reference; nothing
                // is written through it.
                ref var p = ref Unsafe.As<InlineSha256, byte>(ref Unsafe.AsRef(in this));
                ref var q = ref Unsafe.As<InlineSha256, byte>(ref other);

                var v1 = Unsafe.ReadUnaligned<Vector256<byte>>(ref p);
                var v2 = Unsafe.ReadUnaligned<Vector256<byte>>(ref q);

                return Vector256.EqualsAll(v1, v2);
            }
            else
            {
                return this.p1 == other.p1 && this.p2 == other.p2 && this.p3 == other.p3 && this.p4 == other.p4;
            }
        }

        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            return obj is InlineSha256 sha && this.Equals(sha);
        }

        public override int GetHashCode()
        {
            // Using only the first eight bytes stays consistent with Equals, because equal values
            // always share p1.
            return this.p1.GetHashCode();
        }

        [DoesNotReturn]
        internal static void ThrowHelper() => throw new ArgumentException("Invalid length; expected 32 bytes.");
    }

    /// <summary>
    /// A queued package: its key, the info from the side being copied (the winner in a content
    /// conflict), and whether only metadata should move.
    /// </summary>
    private readonly struct PackageToReplicate : IReplicationOutputItem<PackageToReplicate, TinyPurl, TinyPackageInfo>
    {
        public PackageToReplicate(TinyPurl purl, TinyPackageInfo info, bool metadataOnly)
        {
            this.Purl = purl;
            this.PackageInfo = info;
            this.MetadataOnly = metadataOnly;
        }

        public TinyPurl Purl { get; }
        public TinyPackageInfo PackageInfo { get; }
        public bool MetadataOnly { get; }

        static string IReplicationOutputItem<PackageToReplicate, TinyPurl>.ItemType => "package";
        TinyPurl IReplicationOutputItem<PackageToReplicate, TinyPurl>.Key => this.Purl;

        /// <summary>
        /// This public static Create implements the interface's static abstract factory.
        /// ComputeDiffsAsync calls it without the last argument, so the interface's default of
        /// false applies.
        /// </summary>
        public static PackageToReplicate Create(TinyPurl key, TinyPackageInfo value, bool metadataOnly)
        {
            return new(key, value, metadataOnly);
        }
    }

    /// <summary>
    /// Key for a tag: package type, name and group plus the tag name, without a version. All four
    /// parts compare case-insensitively, and the group may be null.
    /// </summary>
    private sealed class ReplicationTagId : IEquatable<ReplicationTagId>, IReplicationItemKey
    {
        public ReplicationTagId(TinyPurl purl, string tagName)
        {
            this.PackageType = purl.Type;
            this.PackageName = purl.Name;
            this.PackageGroup = purl.Group;
            this.TagName = tagName;
        }

        public string PackageType { get; }
        public string PackageName { get; }
        public string? PackageGroup { get; }
        public string TagName { get; }

        public bool Equals(ReplicationTagId? other)
        {
            if (other is null) return false;
            return string.Equals(this.PackageType, other.PackageType, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(this.PackageName, other.PackageName, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(this.PackageGroup, other.PackageGroup, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(this.TagName, other.TagName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object? obj) => this.Equals(obj as ReplicationTagId);

        /// <summary>
        /// Hashes only the name and the tag, which stays consistent with Equals because equal ids
        /// have equal names and tags. Ids that differ only by type or group land in the same
        /// bucket.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(
            StringComparer.OrdinalIgnoreCase.GetHashCode(this.PackageName),
            StringComparer.OrdinalIgnoreCase.GetHashCode(this.TagName)
        );

        public override string ToString()
        {
            // Example: type "npm", group "@scope" and name "lib" give "pkg:npm/%40scope/lib". Each
            // path segment is escaped separately, so the slash between group and name survives.
            var name = this.PackageGroup == null 
                ? this.PackageName
                : this.PackageGroup + "/" + this.PackageName;

            return "pkg:"
                + Uri.EscapeDataString(this.PackageType)
                + "/"
                + string.Join('/', name.Split('/').Select(Uri.EscapeDataString));
        }

        public bool IsIncluded(FeedReplicatorInput config)
        {
            // Filters on group and name only, the same test TinyPurl applies.
            return config.IncludedInContentFilter(this.PackageGroup, this.PackageName);
        }
    }

    /// <summary>
    /// The version a tag points to and the time it was set. Versions compare case-insensitively, so
    /// "1.0.0-RC1" and "1.0.0-rc1" count as the same content.
    /// </summary>
    private readonly struct ReplicationTagInfo : IReplicationInputItem<ReplicationTagInfo>
    {
        public ReplicationTagInfo(string version, DateTime timestamp)
        {
            this.Version = version;
            this.Published = timestamp;
        }

        public string Version { get; }
        public DateTime Published { get; }

        public bool IsContentDifferent(ReplicationTagInfo other)
        {
            return !string.Equals(this.Version, other.Version, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Key and timestamp of a symbol package. Create is implemented explicitly and ignores
    /// metadataOnly.
    /// </summary>
    private readonly struct SymbolToReplicate : IReplicationOutputItem<SymbolToReplicate, TinyPurl, TinySymbolInfo>
    {
        public SymbolToReplicate(TinyPurl purl, TinySymbolInfo info)
        {
            this.Purl = purl;
            this.SymbolInfo = info;
        }

        public TinyPurl Purl { get; }
        public TinySymbolInfo SymbolInfo { get; }

        static string IReplicationOutputItem<SymbolToReplicate, TinyPurl>.ItemType => "symbol";
        TinyPurl IReplicationOutputItem<SymbolToReplicate, TinyPurl>.Key => this.Purl;

        static SymbolToReplicate IReplicationOutputItem<SymbolToReplicate, TinyPurl, TinySymbolInfo>.Create(TinyPurl key, TinySymbolInfo value, bool metadataOnly)
        {
            return new(key, value);
        }
    }

    /// <summary>
    /// A queued tag: its unversioned key and the version and time from the side being copied.
    /// </summary>
    private readonly struct TagToReplicate : IReplicationOutputItem<TagToReplicate, ReplicationTagId, ReplicationTagInfo>
    {
        public TagToReplicate(ReplicationTagId id, ReplicationTagInfo info)
        {
            this.Id = id;
            this.TagInfo = info;
        }

        public ReplicationTagId Id { get; }
        public ReplicationTagInfo TagInfo { get; }

        static string IReplicationOutputItem<TagToReplicate, ReplicationTagId>.ItemType => "tag";
        ReplicationTagId IReplicationOutputItem<TagToReplicate, ReplicationTagId>.Key => this.Id;

        public override string ToString()
        {
            // Example: key "pkg:npm/lib", tag "latest" and version 2.0.0 give "pkg:npm/lib:latest
            // => 2.0.0".
            return $"{this.Id}:{this.Id.TagName} => {this.TagInfo.Version}";
        }

        static TagToReplicate IReplicationOutputItem<TagToReplicate, ReplicationTagId, ReplicationTagInfo>.Create(ReplicationTagId key, ReplicationTagInfo value, bool metadataOnly)
        {
            return new(key, value);
        }
    }

    /// <summary>
    /// Compact per-version info with three booleans packed into one byte of flags. Only the SHA-256
    /// decides IsContentDifferent. Versions with equal hashes but different listing, cache or
    /// deprecation values are therefore never queued.
    /// </summary>
    private sealed class TinyPackageInfo : IReplicationInputItem<TinyPackageInfo>
    {
        private readonly OptionFlags flags;

        public TinyPackageInfo(
            in InlineSha256 sha256,
            DateTime published,
            string publishedBy,
            bool listed,
            bool cached,
            bool deprecated,
            string deprecationReason,
            string originUrl
        )
        {
            this.Sha256 = sha256;
            this.Published = published;
            this.PublishedBy = publishedBy;
            // The flags start at None, so only the true arguments set bits.
            if (listed) this.flags |= OptionFlags.Listed;
            if (cached) this.flags |= OptionFlags.Cached;
            if (deprecated) this.flags |= OptionFlags.Deprecated;
            this.DeprecationReason = deprecationReason;
            this.OriginUrl = originUrl;
        }

        public InlineSha256 Sha256 { get; }
        public DateTime Published { get; }
        public string PublishedBy { get; }
        public bool Listed => this.flags.HasFlag(OptionFlags.Listed);
        public bool Cached => this.flags.HasFlag(OptionFlags.Cached);
        public bool Deprecated => this.flags.HasFlag(OptionFlags.Deprecated);
        public string DeprecationReason { get; }
        public string OriginUrl { get; }

        public bool IsContentDifferent(TinyPackageInfo other)
        {
            return this.Sha256 != other.Sha256;
        }

        [Flags]
        private enum OptionFlags : byte
        {
            None,
            Listed = (1 << 0),
            Cached = (1 << 1),
            Deprecated = (1 << 2)
        }
    }

    private sealed partial class TinyPackageReader
    {
        /// <summary>
        /// One pool per purl component. ParsePurl and GetPurl pass type, name, group and qualifier
        /// through Intern, while versions are stored without pooling.
        /// </summary>
        private readonly InstancePool<string> types = new();
        private readonly InstancePool<string> names = new();
        private readonly InstancePool<string> groups = new();
        private readonly InstancePool<string> qualifiers = new();

        /// <summary>
        /// Reads one package object from the remote list. The reader must be on its StartObject and
        /// is left on its EndObject. When absent, listed defaults to true and the other two flags
        /// to false. purl, publishedDate and sha256 are required; publishedBy, deprecationReason
        /// and originUrl are passed on as null when absent.
        /// </summary>
        public (TinyPurl, TinyPackageInfo) ReadPackage(ref Utf8JsonStreamReader reader)
        {
            reader.EnsureType(JsonTokenType.StartObject);

            string? purl = null;
            DateTime? published = null;
            string? publishedBy = null;
            byte[]? sha256 = null;
            bool listed = true;
            bool cached = false;
            bool deprecated = false;
            string? deprecationReason = null;
            string? originUrl = null;

            reader.ReadAndEnsure();
            while (reader.TokenType != JsonTokenType.EndObject)
            {
                reader.EnsureType(JsonTokenType.PropertyName);
                // The || chain stops at the first overload whose name matches, and that overload
                // consumes the value. A repeated property overwrites the earlier value.
                var wasProcessed
                    = ReadProperty(ref reader, "purl"u8, ref purl)
                    || ReadProperty(ref reader, "sha256"u8, ref sha256)
                    || ReadProperty(ref reader, "publishedDate"u8, ref published)
                    || ReadProperty(ref reader, "publishedBy"u8, ref publishedBy)
                    || ReadProperty(ref reader, "listed"u8, ref listed)
                    || ReadProperty(ref reader, "cached"u8, ref cached)
                    || ReadProperty(ref reader, "deprecated"u8, ref deprecated)
                    || ReadProperty(ref reader, "deprecationReason"u8, ref deprecationReason)
                    || ReadProperty(ref reader, "originUrl"u8, ref originUrl);

                // Unknown properties are skipped together with their value, including nested
                // objects or arrays.
                if (!wasProcessed)
                    reader.Skip();

                // Moves to the next property name or to the object's EndObject.
                reader.ReadAndEnsure();
            }

            if (purl == null) ThrowMissingPurlException();
            // The purl is checked and parsed before the other required fields, so a missing or
            // malformed purl is reported first.
            var tpurl = ParsePurl(purl);
            
            if (published == null) ThrowMissingPublishedException();
            if (sha256 == null) ThrowMissingSha256Exception();
            
            // sha256 must decode to exactly 32 bytes, or InlineSha256 throws.
            var info = new TinyPackageInfo(new InlineSha256(sha256), published.GetValueOrDefault(), publishedBy!, listed, cached, deprecated, deprecationReason!, originUrl!);

            return (tpurl, info);
        }

        /// <summary>
        /// Shared by package deletes, symbols, tags and tag deletes. It reads purl, publishedDate
        /// and an optional tag and ignores other properties; each caller decides whether the tag is
        /// required.
        /// </summary>
        public (TinyPurl, DateTime, string?) ReadTagOrSymbolOrDelete(ref Utf8JsonStreamReader reader)
        {
            reader.EnsureType(JsonTokenType.StartObject);

            string? purl = null;
            DateTime? published = null;
            string? tag = null;

            reader.ReadAndEnsure();
            while (reader.TokenType != JsonTokenType.EndObject)
            {
                reader.EnsureType(JsonTokenType.PropertyName);
                var wasProcessed
                    = ReadProperty(ref reader, "purl"u8, ref purl)
                    || ReadProperty(ref reader, "publishedDate"u8, ref published)
                    || ReadProperty(ref reader, "tag"u8, ref tag);

                if (!wasProcessed)
                    reader.Skip();

                reader.ReadAndEnsure();
            }

            if (purl == null) ThrowMissingPurlException();
            var tpurl = ParsePurl(purl);

            if (published == null) ThrowMissingPublishedException();

            return (tpurl, published.GetValueOrDefault(), tag);
        }

        /// <summary>
        /// Converts a local package record into the same key and value shape the remote parse
        /// produces, so ComputeDiffsAsync can match them.
        /// </summary>
        public KeyValuePair<TinyPurl, TinyPackageInfo> ReadPackage(FeedReplicationPackage25 package)
        {
            var purl = this.GetPurl(package.Purl);
            var sha256 = new InlineSha256(package.SHA256);
            return KeyValuePair.Create(purl, new TinyPackageInfo(sha256, package.PublishedDate, package.PublishedBy, package.Listed, package.Cached, package.Deprecated, package.DeprecationReason, package.OriginUrl));
        }

        /// <summary>
        /// The record's PublishedDate serves as the deletion time that ComputeDiffsAsync compares
        /// with remote publish times.
        /// </summary>
        public KeyValuePair<TinyPurl, DateTime> ReadPackageDelete(FeedReplicationPackage25 package)
        {
            return KeyValuePair.Create(GetPurl(package.Purl), package.PublishedDate);
        }

        public KeyValuePair<TinyPurl, TinySymbolInfo> ReadSymbol(FeedReplicationSymbolPackage25 symbol)
        {
            return KeyValuePair.Create(this.GetPurl(symbol.Purl), new TinySymbolInfo(symbol.PublishedDate));
        }

        /// <summary>
        /// Local tags carry a versioned purl string, parsed exactly like remote text, and
        /// UpdatedDate becomes the Published time.
        /// </summary>
        public KeyValuePair<ReplicationTagId, ReplicationTagInfo> ReadTag(FeedReplicationTag tag)
        {
            var purl = this.ParsePurl(tag.Purl);
            var key = new ReplicationTagId(purl, tag.Tag);
            var info = new ReplicationTagInfo(purl.Version, tag.UpdatedDate);
            return KeyValuePair.Create(key, info);
        }

        public KeyValuePair<ReplicationTagId, DateTime> ReadTagDelete(FeedReplicationTag tag)
        {
            var purl = this.ParsePurl(tag.Purl);
            var key = new ReplicationTagId(purl, tag.Tag);
            return KeyValuePair.Create(key, tag.UpdatedDate);
        }

        /// <summary>
        /// Groups: 1 is the type up to the first slash, 2 is the group and name up to the first
        /// "@", 3 is the version up to the first "?", and 4 is the optional qualifier. The pattern
        /// is anchored at both ends, and Singleline lets the qualifier include newlines.
        /// </summary>
        [GeneratedRegex(@"\Apkg:(?<1>[^/]+)/(?<2>[^@]+)@(?<3>[^?]+)(\?(?<4>.*))?\z", RegexOptions.ExplicitCapture | RegexOptions.Singleline)]
        private static partial Regex ParsePurlRegex();

        [DoesNotReturn]
        internal static void ThrowHelper() => throw new FormatException("Invalid purl property.");

        private TinyPurl ParsePurl(string s)
        {
            var match = ParsePurlRegex().Match(s);
            if (!match.Success)
                ThrowHelper();

            var nameSpan = match.Groups[2].ValueSpan;

            var i = nameSpan.LastIndexOf('/');
            // A slash at index 0 is not treated as a group separator, so such a name keeps its
            // leading slash and gets no group.
            string? group = i > 0 ? nameSpan[..i].ToString() : null;
            string name = i > 0 ? nameSpan[(i + 1)..].ToString() : nameSpan.ToString();
            var qualifierGroup = match.Groups[4].Value;
            string? qualifier;
            // An empty qualifier after "?" is stored as null, the same as a purl without one.
            if (!string.IsNullOrEmpty(qualifierGroup))
            {
                qualifier = this.qualifiers.Intern(qualifierGroup);
            }
            else
            {
                qualifier = null;
            }

            // Name, group and version are unescaped; type and qualifier keep their text as
            // written.
            return new TinyPurl
            {
                Type = this.types.Intern(match.Groups[1].Value),
                Name = this.names.Intern(Uri.UnescapeDataString(name)),
                Group = group == null ? null : this.groups.Intern(Uri.UnescapeDataString(group)),
                Version = Uri.UnescapeDataString(match.Groups[3].Value),
                Qualifier = qualifier
            };
        }

        private TinyPurl GetPurl(PUrl purl)
        {
            // Builds the key from an already-parsed local PUrl, so nothing is unescaped here.
            var p = new TinyPurl
            {
                Type = this.types.Intern(purl.PackageType),
                Name = this.names.Intern(purl.PackageName),
                Group = purl.PackageGroupName == null ? null : this.groups.Intern(purl.PackageGroupName),
                Version = purl.PackageVersion,
                Qualifier = purl.Qualifier is null ? null : this.qualifiers.Intern(purl.Qualifier)
            };

            return p;
        }

        /// <summary>
        /// Each ReadProperty overload checks the current property name. On a match it reads the
        /// value token and converts it; otherwise it leaves the reader untouched so the next
        /// overload can try.
        /// </summary>
        private static bool ReadProperty(ref Utf8JsonStreamReader reader, ReadOnlySpan<byte> propertyName, [NotNullWhen(true)] ref string? value)
        {
            if (reader.ValueTextEquals(propertyName))
            {
                reader.Read();
                value = reader.GetString();
                return true;
            }

            return false;
        }

        private static bool ReadProperty(ref Utf8JsonStreamReader reader, ReadOnlySpan<byte> propertyName, [NotNullWhen(true)] ref byte[]? value)
        {
            if (reader.ValueTextEquals(propertyName))
            {
                reader.Read();
                // The value is a base64 string; its decoded length is checked later by
                // InlineSha256.
                value = reader.GetBytesFromBase64();
                return true;
            }

            return false;
        }

        private static bool ReadProperty(ref Utf8JsonStreamReader reader, ReadOnlySpan<byte> propertyName, ref DateTime? value)
        {
            if (reader.ValueTextEquals(propertyName))
            {
                reader.Read();
                // The date is read as a JSON date-time string.
                value = reader.GetDateTime();
                return true;
            }

            return false;
        }

        private static bool ReadProperty(ref Utf8JsonStreamReader reader, ReadOnlySpan<byte> propertyName, ref bool value)
        {
            if (reader.ValueTextEquals(propertyName))
            {
                reader.Read();
                // Accepts only a JSON boolean token for the flag.
                value = reader.GetBoolean();
                return true;
            }

            return false;
        }

        [DoesNotReturn]
        private static void ThrowMissingPurlException()
        {
            throw new InvalidDataException("Missing required property in state document: purl");
        }

        [DoesNotReturn]
        private static void ThrowMissingPublishedException()
        {
            throw new InvalidDataException("Missing required property in state document: published");
        }

        [DoesNotReturn]
        private static void ThrowMissingSha256Exception()
        {
            throw new InvalidDataException("Missing required property in state document: sha256");
        }
    }

    /// <summary>
    /// The parsed remote list, one frozen dictionary per section, each keyed as ComputeDiffsAsync
    /// expects.
    /// </summary>
    private sealed class ReplicationFeedState
    {
        public required FrozenDictionary<TinyPurl, TinyPackageInfo> Packages { get; init; }
        public required FrozenDictionary<TinyPurl, DateTime> PackageDeletes { get; init; }
        public required FrozenDictionary<TinyPurl, TinySymbolInfo> Symbols { get; init; }
        public required FrozenDictionary<ReplicationTagId, ReplicationTagInfo> Tags { get; init; }
        public required FrozenDictionary<ReplicationTagId, DateTime> TagDeletes { get; init; }
    }

    /// <summary>
    /// Versioned package key used for both sides. All five parts compare case-insensitively, and
    /// group and qualifier may be null.
    /// </summary>
    private sealed class TinyPurl : IEquatable<TinyPurl>, IReplicationItemKey
    {
        public required string Type { get; init; }
        public required string Name { get; init; }

        public required string Version { get; init; }

        public string? Group { get; init; }

        public string? Qualifier { get; init; }

        /// <summary>
        /// Converts to the library's PackageVersionId, keeping all five parts including the
        /// qualifier.
        /// </summary>
        public static implicit operator PackageVersionId(TinyPurl purl)
        {
            return new PackageVersionId(new PackageNameId(purl.Type, purl.Name, purl.Group), purl.Version, purl.Qualifier);
        }

        public bool Equals(TinyPurl? other)
        {
            if (other is null) return false;
            return string.Equals(this.Type, other.Type, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(this.Group, other.Group, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(this.Version, other.Version, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(this.Qualifier, other.Qualifier, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object? obj) => this.Equals(obj as TinyPurl);

        public override int GetHashCode()
        {
            // The hash covers name, version and qualifier, with a null qualifier hashed as empty.
            // Type and group are left out, which stays consistent with Equals.
            var hc = new HashCode();

            hc.Add(this.Name, StringComparer.OrdinalIgnoreCase);
            hc.Add(this.Version, StringComparer.OrdinalIgnoreCase);
            hc.Add(this.Qualifier ?? string.Empty, StringComparer.OrdinalIgnoreCase);

            return hc.ToHashCode();
        }

        public override string ToString()
        {
            var name = this.Group == null
                ? this.Name
                : this.Group + "/" + this.Name;

            var qualifier = this.Qualifier != null
                ? "?" + this.Qualifier
                : string.Empty;

            return $"pkg:{this.Type}/{string.Join('/', name.Split('/').Select(Uri.EscapeDataString))}@{Uri.EscapeDataString(this.Version)}{qualifier}";
        }

        public bool IsIncluded(FeedReplicatorInput config)
        {
            return config.IncludedInContentFilter(this.Group, this.Name);
        }
    }

    /// <summary>
    /// IsContentDifferent is always false, so a symbol package present on both sides is never
    /// re-sent; only presence matters. The timestamp is carried along as the publish date sent or
    /// installed.
    /// </summary>
    private readonly struct TinySymbolInfo : IReplicationInputItem<TinySymbolInfo>
    {
        public TinySymbolInfo(DateTime published)
        {
            this.Published = published;
        }

        public DateTime Published { get; }

        public bool IsContentDifferent(TinySymbolInfo other)
        {
            return false;
        }
    }

    /// <summary>
    /// Values compared in ComputeDiffsAsync: Published settles content conflicts and is checked
    /// against delete times.
    /// </summary>
    private interface IReplicationInputItem<TSelf> where TSelf : IReplicationInputItem<TSelf>
    {
        DateTime Published { get; }

        bool IsContentDifferent(TSelf other);
    }

    /// <summary>
    /// Lets ComputeDiffsAsync apply the content filter to any key type.
    /// </summary>
    private interface IReplicationItemKey
    {
        bool IsIncluded(FeedReplicatorInput config);
    }

    /// <summary>
    /// Contract for queued items: a static ItemType label and the item's Key.
    /// </summary>
    private interface IReplicationOutputItem<TSelf, TKey>
        where TSelf : IReplicationOutputItem<TSelf, TKey>
    {
        static abstract string ItemType { get; }

        TKey Key { get; }
    }

    private interface IReplicationOutputItem<TSelf, TKey, TValue> : IReplicationOutputItem<TSelf, TKey>
        where TSelf : IReplicationOutputItem<TSelf, TKey, TValue>
        where TValue : IReplicationInputItem<TValue>
    {
        /// <summary>
        /// A static factory, so ComputeDiffsAsync can build TSelf from a key and a value without an
        /// instance; metadataOnly defaults to false.
        /// </summary>
        static abstract TSelf Create(TKey key, TValue value, bool metadataOnly = false);
    }
}

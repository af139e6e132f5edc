/*
 * Replicates one feed with a remote server over HTTP. Create picks a subclass by feed type.
 * GetSyncStateAsync asks the remote state endpoint whether anything changed, and ReplicateAsync
 * then runs the subclass transfer inside a recorded execution. GetSyncStateAsync is what sets
 * FeedSyncContext and the chunked-upload flag, and it may turn off pushing, so those values only
 * mean something after it has run. Subclasses use the shared helpers here to build token-bearing
 * requests, move content in fixed-size byte ranges in either direction, and refresh a heartbeat
 * that outside code can poll. Log messages are queued until an execution and scope are known, and
 * a process-wide table remembers matching local and remote feed states so a later check can get a
 * 304 reply.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Gibraltar.Agent;
using Gibraltar.Agent.Metrics;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Licensing;
using Privobex.Serialization;
using Privobex.UPack;

namespace Privobex.ProGet.Service.Replication;

internal abstract partial class FeedReplicator : ILogSink, IDisposable
{
    /// <summary>
    /// The configured chunk size is in mebibytes and is converted to bytes here, so a setting of 10
    /// gives 10 * 1024 * 1024 = 10,485,760. The same value is the width of each download range, the
    /// size above which uploads are chunked, and the size of each upload part.
    /// </summary>
    protected static readonly int ChunkSize = ProGetConfig.Service.FeedReplicationChunkSize * 1024 * 1024;
    /// <summary>
    /// This table is static, so every replicator in the process shares it, keyed by feed id. Each
    /// read and write locks the list itself. An entry records the remote state number seen while
    /// the local feed had a given state number.
    /// </summary>
    private static readonly SortedList<int, EquivalentFeedState> KnownFeedStates = [];
    /// <summary>
    /// Older entries are dropped on lookup, so a remembered remote state is sent for at most an
    /// hour after it was first recorded.
    /// </summary>
    private static readonly TimeSpan FeedStateTimeout = TimeSpan.FromHours(1);

    /// <summary>
    /// With PublicationOnly, concurrent first uses may each run CreateHttpClient, but only one
    /// client is kept and returned to all callers.
    /// </summary>
    private readonly Lazy<HttpClient> httpClient;
    /// <summary>
    /// This stays false until GetSyncStateAsync parses the server's header, so uploads made before
    /// then are always sent unchunked.
    /// </summary>
    private bool supportsChunkedUpload;
    /// <summary>
    /// Holds messages logged before ReplicateAsync supplies an execution id and scope. It is set to
    /// null once they are flushed, and after that Log writes directly.
    /// </summary>
    private List<(IMessage message, DateTime time)>? pendingLogMessages = [];
    private readonly object logLock = new();
    /// <summary>
    /// The heartbeat is kept as ticks so it can be written and read atomically with Interlocked
    /// from any thread.
    /// </summary>
    private long heartbeatTicks = DateTime.UtcNow.Ticks;

    /// <summary>
    /// This stays at DateTime.MinValue when the feed has never synced.
    /// </summary>
    protected readonly DateTime lastSyncDate;

    private int? scopeSequence;

    protected FeedReplicator(FeedReplicatorInput input)
    {
        this.httpClient = new Lazy<HttpClient>(this.CreateHttpClient, LazyThreadSafetyMode.PublicationOnly);

        this.Config = input;

        // Moving the start back five minutes makes the window overlap the end of the previous
        // sync: a last sync at 12:00 gives 11:55.
        if (this.Feed.Data.LastSync_Date != null)
            this.lastSyncDate = this.Feed.Data.LastSync_Date.Value.AddMinutes(-5);

        this.PullServerContent = input.PullContent;
        this.PullServerDeletes = input.PullDeletes;
        this.PushContentToServer = input.PushContent;
        this.PushDeletesToServer = input.PushDeletes;
    }

    public int FeedId => this.Feed.FeedId;
    public string FeedName => this.Feed.FeedName;
    public bool Verbose { get; set; }
    public bool DryRun { get; set; }
    public Feed Feed => this.Config.Feed;
    public FeedReplicatorInput Config { get; }
    /// <summary>
    /// Reads the ticks atomically and marks the result as UTC. SetHeartbeat refreshes the value
    /// throughout transfers.
    /// </summary>
    public DateTime LastHeartBeat => new DateTime(Interlocked.Read(ref this.heartbeatTicks), DateTimeKind.Utc);
    protected bool SupportsChunkedUpload => this.supportsChunkedUpload;
    protected bool PullServerContent { get; }
    protected bool PullServerDeletes { get; }
    /// <summary>
    /// The setter is private because GetSyncStateAsync clears this flag when the server is
    /// read-only.
    /// </summary>
    protected bool PushContentToServer { get; private set; }
    protected bool PushDeletesToServer { get; private set; }
    protected int? ExecutionId { get; private set; }
    protected DateTime? ExecutionStartDate { get; set; }
    protected HttpClient Http => this.httpClient.Value;
    /// <summary>
    /// The attribute promises non-null, but the value is only assigned by GetSyncStateAsync and
    /// stays null before that.
    /// </summary>
    [NotNull]
    protected FeedSyncContext? FeedSyncContext { get; private set; }

    public static FeedReplicator Create(FeedReplicatorInput input)
    {
        // Asset and Docker feeds get their own replicators. Every other feed uses
        // PackageFeedReplicator, unless UseNewPackageReplication is set, in which case creation
        // throws.
        return input.Feed switch
        {
            AssetFeed => new AssetFeedReplicator(input),
            DockerFeed => new DockerFeedReplicator(input),
            _ when input.UseNewPackageReplication => throw new NotSupportedException(),
            _ => new PackageFeedReplicator(input),
        };
    }

    /// <summary>
    /// The base version reports an empty status; subclasses may override it.
    /// </summary>
    public virtual ActiveExecutionStatus GetStatus() => new ActiveExecutionStatus();

    /// <summary>
    /// Returns true only when the subclass finds remote changes in the state body. It returns false
    /// for a 304, an unsupported remote version, a veto from ProcessStateHeaders, or no changes.
    /// Error statuses and transport failures throw.
    /// </summary>
    public virtual async ValueTask<bool> GetSyncStateAsync(CancellationToken cancellationToken)
    {
        // The metric exists only when the metrics agent is enabled. It is written in the finally
        // block whatever the outcome, with the exception attached on failure.
        FeedReplicationMetric? metric = null;
        if (Loupe.Enabled)
            metric = new FeedReplicationMetric(this);

        try
        {
            // Trailing slashes are trimmed so that a remote URL ending in a slash does not get a
            // doubled slash before /state.
            var syncUrl = this.Config.RemoteUrl.TrimEnd('/');
            syncUrl += "/state";

            this.LogDebug("Requesting feed state from " + syncUrl + "...");
            using var req = this.NewHttpRequestMessage(HttpMethod.Get, syncUrl);

            // When a previous execution record is returned, its id, run state, status and run date
            // are sent. The run date is the end date, or the start date when there is none, in
            // round-trip "o" format. The log URL is added only when a web base URL is configured.
            var lastExec = DB.Executions_GetExecutions(1, replicationId: this.Config.FeedReplicationId, feedId: this.FeedId).FirstOrDefault();
            if (lastExec != null)
            {
                if (!string.IsNullOrEmpty(ProGetConfig.Web.BaseUrl))
                    req.Headers.Add("X-ProGet-ExecutionLogUrl", $"{ProGetConfig.Web.BaseUrl.TrimEnd('/')}/executions/execution-details?executionId={lastExec.Execution_Id}");
                req.Headers.Add("X-ProGet-LastExecutionId", lastExec.Execution_Id.ToString());
                req.Headers.Add("X-ProGet-LastExecutionState", lastExec.ExecutionRunState_Code);
                req.Headers.Add("X-ProGet-LastExecutionStatus", lastExec.ExecutionStatus_Code);
                req.Headers.Add("X-ProGet-LastExecutionRunDate", (lastExec.End_Date ?? lastExec.Start_Date).ToString("o"));
            }

            // NuGet feeds with symbol packages enabled announce sync protocol version 2.
            if (this.Feed is NuGetFeed { SnupkgEnabled: true })
            {
                req.Headers.Add("X-ProGet-NuGetSyncVersion", "2");
            }

            // A remembered remote state number is sent only while it still matches the local feed
            // state and is under an hour old. The server can then answer 304, which returns false
            // before any body is read.
            if (this.TryGetRemoteFeedStateNumber(out var feedState))
                req.Headers.Add("X-ProGet-FeedState", feedState.ToString());

            // ResponseHeadersRead returns once the headers arrive, so the body can be streamed
            // into ProcessRemoteFeedStateAsync instead of being buffered first.
            using var response = await this.Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                this.LogDebug("Replication server replied with 304 Not Modified.");
                return false;
            }
            else if (!response.IsSuccessStatusCode)
            {
                // For an error status, the exception message includes the status code, the reason
                // and the body text.
                var error = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                throw new Exception($"Server returned {(int)response.StatusCode} {response.ReasonPhrase}: {error}");
            }

            response.EnsureSuccessStatusCode();

            // A missing or unparsable header leaves supportsChunkedUpload false, because a failed
            // TryParse writes false.
            bool.TryParse(GetHeaderOrDefault(response, "X-ProGet-ChunkedUpload"), out this.supportsChunkedUpload);

            // A missing or unrecognized sync mode header is treated as read-write.
            if (!Enum.TryParse<ServerReplicationMode>(GetHeaderOrDefault(response, "X-ProGet-ServerSyncMode"), out var serverMode))
                serverMode = ServerReplicationMode.ReadWrite;

            if (serverMode == ServerReplicationMode.ReadOnly)
            {
                // Only this instance's push flags are cleared and a warning is logged. Pulling is
                // not affected.
                if( this.PushContentToServer || this.PushDeletesToServer)
                {
                    this.LogWarning($"Incoming replication Server only supports read-only replication, but outgoing replication client is set to {this.Config.ClientMode}. No changes will be pushed to the incoming replication server.");
                    this.PushContentToServer = false;
                    this.PushDeletesToServer = false;
                }
            }

            // All response headers are copied with case-insensitive keys. A header with several
            // values becomes one comma-joined string.
            this.FeedSyncContext = new FeedSyncContext(response.Headers.ToImmutableDictionary(h => h.Key, h => string.Join(',', h.Value), StringComparer.OrdinalIgnoreCase));

            if (this.FeedSyncContext.RemoteVersion is null || this.FeedSyncContext.RemoteVersion < new Version(24, 0, 20, 0))
            {
                this.LogError($"Remote ProGet version {this.FeedSyncContext.RemoteVersion} is not supported. Replication with this instance requires v2024.20 or later.");
                return false;
            }

            // A subclass can end the check here by returning false from ProcessStateHeaders.
            if (!this.ProcessStateHeaders(response.Headers))
                return false;

            using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

            // The heartbeat is refreshed before the body is processed, because processing can take
            // a long time.
            this.SetHeartbeat();
            // The remote state number is recorded only when no changes are found, not on this
            // path.
            var hasChanges = await this.ProcessRemoteFeedStateAsync(responseStream, cancellationToken);
            if (hasChanges)
                return true;

            // Caches this feed's current local state number together with the number from the
            // response header, so the next check can send it.
            if (int.TryParse(GetHeaderOrDefault(response, "X-ProGet-FeedState"), out feedState))
                this.SetRemoteFeedStateNumber(feedState);

            return false;
        }
        catch (Exception ex)
        {
            if (metric != null)
                metric.Exception = ex;

            throw;
        }
        finally
        {
            if (metric != null)
                EventMetric.Write(metric);
        }
    }

    /// <summary>
    /// Binds this replicator to an execution and log scope, flushes queued log entries, then runs
    /// the subclass transfer unless DryRun is set. A failure is logged with the elapsed time and
    /// rethrown unchanged.
    /// </summary>
    public async Task ReplicateAsync(int executionId, int scopeSequence, CancellationToken cancellationToken)
    {
        var startTime = DateTime.UtcNow;

        try
        {
            // Once both ids below are set, Log writes straight through instead of queueing.
            this.ExecutionId = executionId;
            this.scopeSequence = scopeSequence;
            this.ExecutionStartDate = startTime;

            // write logs that arrived before monitoring was sets up to db now
            using (var db = new DB.Context())
            {
                // Queued messages are passed with the time they were captured, not the time of the
                // flush.
                foreach (var (message, time) in this.pendingLogMessages!)
                {
                    await db.Executions_AddLogEntryAsync(
                        executionId,
                        scopeSequence,
                        (int)message.Level,
                        PrivobexLib.UTF8Encoding.GetBytes(message.Message ?? string.Empty),
                        time
                    );
                }

                // Clearing the list is safe for Log, because Log only appends while an id is
                // missing, and both ids were set above.
                this.pendingLogMessages = null;
            }

            this.SetHeartbeat();

            if (this.DryRun)
                this.LogInformation("Replication is in dry run mode, so no replication will be performed.");
            else
                await this.ReplicateAsync(cancellationToken).ConfigureAwait(false);

            // Elapsed time is measured in UTC, while the finish time shown is local time.
            this.LogInformation($"Execution #{executionId} finished successfully at {DateTime.Now} after {DateTime.UtcNow.Subtract(startTime)}.");
        }
        catch
        {
            // The failure line goes through Log, so it reaches the execution log before the
            // original exception is rethrown.
            this.LogError($"Execution #{executionId} failed at {DateTime.Now} after {DateTime.UtcNow.Subtract(startTime)}.");
            throw;
        }
    }

    /// <summary>
    /// Reads the remote state body and returns true when the remote feed has changes that need
    /// replicating.
    /// </summary>
    protected abstract ValueTask<bool> ProcessRemoteFeedStateAsync(Stream stream, CancellationToken cancellationToken);
    /// <summary>
    /// Runs the actual transfer. It is called only from the public ReplicateAsync, and not in dry
    /// run mode.
    /// </summary>
    protected abstract Task ReplicateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The lock keeps entries in call order across threads, both when writing directly and when
    /// queueing.
    /// </summary>
    public virtual void Log(IMessage message)
    {
        // need to block to ensure order in logs is accurate
        lock (this.logLock)
        {
            if (this.ExecutionId != null && this.scopeSequence != null)
            {
                DB.Executions_AddLogEntry(
                    this.ExecutionId,
                    this.scopeSequence,
                    (int)message.Level,
                    PrivobexLib.UTF8Encoding.GetBytes(message.Message ?? string.Empty),
                    DateTime.UtcNow
                );
            }
            else
            {
                // The capture time is stored so flushed entries keep their original timestamps and
                // order.
                this.pendingLogMessages!.Add((message, DateTime.UtcNow));
            }
        }
    }

    /// <summary>
    /// Disposes the Feed supplied in the input, so the replicator owns it once constructed.
    /// </summary>
    public void Dispose()
    {
        this.Feed?.Dispose();
    }

    /// <summary>
    /// An infinite timeout means transfers are bounded only by the cancellation tokens passed in.
    /// The version header is added only when the application version is known.
    /// </summary>
    protected virtual HttpClient CreateHttpClient()
    {
        var client = SDK.CreateHttpClient();
        client.Timeout = Timeout.InfiniteTimeSpan;

        var version = PrivobexLib.ApplicationVersion;
        if (version is not null)
            client.DefaultRequestHeaders.Add("X-ProGet-Version", version.ToString());

        return client;
    }
    /// <summary>
    /// The base version accepts any headers. An override returns false to make GetSyncStateAsync
    /// report no changes.
    /// </summary>
    protected virtual bool ProcessStateHeaders(HttpResponseHeaders headers) => true;
    /// <summary>
    /// Tells the server about the execution this replication runs in (it records them against the
    /// client): its log URL, id, and that it is running.
    /// </summary>
    protected void AddRunningExecutionHeaders(HttpRequestMessage request)
    {
        // Does nothing before ReplicateAsync has set ExecutionId. It sends fixed status and state
        // codes, unlike the stored values GetSyncStateAsync sends, and uses the current time as
        // the run date when no start date is set.
        if (this.ExecutionId != null)
        {
            if (!string.IsNullOrEmpty(ProGetConfig.Web.BaseUrl))
                request.Headers.Add("X-ProGet-ExecutionLogUrl", $"{ProGetConfig.Web.BaseUrl.TrimEnd('/')}/executions/execution-details?executionId={this.ExecutionId}");
            request.Headers.Add("X-ProGet-LastExecutionId", this.ExecutionId.ToString());
            request.Headers.Add("X-ProGet-LastExecutionStatus", "S");
            request.Headers.Add("X-ProGet-LastExecutionState", "X");
            request.Headers.Add("X-ProGet-LastExecutionRunDate", (this.ExecutionStartDate ?? DateTime.UtcNow).ToString("o"));
        }
    }
    /// <summary>
    /// Every request built here carries the sync token, the client mode and the edge-node flag.
    /// Edge nodes add the configured name, category and subcategory; other instances send only the
    /// machine name.
    /// </summary>
    protected HttpRequestMessage NewHttpRequestMessage(HttpMethod method, string url)
    {
        var req = new HttpRequestMessage(method, url);
        req.Headers.Add("X-ProGet-SyncToken", this.Config.SyncToken);
        req.Headers.Add("X-ProGet-ClientSyncMode", this.Config.ClientMode.ToString());
        req.Headers.Add("X-ProGet-EdgeNode", LicensingInformation.IsEdgeNode.ToString());
        if (LicensingInformation.IsEdgeNode)
        {
            req.Headers.Add("X-ProGet-InstanceName", AH.CoalesceString(ProGetConfig.Licensing.EdgeNodeName, Environment.MachineName));
            req.Headers.Add("X-ProGet-InstanceCategory", ProGetConfig.Licensing.EdgeNodeCategory);
            req.Headers.Add("X-ProGet-InstanceSubcategory", ProGetConfig.Licensing.EdgeNodeSubcategory);
        }
        else
        {
            req.Headers.Add("X-ProGet-InstanceName", Environment.MachineName);
        }
        
        return req;
    }

    /// <summary>
    /// Downloads one item by first asking for ChunkSize bytes. A 206 reply is continued range by
    /// range into a temporary stream; any other success reply is copied whole. Either buffer is
    /// rewound and passed to installAsync with the publish date, tags and first response. Bad
    /// headers or statuses are logged and the method returns without installing.
    /// </summary>
    protected async Task HandlePossiblyChunkedDownloadAsync(Func<HttpRequestMessage> createRequest, Func<Stream, DateTime?, string?, HttpResponseMessage, Task> installAsync, CancellationToken cancellationToken)
    {
        // initial request to get package length and confirm existence
        var request = createRequest();
        // The range is inclusive, so a chunk size of 10,485,760 asks for bytes=0-10485759.
        request.Headers.Add("X-ProGet-Range", "bytes=0-" + (ChunkSize - 1));

        using var response = await this.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        this.SetHeartbeat();

        // The first response's publish date is kept so that a change to the item between chunks
        // can be detected.
        var publishDate = AH.ParseDate(GetHeaderOrDefault(response, "X-ProGet-PublishDate"))?.ToUniversalTime();
        var tags = GetHeaderOrDefault(response, "X-ProGet-PackageTags");

        if (this.Verbose)
            this.LogDebug("HTTP Response: " + (int)response.StatusCode);

        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            // chunked response
            var responseRange = ResponseRangeRegex().Match(GetHeaderOrDefault(response, "X-ProGet-Content-Range") ?? string.Empty);
            if (!responseRange.Success)
            {
                this.LogError("Invalid value for X-ProGet-Range response header.");
                return;
            }

            if (!long.TryParse(responseRange.Groups[1].ValueSpan, out var startOffset) || !long.TryParse(responseRange.Groups[2].ValueSpan, out var endOffset) || !long.TryParse(responseRange.Groups[3].ValueSpan, out var totalLength))
            {
                this.LogError("Invalid value for X-ProGet-Range response header.");
                return;
            }

            if (this.Verbose)
                this.LogDebug($"Chunked response; {startOffset}-{endOffset} (total: {totalLength})");

            // The temporary stream is given the full length from the header before any data is
            // copied.
            using var tempStream = new TemporaryStream(totalLength);
            this.SetHeartbeat();
            using (var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken))
            {
                await responseStream.CopyToAsync(tempStream, cancellationToken);
            }

            this.SetHeartbeat();

            // For example, a first chunk of 0-10485759 out of 26214400 leaves the offset at
            // 10485760.
            var currentOffset = endOffset + 1;
            if (this.Verbose)
                this.LogDebug($"First chunk received; current offset = {currentOffset}");

            while (currentOffset < totalLength)
            {
                request = createRequest();
                // The last range is clipped to the bytes that remain. From offset 20971520 with a
                // total of 26214400, the request is bytes=20971520-26214399, and the loop ends
                // when the offset reaches 26214400.
                var range = $"bytes={currentOffset}-{currentOffset + Math.Min(ChunkSize, totalLength - currentOffset) - 1}";
                request.Headers.Add("X-ProGet-Range", range);

                if (this.Verbose)
                    this.LogDebug("Requesting additional chunk (" + range + ")");

                this.SetHeartbeat();

                using var response2 = await this.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                this.SetHeartbeat();

                responseRange = ResponseRangeRegex().Match(GetHeaderOrDefault(response2, "X-ProGet-Content-Range") ?? string.Empty);

                if (!long.TryParse(responseRange.Groups[1].ValueSpan, out _) || !long.TryParse(responseRange.Groups[2].ValueSpan, out var nextEndOffset) || !long.TryParse(responseRange.Groups[3].ValueSpan, out var nextTotalLength))
                {
                    this.LogError("Invalid value for X-ProGet-Range response header.");
                    return;
                }

                // Every later chunk must report the same publish date and total length as the
                // first. Otherwise the partial download is discarded.
                if (AH.ParseDate(GetHeaderOrDefault(response2, "X-ProGet-PublishDate"))?.ToUniversalTime() != publishDate)
                {
                    this.LogError("Package has changed since download started.");
                    return;
                }

                if (nextTotalLength != totalLength)
                {
                    this.LogError("Length of package changed since download started.");
                    return;
                }

                using (var responseStream = await response2.Content.ReadAsStreamAsync(cancellationToken))
                {
                    this.SetHeartbeat();
                    await responseStream.CopyToAsync(tempStream, cancellationToken);
                }

                // The next offset follows the end the server reported, not the end that was
                // requested.
                currentOffset = nextEndOffset + 1;

                this.SetHeartbeat();
            }

            // Rewinds the buffer so installAsync reads from the first byte.
            tempStream.Position = 0;

            if (this.Verbose)
                this.LogDebug("Package received; installing...");

            // install
            await installAsync(tempStream, publishDate, tags, response);
            this.SetHeartbeat();

            if (this.Verbose)
                this.LogDebug("Package installed.");

        }
        else
        {
            // non-chunked response
            if (this.Verbose)
                this.LogDebug("Unchunked response; length=" + response.Content.Headers.ContentLength);

            // An error status is logged rather than thrown here, so the caller sees a normal
            // return with nothing installed.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                this.LogError($"Server returned {(int)response.StatusCode} {response.StatusCode}: {error}");
                return;
            }

            using (var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken))
            {
                // read to temp stream first, to prevent deadlock on changind file/folder activities
                using var tempStream = new TemporaryStream();
                this.SetHeartbeat();
                await responseStream.CopyToAsync(tempStream, cancellationToken).ConfigureAwait(false);

                tempStream.Position = 0;

                if (this.Verbose)
                    this.LogDebug("Package received; installing...");

                // install
                await installAsync(tempStream, publishDate, tags, response);
                this.SetHeartbeat();

                if (this.Verbose)
                    this.LogDebug("Package installed.");
            }
        }
    }

    /// <summary>
    /// Uploads source with PUT. When the server reported chunked-upload support and source is
    /// longer than ChunkSize, it sends ranged PUTs sharing one request id, then a completion
    /// request; otherwise it sends one PUT with the whole stream. Source must report its Length and
    /// is read from its current position.
    /// </summary>
    protected async Task HandlePossiblyChunkedUploadAsync(Func<HttpRequestMessage> createRequest, Stream source, CancellationToken cancellationToken)
    {
        if (this.SupportsChunkedUpload && source.Length > ChunkSize)
        {
            if (this.Verbose)
                this.LogDebug($"Performing chunked upload over {source.Length} bytes...");

            // One id ties all the parts and the completion request together.
            var requestId = Guid.NewGuid().ToString("n");

            HttpRequestMessage newRequestWithPut()
            {
                var r = createRequest();
                // Whatever method createRequest set is replaced with PUT.
                r.Method = HttpMethod.Put;
                return r;
            }

            var seq = 1;

            // With ChunkSize 10,485,760 and a 26,214,400-byte source, parts is 2 and lastPart is
            // 5,242,880, giving the lengths 10485760, 10485760 and 5242880.
            var parts = source.Length / ChunkSize;
            var lastPart = (int)(source.Length % ChunkSize);

            IEnumerable<int> lengths = Enumerable.Repeat(ChunkSize, (int)parts);
            if (lastPart > 0)
                lengths = lengths.Concat([lastPart]);

            long currentOffset = 0;

            // This iterator is lazy, so currentOffset advances as each request is produced. In the
            // example above the ranges are 0-10485759, 10485760-20971519 and 20971520-26214399.
            IEnumerable<(HttpRequestMessage rq, int length)> getChunkedUploadRequests()
            {
                foreach (var length in lengths)
                {
                    var request = newRequestWithPut();
                    request.Headers.Add("X-ProGet-Sync-RequestId", requestId);
                    request.Headers.Add("X-ProGet-Range", $"bytes={currentOffset}-{currentOffset + length - 1}");
                    currentOffset += length;
                    yield return (request, length);
                }
            }

            foreach (var (request, length) in getChunkedUploadRequests())
            {
                using (request)
                {
                    this.SetHeartbeat();

                    if (this.Verbose)
                        this.LogDebug($"Sending chunk {seq} ({length} bytes)...");

                    // set content explicitly
                    request.Content = new PartContent(source, length);

                    // If any part fails, EnsureSuccessStatusCode throws before the completion
                    // request is sent.
                    using var response = await this.Http.SendAsync(request, cancellationToken);
                    this.SetHeartbeat();

                    response.EnsureSuccessStatusCode();
                    seq++;
                }
            }

            if (this.Verbose)
                this.LogDebug("Sending final request to complete chunked upload...");

            using var request2 = newRequestWithPut();
            request2.Headers.Add("X-ProGet-Sync-RequestId", requestId);
            // The completion request carries the shared id and the literal range "complete", and
            // has no body.
            request2.Headers.Add("X-ProGet-Range", "complete");

            // don't implicitly set a content for each chunk in case upstream server is using asp.net, to 
            // prevent the runtime from acquiring resources we don't actually need for this
            using var response3 = await this.Http.SendAsync(request2, cancellationToken);
            this.SetHeartbeat();
            response3.EnsureSuccessStatusCode();
        }
        else
        {
            if (this.Verbose)
                this.LogDebug($"Performing standard (non chunked) upload over {source.Length} bytes...");

            var request = createRequest();
            request.Method = HttpMethod.Put;

            using (var content = new StreamContent(new UndisposableStream(source)))
            {
                request.Content = content;
                using var response = await this.Http.SendAsync(request, cancellationToken);
                response.EnsureSuccessStatusCode();

                this.SetHeartbeat();
            }

            this.SetHeartbeat();
        }
    }

    /// <summary>
    /// Called around each slow step, so anything watching LastHeartBeat sees progress during long
    /// transfers.
    /// </summary>
    protected void SetHeartbeat()
    {
        Interlocked.Exchange(ref this.heartbeatTicks, DateTime.UtcNow.Ticks);
    }
    /// <summary>
    /// Several values are concatenated with no separator, and null is returned when the header is
    /// absent.
    /// </summary>
    protected static string? GetHeaderOrDefault(HttpResponseMessage response, string header)
    {
        return response.Headers.TryGetValues(header, out var values) ? string.Join(string.Empty, values) : null;
    }
    /// <summary>
    /// Returns true only when the cached entry's local state still equals the feed's current state
    /// number and the entry is under an hour old. For example, local 42 cached with remote 7
    /// returns 7 thirty minutes later. Once the local number becomes 43, the entry is removed.
    /// </summary>
    protected bool TryGetRemoteFeedStateNumber(out int remoteNumber)
    {
        lock (KnownFeedStates)
        {
            if (KnownFeedStates.TryGetValue(this.FeedId, out var state))
            {
                if (state.LocalFeedState == this.Feed.Data.FeedState_Number && DateTime.UtcNow.Subtract(state.PopulatedDate) < FeedStateTimeout)
                {
                    remoteNumber = state.RemoteFeedState;
                    return true;
                }
                else
                {
                    // soft cleanup
                    KnownFeedStates.Remove(this.FeedId);
                }
            }
        }

        remoteNumber = default;
        return false;
    }
    /// <summary>
    /// Nothing is cached when the feed has no local state number. An identical existing pair is
    /// left in place, so its PopulatedDate, and with it the one-hour expiry, is not reset.
    /// </summary>
    protected void SetRemoteFeedStateNumber(int remoteNumber)
    {
        if (this.Feed.Data.FeedState_Number == null)
            return;

        lock (KnownFeedStates)
        {
            if (KnownFeedStates.TryGetValue(this.FeedId, out var state) && state.LocalFeedState == this.Feed.Data.FeedState_Number && state.RemoteFeedState == remoteNumber)
                return;

            KnownFeedStates[this.FeedId] = new EquivalentFeedState((int)this.Feed.Data.FeedState_Number!, remoteNumber);
        }
    }

    /// <summary>
    /// Sends a fixed-length slice of a shared stream. Reporting the exact length lets the HTTP
    /// client send a Content-Length header instead of a body of unknown size.
    /// </summary>
    protected sealed class PartContent(Stream source, long length) : StreamContent(new LimitedStream(source, length))
    {
        private readonly long length = length;

        protected override bool TryComputeLength(out long length)
        {
            length = this.length;
            return true;
        }

        /// <summary>
        /// Positions are relative to where the base stream stood at construction, and reads stop at
        /// Length.
        /// </summary>
        private sealed class LimitedStream : Stream
        {
            private readonly Stream baseStream;
            private readonly long startPosition;
            private long position;

            public LimitedStream(Stream stream, long length)
            {
                this.baseStream = stream;
                this.Length = length;
                // When the base stream cannot seek, the start is taken as 0.
                this.startPosition = this.baseStream.CanSeek ? this.baseStream.Position : 0;
            }

            public override bool CanRead => true;
            public override bool CanSeek => this.baseStream.CanSeek;
            public override bool CanWrite => false;
            public override long Length { get; }
            public override long Position
            {
                get => this.position;
                set
                {
                    this.baseStream.Position = this.startPosition + value;
                    this.position = value;
                }
            }

            public override void Flush() { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Reads are capped at the bytes left in the slice. For example, Length 5,242,880,
                // position 5,242,000 and count 81,920 give maxBytes 880; at the end the read
                // returns 0 as end of stream.
                int maxBytes = (int)Math.Min(count, this.Length - this.position);
                if (maxBytes <= 0)
                    return 0;

                var read = this.baseStream.Read(buffer, offset, maxBytes);
                this.position += read;
                return read;
            }
            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                int maxBytes = (int)Math.Min(count, this.Length - this.position);
                if (maxBytes <= 0)
                    return 0;

                var read = await this.baseStream.ReadAsync(buffer.AsMemory(offset, maxBytes), cancellationToken).ConfigureAwait(false);
                this.position += read;
                return read;
            }
            public override int ReadByte()
            {
                if (this.position >= this.Length)
                    return -1;

                var value = this.baseStream.ReadByte();
                if (value >= 0)
                    this.position++;
                return value;
            }
            public override int Read(Span<byte> buffer)
            {
                int maxBytes = (int)Math.Min(buffer.Length, this.Length - this.position);
                if (maxBytes <= 0)
                    return 0;

                var read = this.baseStream.Read(buffer[..maxBytes]);
                this.position += read;
                return read;
            }
            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            {
                int maxBytes = (int)Math.Min(buffer.Length, this.Length - this.position);
                if (maxBytes <= 0)
                    return 0;

                var read = await this.baseStream.ReadAsync(buffer[..maxBytes], cancellationToken).ConfigureAwait(false);
                this.position += read;
                return read;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                // Begin and End are shifted by startPosition into base positions, Current passes
                // through unchanged, and the result is converted back to a position relative to
                // the slice.
                return this.position = (origin switch
                {
                    SeekOrigin.Begin => this.baseStream.Seek(this.startPosition + offset, SeekOrigin.Begin),
                    SeekOrigin.Current => this.baseStream.Seek(offset, SeekOrigin.Current),
                    SeekOrigin.End => this.baseStream.Seek(this.startPosition + this.Length + offset, SeekOrigin.Begin),
                    _ => throw new ArgumentOutOfRangeException(nameof(origin))
                }) - this.startPosition;
            }
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A read-only pass-through that reports every positive byte count read to the callback. It
    /// owns the wrapped stream and disposes it.
    /// </summary>
    protected sealed class ProgressStream : Stream
    {
        private readonly Stream stream;
        private readonly Action<int> reportProgress;

        private ProgressStream(Stream source, Action<int> reportProgress)
        {
            this.stream = source;
            this.reportProgress = reportProgress;
        }

        public override bool CanRead => true;
        public override bool CanSeek => this.stream.CanSeek;
        public override bool CanWrite => false;
        public override long Length => this.stream.Length;
        public override long Position
        {
            get => this.stream.Position;
            set => this.stream.Position = value;
        }

        /// <summary>
        /// Without a callback the source is returned unwrapped, so there is no extra layer.
        /// </summary>
        public static Stream Create(Stream source, Action<int>? reportProgress)
        {
            if (reportProgress is null)
                return source;

            return new ProgressStream(source, reportProgress);
        }

        public override void Flush() => stream.Flush();

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = this.stream.Read(buffer, offset, count);
            if (read > 0)
                this.reportProgress(read);
            return read;
        }
        public override int Read(Span<byte> buffer)
        {
            var read = this.stream.Read(buffer);
            if (read > 0)
                this.reportProgress(read);
            return read;
        }
        public override int ReadByte()
        {
            var value = this.stream.ReadByte();
            // A successful single-byte read reports a count of 1.
            if (value >= 0)
                this.reportProgress(1);
            return value;
        }
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var read = await this.stream.ReadAsync(buffer.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);
            if (read > 0)
                this.reportProgress(read);
            return read;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var read = await this.stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read > 0)
                this.reportProgress(read);
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return this.stream.Seek(offset, origin);
        }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// Disposing the wrapper also disposes the source stream.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.stream.Dispose();

            base.Dispose(disposing);
        }
    }


    /// <summary>
    /// The properties of this event are read when it is written, so they reflect the replicator's
    /// state at the end of GetSyncStateAsync.
    /// </summary>
    [EventMetric("Privobex", "Feed Replication", "Get State")]
    private sealed class FeedReplicationMetric
    {
        private readonly FeedReplicator replicator;
        private readonly Stopwatch stopwatch;

        public FeedReplicationMetric(FeedReplicator replicator)
        {
            this.replicator = replicator;

            // The stopwatch starts when the metric is constructed, so Duration covers the whole
            // state request up to the finally block.
            this.stopwatch = Stopwatch.StartNew();
            this.StartTime = DateTimeOffset.Now;
        }

        [EventMetricValue("Feed", SummaryFunction.Count, null, Caption = "Feed")]
        public string FeedName => this.replicator.FeedName;
        [EventMetricValue("FeedType", SummaryFunction.Count, null, Caption = "Feed Type")]
        public string FeedType => this.replicator.Feed.FeedType.ToString();
        [EventMetricValue("SupportsChunkedUpload", SummaryFunction.Count, null, Caption = "Supports Chunked Upload")]
        public bool SupportsChunkedUpload => this.replicator.supportsChunkedUpload;
        [EventMetricValue("StartTime", SummaryFunction.Count, null, Caption = "Start Time")]
        public DateTimeOffset StartTime { get; }
        [EventMetricValue("Duration", SummaryFunction.Average, "ms")]
        public TimeSpan Duration => this.stopwatch.Elapsed;
        [EventMetricValue("LastSyncTime", SummaryFunction.Count, null, Caption = "Last Sync Time")]
        public DateTimeOffset LastSyncTime => new(replicator.lastSyncDate, TimeSpan.Zero);
        [EventMetricValue("Exception", SummaryFunction.Count, null)]
        public Exception? Exception { get; set; }
    }

    /// <summary>
    /// An immutable pairing of local and remote state numbers, stamped with the time it was created
    /// for the one-hour expiry.
    /// </summary>
    private sealed class EquivalentFeedState(int localFeedState, int remoteFeedState)
    {
        public DateTime PopulatedDate { get; } = DateTime.UtcNow;
        public int LocalFeedState { get; } = localFeedState;
        public int RemoteFeedState { get; } = remoteFeedState;
    }

    /// <summary>
    /// \A and \z make the whole header match or fail. ExplicitCapture keeps only the numbered
    /// groups 1, 2 and 3, which hold start, end and total.
    /// </summary>
    [GeneratedRegex(@"\Abytes (?<1>[0-9]+)-(?<2>[0-9]+)/(?<3>[0-9]+)\z", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Singleline)]
    protected static partial Regex ResponseRangeRegex();
}

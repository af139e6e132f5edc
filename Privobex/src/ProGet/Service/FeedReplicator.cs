/*
 * Replicates one feed with a remote replication endpoint in two phases. GetSyncStateAsync
 * downloads the remote state JSON and parses it with ReadPackageList, ReadPackage and
 * ReadPackageVersion. AnalyzeSyncData compares that state with local packages and local deletes
 * and fills four work queues. ReplicateAsync drains those queues in a fixed order, using
 * CreatePackageRequest for each HTTP call. State must be read before replication runs, because the
 * string pools are discarded after analysis and each queue is set to null once drained, so an
 * instance serves a single run. Log messages are buffered until ReplicateAsync supplies execution
 * ids, and SetHeartBeat records progress that other threads read through LastHeartBeat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Gibraltar.Agent.Metrics;
using Privobex;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Newtonsoft.Json;

#nullable enable

namespace Privobex.ProGet.Service
{
    internal sealed class FeedReplicator : ILogSink, IDisposable
    {
        /// <summary>
        /// The configured value is in megabytes and is converted to bytes. For example, a setting
        /// of 8 gives 8 * 1024 * 1024 = 8,388,608 bytes per transfer chunk.
        /// </summary>
        private static readonly int ChunkSize = ProGetConfig.Service.FeedReplicationChunkSize * 1024 * 1024;
        /// <summary>
        /// Parses range headers of the form "bytes start-end/total". With ExplicitCapture only the
        /// numbered named groups are kept, so "bytes 0-1023/5000" yields groups 1, 2 and 3 as 0,
        /// 1023 and 5000.
        /// </summary>
        private static readonly LazyRegex ResponseRangeRegex = new LazyRegex(@"^bytes (?<1>[0-9]+)-(?<2>[0-9]+)/(?<3>[0-9]+)$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);

        /// <summary>
        /// Both ids stay null until ReplicateAsync sets them. While either is null, Log buffers
        /// messages instead of writing them to the database.
        /// </summary>
        private int? executionId;
        private int? scopeSequence;
        private Feed? feed;
        /// <summary>
        /// Interning pools let the many ids that repeat the same group, version or file-type text
        /// share one string instance. ProcessRemoteFeedState sets them to null once analysis is
        /// done.
        /// </summary>
        private InstancePool<string> groupPool = new InstancePool<string>();
        private InstancePool<string> versionPool = new InstancePool<string>();
        private InstancePool<string> fileTypePool = new InstancePool<string>();
        /// <summary>
        /// Read from the X-ProGet-ChunkedUpload response header. When it is false,
        /// PushRemotePackageAsync always sends a single PUT.
        /// </summary>
        private bool supportsChunkedUpload;
        /// <summary>
        /// Read from the X-ProGet-ServerSyncMode header. Together with the client mode, it drives
        /// PullPackages and PushPackages.
        /// </summary>
        private ServerReplicationMode serverReplicationMode;
        /// <summary>
        /// The four queues are filled by AnalyzeSyncData and trimmed by replication mode in
        /// ProcessRemoteFeedState. ReplicateAsync drains each one and then sets it to null.
        /// </summary>
        private Queue<TinyPackageId> packagesToFetch = new Queue<TinyPackageId>();
        private Queue<TinyPackageId> deletesToFetch = new Queue<TinyPackageId>();
        private Queue<TinyPackageId> packagesToPush = new Queue<TinyPackageId>();
        private Queue<TinyPackageId> deletesToPush = new Queue<TinyPackageId>();
        /// <summary>
        /// Holds messages logged before ReplicateAsync runs, each with the time it was logged, so
        /// they can be written later with their original timestamps. It is set to null after they
        /// are flushed.
        /// </summary>
        private List<(IMessage Message, DateTime Timestamp)>? pendingLogMessages = new List<(IMessage, DateTime)>();
        private readonly object logLock = new object();
        /// <summary>
        /// When the feed has no last sync date, this keeps the default DateTime value. It is used
        /// only when the remote returns an incremental "updated" list.
        /// </summary>
        private readonly DateTime lastSyncDate;
        /// <summary>
        /// Stored as raw ticks in a long so Interlocked can read and write it atomically across
        /// threads.
        /// </summary>
        private long heartBeatTicks = DateTime.UtcNow.Ticks;

        /// <summary>
        /// The replicator takes ownership of the feed: Dispose disposes it.
        /// </summary>
        public FeedReplicator(Feed feed)
        {
            this.feed = feed;

            // With no LastSyncDate, lastSyncDate keeps its default value, and incremental queries
            // use that minimum date.
            if (this.feed.LastSyncDate != null)
            {
                // for safety, we'll pad the time by 5 mins to provide wiggle room for
                // modifications abnormally close to the last sync date
                this.lastSyncDate = this.feed.LastSyncDate.Value.AddMinutes(-5);
            }
        }

        public int FeedId => this.feed!.FeedId;
        public string FeedName => this.feed!.FeedName;

        /// <summary>
        /// When set, the pull path logs extra debug detail about HTTP status, ranges and
        /// installation.
        /// </summary>
        public bool Verbose { get; set; }
        /// <summary>
        /// Reads the ticks atomically, so a monitor on another thread sees a consistent value while
        /// a transfer updates it.
        /// </summary>
        public System.DateTime LastHeartBeat => new DateTime(Interlocked.Read(ref this.heartBeatTicks), DateTimeKind.Utc);

        /// <summary>
        /// PullPackages is true only when the client mode is Pull or Both and the server mode is
        /// Push or Both. PushPackages applies the mirror-image test. ProcessRemoteFeedState uses
        /// both to discard queued work the modes do not allow.
        /// </summary>
        private bool PullPackages => (feed!.ReplicationConfiguration.ClientMode.IsIn(ClientReplicationMode.Pull, ClientReplicationMode.Both) && this.serverReplicationMode.IsIn(ServerReplicationMode.Push, ServerReplicationMode.Both));
        private bool PushPackages => (feed!.ReplicationConfiguration.ClientMode.IsIn(ClientReplicationMode.Push, ClientReplicationMode.Both) && this.serverReplicationMode.IsIn(ServerReplicationMode.Pull, ServerReplicationMode.Both));

        /// <summary>
        /// Sends GET to SourceUrl plus "/state", with the sync token and client mode as headers. It
        /// records the server's chunked-upload support and replication mode, then parses the
        /// gzip-capable JSON body to build the work queues. Returns true when any queue holds work
        /// after mode filtering.
        /// </summary>
        public async Task<bool> GetSyncStateAsync(CancellationToken cancellationToken)
        {
            // The metric is created only when Loupe is enabled. Its stopwatch and start time begin
            // at this point, so Duration covers the request and the analysis.
            var metric = Loupe.Enabled ? new FeedReplicationMetric(this) : null;

            try
            {
                string url = feed!.ReplicationConfiguration.SourceUrl!.TrimEnd('/');
                url += "/state";

                this.LogDebug($"Requesting feed state from {url}...");

                var request = WebRequest.CreateHttp(url);
                request.Headers.Add("X-ProGet-SyncToken", feed.ReplicationConfiguration.ClientToken);
                request.Headers.Add("X-ProGet-ClientSyncMode", feed.ReplicationConfiguration.ClientMode.ToString());
                request.AutomaticDecompression = DecompressionMethods.GZip;
                request.UseDefaultCredentials = true;
                using var response = (HttpWebResponse)await request.GetResponseAsync(cancellationToken).ConfigureAwait(false);
                using var responseStream = response.GetResponseStream();
                using var responseReader = new StreamReader(responseStream, PrivobexLib.UTF8Encoding);
                using var reader = new JsonTextReader(responseReader);

                // TryParse leaves the flag false when the header is missing or is not a boolean.
                bool.TryParse(response.Headers["X-ProGet-ChunkedUpload"], out supportsChunkedUpload);
                // A missing or unrecognised server mode is treated as Both, so only the client
                // mode limits the work.
                if (!Enum.TryParse<ServerReplicationMode>(response.Headers["X-ProGet-ServerSyncMode"], out serverReplicationMode))
                    serverReplicationMode = ServerReplicationMode.Both;

                if (serverReplicationMode == ServerReplicationMode.Pull && feed!.ReplicationConfiguration.ClientMode != ClientReplicationMode.Pull)
                {
                    this.LogWarning($"Server only supports read-only replication, but client is set to {feed!.ReplicationConfiguration.ClientMode}. No changes will be pushed to the server.");
                }

                // Parsing runs while the response is still open, because the JSON reader streams
                // directly from it.
                return this.ProcessRemoteFeedState(reader, cancellationToken);
            }
            catch (Exception ex)
            {
                // The exception is recorded on the metric and then rethrown unchanged to the
                // caller.
                if (metric != null)
                    metric.Exception = ex;
                throw;
            }
            finally
            {
                // Runs on success and on failure. The queue counts are read when the metric is
                // written, so they reflect the queues after analysis.
                if (metric != null)
                    EventMetric.Write(metric);
            }
        }
        /// <summary>
        /// Flushes buffered log messages under the given ids, then processes the queues in this
        /// order: local deletes, remote deletes, pulls, pushes. Cancellation is checked before each
        /// item. A failing local delete ends the run, while failures in the other three queues are
        /// logged per package and the loop continues. Each queue is set to null afterwards, so this
        /// runs once per instance.
        /// </summary>
        public async Task ReplicateAsync(int executionId, int scopeSequence, CancellationToken cancellationToken)
        {
            this.executionId = executionId;
            this.scopeSequence = scopeSequence;

            using (var db = new DB.Context())
            {
                // Buffered messages keep the timestamps captured when they were logged, not the
                // flush time.
                foreach (var e in this.pendingLogMessages!)
                {
                    await db.Executions_AddLogEntryAsync(executionId, scopeSequence, (int)e.Message.Level, PrivobexLib.UTF8Encoding.GetBytes(e.Message.Message ?? string.Empty), e.Timestamp).ConfigureAwait(false);
                }

                // executionId and scopeSequence are already set at this point, so later Log calls
                // write straight to the database and never touch this list.
                this.pendingLogMessages = null;
            }

            // The feed must implement ISyncFeed, or this cast throws InvalidCastException before
            // any queue is processed.
            var syncFeed = (ISyncFeed)this.feed!;

            // Local deletes have no try/catch, so one failure propagates and skips every remaining
            // queue.
            while (this.deletesToFetch.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var packageId = this.deletesToFetch.Dequeue();

                this.LogInformation($"Deleting local package {packageId}...");
                await syncFeed.DeleteSyncPackageAsync(new PackageStorePackageId(packageId.Group, packageId.Name, packageId.Version, packageId.File)).ConfigureAwait(false);
                this.LogInformation(packageId + " deleted.");
            }

            this.deletesToFetch = null;

            // Remote deletes are attempted one by one. An error, including an HTTP error status
            // surfaced by the request, is logged and the next id is tried.
            while (this.deletesToPush.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var packageId = this.deletesToPush.Dequeue();
                try
                {
                    await this.DeleteRemotePackageAsync(packageId, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    this.LogError($"Error deleting remote package {packageId}: {ex}");
                }
            }

            this.deletesToPush = null;

            // Each pull downloads and installs one package. A failure is logged and the loop moves
            // on.
            while (this.packagesToFetch.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var packageId = this.packagesToFetch.Dequeue();
                try
                {
                    await this.PullRemotePackageAsync(packageId, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    this.LogError($"Error pulling remote package {packageId}: {ex}");
                }
            }

            this.packagesToFetch = null;

            // Pushes run last, after local deletes and pulls have already been applied.
            while (this.packagesToPush.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var packageId = this.packagesToPush.Dequeue();
                try
                {
                    await this.PushRemotePackageAsync(packageId, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    this.LogError($"Error pushing remote package {packageId}: {ex}");
                }
            }

            this.packagesToPush = null;
        }

        /// <summary>
        /// The lock keeps the buffer-or-write decision and the list append consistent when several
        /// threads log at once. Each message is stamped with UtcNow at the moment it is logged.
        /// </summary>
        public void Log(IMessage message)
        {
            lock (this.logLock)
            {
                if (this.executionId != null && this.scopeSequence != null)
                    DB.Executions_AddLogEntry(this.executionId.Value, this.scopeSequence.Value, (int)message.Level, PrivobexLib.UTF8Encoding.GetBytes(message.Message ?? string.Empty), DateTime.UtcNow);
                else
                    this.pendingLogMessages!.Add((message, DateTime.UtcNow));
            }
        }

        /// <summary>
        /// Disposes the feed handed to the constructor. The null-conditional makes a call with no
        /// feed a no-op.
        /// </summary>
        public void Dispose()
        {
            this.feed?.Dispose();
        }

        /// <summary>
        /// Expects one JSON object whose only properties are "all", "updated" and "deleted", each
        /// an array of packages. Any other property or token throws InvalidDataException. A full
        /// "all" list is analysed with no date filter, while an "updated" list is analysed relative
        /// to lastSyncDate. Afterwards the pools are released, disallowed work is cleared, and the
        /// result reports whether anything is left to do.
        /// </summary>
        private bool ProcessRemoteFeedState(JsonTextReader reader, CancellationToken cancellationToken)
        {
            // expecting start of object
            if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                throw new InvalidDataException();

            Dictionary<TinyPackageId, TinyPackage>? remotePackages = null;
            Dictionary<TinyPackageId, TinyPackage>? remoteUpdated = null;
            Dictionary<TinyPackageId, TinyPackage>? remoteDeletes = null;

            // The loop ends at the closing brace, at end of input, or on cancellation.
            // Cancellation is then turned into an exception just below.
            while (reader.Read() && !cancellationToken.IsCancellationRequested)
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    switch (reader.Value?.ToString())
                    {
                        case "all":
                            remotePackages = this.ReadPackageList(reader);
                            break;
                        
                        case "updated":
                            remoteUpdated = this.ReadPackageList(reader);
                            break;

                        case "deleted":
                            remoteDeletes = this.ReadPackageList(reader);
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

            cancellationToken.ThrowIfCancellationRequested();

            // At least one package list is required. A body holding only "deleted" is rejected.
            if (remotePackages == null && remoteUpdated == null)
                throw new InvalidDataException();

            // If both "all" and "updated" are present, "all" wins and the analysis is unfiltered.
            if (remotePackages != null)
            {
                this.LogDebug($"Remote feed returned complete snapshot with {remotePackages.Count} packages and {remoteDeletes!.Count} deletes.");
                this.AnalyzeSyncData(remotePackages, remoteDeletes, null, cancellationToken);
            }
            else
            {
                this.LogDebug($"Remote feed returned incremental snapshot with {remoteUpdated!.Count} updated packages and {remoteDeletes!.Count} deletes since {this.lastSyncDate.ToLocalTime()}.");
                this.AnalyzeSyncData(remoteUpdated, remoteDeletes, this.lastSyncDate, cancellationToken);
            }

            // The pools are no longer needed once ids are built. The readers use them with the
            // null-forgiving operator, so this instance cannot parse state again.
            this.groupPool = null;
            this.versionPool = null;
            this.fileTypePool = null;

            // Work is cleared after analysis rather than skipped during it, so the metric and logs
            // see the same comparison logic for every mode.
            if (!this.PullPackages)
            {
                this.packagesToFetch.Clear();
                this.deletesToFetch.Clear();
            }

            if (!this.PushPackages)
            {
                this.packagesToPush.Clear();
                this.deletesToPush.Clear();
            }

            // A bitwise OR of the four counts is non-zero exactly when any count is non-zero. For
            // example, 0 | 0 | 3 | 0 = 3, which returns true.
            return (this.packagesToFetch.Count | this.deletesToFetch.Count | this.packagesToPush.Count | this.deletesToPush.Count) != 0;
        }
        /// <summary>
        /// Reconciles local and remote state. A package on both sides with differing hashes goes to
        /// whichever side has the newer timestamp. A package remotely deleted after its last local
        /// update is deleted locally; otherwise it is pushed. A package absent remotely is pushed.
        /// Matched entries are removed from the remote dictionaries, so what remains is
        /// remote-only. Example: local updated 10:05, remote stamped 10:00, hashes differ, so the
        /// package is pushed.
        /// </summary>
        private void AnalyzeSyncData(Dictionary<TinyPackageId, TinyPackage> remotePackages, Dictionary<TinyPackageId, TinyPackage> remoteDeletes, DateTime? since, CancellationToken cancellationToken)
        {
            // Docker feeds supply their own sync package list. Other feeds query the database,
            // filtered by since when it is set.
            var dockerFeed = this.feed as DockerFeed;

            using (var db = new DB.Context())
            using (cancellationToken.Register(db.Dispose))
            {
                this.LogDebug("Gathering list of local feed packages...");
                foreach (var localPackage in dockerFeed?.GetSyncPackages() ?? db.Packages_GetFeedSyncPackages(this.feed!.FeedId, since))
                {
                    // Package names are not interned, unlike the group, version and file-type
                    // parts of the id.
                    var packageId = new TinyPackageId(
                        this.groupPool!.Intern(localPackage.Group_Name),
                        localPackage.Package_Name,
                        this.versionPool!.Intern(localPackage.Version_Text),
                        this.fileTypePool!.Intern(localPackage.File_Type)
                    );

                    if (remotePackages.TryGetValue(packageId, out var remotePackage))
                    {
                        if (!AH.Equals(localPackage.Package_Hash, remotePackage.Hash))
                        {
                            // On equal timestamps the package is fetched, because only a strictly
                            // newer local date triggers a push.
                            if (localPackage.Updated_Date > remotePackage.Timestamp)
                                this.packagesToPush.Enqueue(packageId);
                            else
                                this.packagesToFetch.Enqueue(packageId);
                        }

                        // Removing the match leaves only remote packages with no local
                        // counterpart. Those are fetched after both loops.
                        remotePackages.Remove(packageId);
                    }
                    else if (remoteDeletes.TryGetValue(packageId, out var remoteDelete))
                    {
                        // On equal timestamps the delete wins and the local copy is removed.
                        if (remoteDelete.Timestamp >= localPackage.Updated_Date)
                            this.deletesToFetch.Enqueue(packageId);
                        else
                            this.packagesToPush.Enqueue(packageId);

                        remoteDeletes.Remove(packageId);
                    }
                    else
                    {
                        this.packagesToPush.Enqueue(packageId);
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                }

                this.LogDebug("Gathering list of local deletes...");
                // The deleted-package columns arrive as UTF-8 bytes and are decoded before they
                // are interned. A local delete whose id is not in the remaining remote list is
                // ignored.
                foreach (var localDelete in db.Packages_GetDeletedPackages(this.feed!.FeedId, since))
                {
                    var packageId = new TinyPackageId(
                        this.groupPool!.Intern(PrivobexLib.UTF8Encoding.GetString(localDelete.Group_Name!)),
                        PrivobexLib.UTF8Encoding.GetString(localDelete.Package_Name!),
                        this.versionPool!.Intern(PrivobexLib.UTF8Encoding.GetString(localDelete.Version_Text!)),
                        this.fileTypePool!.Intern(PrivobexLib.UTF8Encoding.GetString(localDelete.File_Type!))
                    );

                    if (remotePackages.TryGetValue(packageId, out var remotePackage))
                    {
                        // The remote copy is deleted only if the local deletion is strictly later.
                        // Otherwise the remote copy is pulled back, restoring the package locally.
                        if (remotePackage.Timestamp < localDelete.DeletedOn_Date)
                            this.deletesToPush.Enqueue(packageId);
                        else
                            this.packagesToFetch.Enqueue(packageId);

                        remotePackages.Remove(packageId);
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // Every remote package still present had no local package or local delete, so it is
            // fetched.
            foreach (var packageId in remotePackages.Keys)
                this.packagesToFetch.Enqueue(packageId);

            // Remaining remote deletes are applied locally only in incremental mode. After a full
            // snapshot they are left unqueued.
            if (since != null)
            {
                foreach (var deleteId in remoteDeletes.Keys)
                    this.deletesToFetch.Enqueue(deleteId);
            }
        }
        /// <summary>
        /// Reads one JSON array of package objects and merges every version of every package into a
        /// single dictionary keyed by id. An empty array yields an empty dictionary, and the reader
        /// is left on the closing bracket.
        /// </summary>
        private Dictionary<TinyPackageId, TinyPackage> ReadPackageList(JsonTextReader reader)
        {
            // expecting start array
            if (!reader.Read() || reader.TokenType != JsonToken.StartArray)
                throw new InvalidDataException();

            var packages = new Dictionary<TinyPackageId, TinyPackage>();

            // reading groups
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.StartObject)
                {
                    this.ReadPackage(reader, packages);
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

            return packages;
        }
        /// <summary>
        /// Reads a package object with "g" (group), "n" (name) and "v" (versions array). Each
        /// version is added as soon as it is read, using the group and name seen so far. So "g" and
        /// "n" must come before "v", or versions are keyed with a null group and name. A minimal
        /// shape is {"g":"grp","n":"pkg","v":[{"n":"1.0","d":"..."}]}.
        /// </summary>
        private void ReadPackage(JsonTextReader reader, Dictionary<TinyPackageId, TinyPackage> packages)
        {
            string? group = null;
            string? name = null;

            // reading  group props
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    switch (reader.Value?.ToString())
                    {
                        case "g":
                            if (!reader.Read() || reader.TokenType != JsonToken.String)
                                throw new InvalidDataException();

                            // A missing string value is interned as empty text, matching how
                            // TinyPackageId treats a null group.
                            group = this.groupPool!.Intern(reader.Value?.ToString() ?? string.Empty);

                            break;

                        case "n":
                            if (!reader.Read() || reader.TokenType != JsonToken.String)
                                throw new InvalidDataException();

                            name = reader.Value?.ToString();
                            // A package name is required. An empty or missing name rejects the
                            // whole document.
                            if (string.IsNullOrEmpty(name))
                                throw new InvalidDataException();

                            break;

                        case "v":
                            if (!reader.Read() || reader.TokenType != JsonToken.StartArray)
                                throw new InvalidDataException();

                            while (reader.Read())
                            {
                                if (reader.TokenType == JsonToken.StartObject)
                                {
                                    // The null-forgiving operators pass whatever has been read so
                                    // far. A null group becomes empty in the TinyPackageId
                                    // constructor.
                                    this.ReadPackageVersion(reader, group!, name!, packages);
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
        }
        /// <summary>
        /// Reads a version object with "n" (version), "f" (file), "h" (hex hash) and "d" (date) in
        /// any order. Version and date are required; file and hash are optional. A missing hash is
        /// stored as null. A duplicate id is logged as a warning and the first entry is kept,
        /// because Dictionary.Add throws for the repeat.
        /// </summary>
        private void ReadPackageVersion(JsonTextReader reader, string group, string name, Dictionary<TinyPackageId, TinyPackage> packages)
        {
            string? version = null;
            string? file = null;
            byte[]? hash = null;
            DateTime? timestamp = null;

            // reading  package version props
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {

                    switch (reader.Value?.ToString())
                    {
                        case "n":
                            if (!reader.Read() || reader.TokenType != JsonToken.String)
                                throw new InvalidDataException();

                            version = this.versionPool!.Intern(reader.Value?.ToString());

                            break;

                        case "f":
                            if (!reader.Read() || reader.TokenType != JsonToken.String)
                                throw new InvalidDataException();

                            file = reader.Value?.ToString();

                            break;

                        case "h":
                            if (!reader.Read() || reader.TokenType != JsonToken.String)
                                throw new InvalidDataException();

                            string? hashStr = reader.Value?.ToString();
                            // The hash is decoded two hex characters per byte. For "a1", hi = 10
                            // and lo = 1, giving (10 << 4) | 1 = 161. With an odd length, the last
                            // character is ignored because Length / 2 rounds down.
                            if (!string.IsNullOrWhiteSpace(hashStr))
                            {
                                hash = new byte[hashStr.Length / 2];
                                for (int i = 0; i < hash.Length; i++)
                                {
                                    int hi = ParseHex(hashStr[i * 2]);
                                    if (hi < 0)
                                        throw new InvalidDataException();

                                    int lo = ParseHex(hashStr[i * 2 + 1]);
                                    if (lo < 0)
                                        throw new InvalidDataException();

                                    hash[i] = (byte)((hi << 4) | lo);
                                }
                            }

                            break;

                        case "d":
                            // The reader must produce a Date token, so the value has to be a
                            // string the JSON reader recognises as a date. A plain string token is
                            // rejected.
                            if (!reader.Read() || reader.TokenType != JsonToken.Date)
                                throw new InvalidDataException();

                            // Only a DateTime value passes this cast. Any other token value gives
                            // null, which is rejected below.
                            timestamp = reader.Value as DateTime?;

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

            if (string.IsNullOrEmpty(version))
                throw new InvalidDataException();

            if (timestamp == null)
                throw new InvalidDataException();

            try
            {
                packages.Add(new TinyPackageId(group, name, version!, file), new TinyPackage(hash!, timestamp.Value));
            }
            catch (Exception ex)
            {
                // The catch rebuilds the id and finds the key already stored that it equals, so
                // the warning can show both spellings, which may differ only in case.
                var id = new TinyPackageId(group, name, version!, file);
                var existing = packages.Keys.FirstOrDefault(k => k == id);

                this.LogWarning($"Error adding {id} (existing: {existing}) to dictionary: {ex.Message}");
            }
        }
        /// <summary>
        /// Sends DELETE to the package URL and disposes the response at once. An error status
        /// surfaces as an exception from GetResponseAsync, which the caller logs.
        /// </summary>
        private async Task DeleteRemotePackageAsync(TinyPackageId packageId, CancellationToken cancellationToken)
        {
            this.LogInformation($"Deleting {packageId} on target...");

            var request = this.CreatePackageRequest(packageId);
            request.Method = "DELETE";

            using (await request.GetResponseAsync(cancellationToken).ConfigureAwait(false))
            {
            }

            this.SetHeartBeat();

            this.LogInformation(packageId + " deleted from target.");
        }
        /// <summary>
        /// Opens the local package through ISyncFeed and uploads it with its download count,
        /// publish date and unlisted flag as headers. If the server supports chunked upload and the
        /// stream is strictly longer than ChunkSize, it sends ranged PUTs sharing one request id
        /// and then a zero-length commit. Otherwise it sends one PUT. The package is disposed in
        /// every case.
        /// </summary>
        private async Task PushRemotePackageAsync(TinyPackageId packageId, CancellationToken cancellationToken)
        {
            this.LogInformation($"Pushing {packageId} to target..");

            var package = await ((ISyncFeed)this.feed!).GetSyncPackageAsync(new PackageStorePackageId(packageId.Group, packageId.Name, packageId.Version, packageId.File));

            try
            {
                this.SetHeartBeat();

                // A stream exactly ChunkSize long still goes as a single PUT, because the
                // comparison is strict.
                if (this.supportsChunkedUpload && package.PackageStream.Length > ChunkSize)
                {
                    var requestId = Guid.NewGuid().ToString("n");

                    // Each chunk and the commit carry the same metadata headers, so the server
                    // sees them on every part. Write buffering is disabled, so the body streams
                    // out under an explicit ContentLength.
                    HttpWebRequest CreateChunkRequest()
                    {
                        var r = this.CreatePackageRequest(packageId);
                        r.Method = "PUT";
                        r.Headers["X-ProGet-DownloadCount"] = package.DownloadCount.ToString();
                        if (package.PublishDate != null)
                            r.Headers["X-ProGet-PublishDate"] = package.PublishDate.Value.ToString("o");
                        if (package.Unlisted)
                            r.Headers["X-ProGet-Unlisted"] = "true";
                        r.AllowWriteStreamBuffering = false;
                        return r;
                    }

                    // large file, just do chunked upload
                    IEnumerable<HttpWebRequest> EnumerateRequests()
                    {
                        // With ChunkSize 8,388,608 and a 20,000,000-byte package, chunkCount is 2
                        // and finalChunkSize is 3,222,784. The ranges are bytes=0-8388607,
                        // 8388608-16777215 and 16777216-19999999.
                        int chunkCount = (int)(package.PackageStream.Length / ChunkSize);
                        int finalChunkSize = (int)(package.PackageStream.Length % ChunkSize);
                        var remainingParts = Enumerable.Repeat(ChunkSize, chunkCount);
                        if (finalChunkSize > 0)
                            remainingParts = remainingParts.Concat(new[] { finalChunkSize });

                        long offset = 0;
                        // The iterator is lazy: each request is built only when the loop below
                        // asks for it, and offset advances with every yielded part.
                        foreach (var part in remainingParts)
                        {
                            var r = CreateChunkRequest();
                            r.Headers.Add("X-ProGet-Sync-RequestId", requestId);
                            r.Headers.Add("X-ProGet-Range", $"bytes={offset}-{offset + part - 1}");
                            offset += part;
                            r.ContentLength = part;
                            yield return r;
                        }
                    }

                    foreach (var partRequest in EnumerateRequests())
                    {
                        // CopyPartAsync reads sequentially from the shared package stream. Parts
                        // must therefore be sent in order, with each body written before the next
                        // request is created.
                        using (var partRequestStream = await partRequest.GetRequestStreamAsync(cancellationToken))
                            await CopyPartAsync(package.PackageStream, partRequestStream, partRequest.ContentLength, cancellationToken);

                        this.SetHeartBeat();

                        // Each chunk's response is awaited and disposed before the next chunk
                        // starts, so chunks never overlap.
                        using (await partRequest.GetResponseAsync(cancellationToken))
                        {
                        }

                        this.SetHeartBeat();
                    }

                    // The commit reuses the request id and sends "complete" as the range with an
                    // empty body, marking the end of the upload.
                    var commitRequest = CreateChunkRequest();
                    commitRequest.Headers.Add("X-ProGet-Sync-RequestId", requestId);
                    commitRequest.Headers.Add("X-ProGet-Range", "complete");
                    commitRequest.ContentLength = 0;
                    using (await commitRequest.GetResponseAsync(cancellationToken))
                    {
                    }

                    this.SetHeartBeat();
                }
                else
                {
                    // small file; just do single PUT
                    var request = this.CreatePackageRequest(packageId);
                    request.Method = "PUT";
                    request.Headers["X-ProGet-DownloadCount"] = package.DownloadCount.ToString();
                    if (package.PublishDate != null)
                        request.Headers["X-ProGet-PublishDate"] = package.PublishDate.Value.ToString("o");
                    if (package.Unlisted)
                        request.Headers["X-ProGet-Unlisted"] = "true";
                    request.AllowWriteStreamBuffering = false;
                    request.ContentLength = package.PackageStream.Length;

                    this.SetHeartBeat();

                    using (var requestStream = await request.GetRequestStreamAsync(cancellationToken))
                    {
                        if (package == null)
                            throw new FileNotFoundException();

                        // Copies the whole package in 81,920-byte buffers into the request body,
                        // whose length was set above.
                        await package.PackageStream.CopyToAsync(requestStream, 81920, cancellationToken);
                    }

                    this.SetHeartBeat();

                    using (await request.GetResponseAsync(cancellationToken))
                    {
                    }

                    this.SetHeartBeat();
                }
            }
            finally
            {
                package?.Dispose();
            }

            this.LogInformation(packageId + " pushed.");
        }
        /// <summary>
        /// Requests the package with a range covering the first ChunkSize bytes. A 206 reply with
        /// X-ProGet-Content-Range is completed chunk by chunk into a temporary stream, and any
        /// other reply is read whole. The result is installed with metadata from the first
        /// response. An invalid range, a changed publish date or a changed total length logs an
        /// error and returns without installing or logging the final "fetched" line.
        /// </summary>
        private async Task PullRemotePackageAsync(TinyPackageId packageId, CancellationToken cancellationToken)
        {
            this.LogInformation($"Fetching {packageId} from target...");

            var request = this.CreatePackageRequest(packageId);
            // With ChunkSize 8,388,608 the first request asks for "bytes=0-8388607".
            request.Headers.Add("X-ProGet-Range", "bytes=0-" + (ChunkSize - 1));
            request.AllowReadStreamBuffering = false;

            this.SetHeartBeat();

            using (var response = (HttpWebResponse)await request.GetResponseAsync(cancellationToken).ConfigureAwait(false))
            {
                this.SetHeartBeat();

                // The first response's publish date is the reference that every later chunk must
                // match.
                var publishDate = AH.ParseDate(response.Headers["X-ProGet-PublishDate"]);

                if (this.Verbose)
                {
                    this.LogDebug("HTTP Response: " + (int)response.StatusCode);
                }

                if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    var match = ResponseRangeRegex.Match(response.Headers["X-ProGet-Content-Range"] ?? string.Empty);
                    if (!match.Success)
                    {
                        this.LogError("Invalid value for X-ProGet-Range response header.");
                        return;
                    }

                    if (!long.TryParse(match.Groups[1].Value, out long startOffset)
                        || !long.TryParse(match.Groups[2].Value, out long endOffset)
                        || !long.TryParse(match.Groups[3].Value, out long totalLength))
                    {
                        this.LogError("Invalid value for X-ProGet-Range response header.");
                        return;
                    }

                    if (this.Verbose)
                    {
                        this.LogDebug($"Chunked response; {startOffset}-{endOffset} (total: {totalLength})");
                    }

                    // The temporary stream is sized from the total length the server reported.
                    // Chunks are appended in arrival order.
                    using (var tempStream = TemporaryStream.Create(totalLength))
                    {
                        this.SetHeartBeat();

                        using (var responseStream = response.GetResponseStream())
                        {
                            await responseStream.CopyToAsync(tempStream, 81920, cancellationToken);
                        }

                        this.SetHeartBeat();

                        // The next offset follows the end offset the server reported, not the
                        // range that was requested.
                        long currentOffset = endOffset + 1;

                        if (this.Verbose)
                        {
                            this.LogDebug($"First chunk received; current offset = {currentOffset}");
                        }

                        while (currentOffset < totalLength)
                        {
                            this.SetHeartBeat();

                            request = this.CreatePackageRequest(packageId);
                            // The last request is capped at the remaining bytes. For total
                            // 20,000,000 at offset 16,777,216, Min(8,388,608, 3,222,784) gives
                            // bytes=16777216-19999999, and the loop ends when the offset reaches
                            // 20,000,000.
                            var rangeHeader = $"bytes={currentOffset}-{currentOffset + Math.Min(ChunkSize, totalLength - currentOffset) - 1}";
                            request.Headers.Add("X-ProGet-Range", rangeHeader);
                            request.AllowReadStreamBuffering = false;
                            if (this.Verbose)
                            {
                                this.LogDebug("Requesting additional chunk (" + rangeHeader + ")");
                            }

                            using (var response2 = (HttpWebResponse)await request.GetResponseAsync(cancellationToken))
                            {
                                this.SetHeartBeat();

                                // Unlike the first response, a failed match is not checked
                                // separately here. It only shows up as failed TryParse calls on
                                // empty group values.
                                match = ResponseRangeRegex.Match(response2.Headers["X-ProGet-Content-Range"] ?? string.Empty);
                                if (!long.TryParse(match.Groups[1].Value, out long startOffset2)
                                    || !long.TryParse(match.Groups[2].Value, out long endOffset2)
                                    || !long.TryParse(match.Groups[3].Value, out long totalLength2))
                                {
                                    this.LogError("Invalid value for X-ProGet-Range response header.");
                                    return;
                                }


                                var publishDate2 = AH.ParseDate(response2.Headers["X-ProGet-PublishDate"]);
                                if (publishDate2 != publishDate)
                                {
                                    this.LogError("Package has changed since download started.");
                                    return;
                                }

                                if (totalLength2 != totalLength)
                                {
                                    this.LogError("Length of package changed since download started.");
                                    return;
                                }

                                currentOffset = endOffset2 + 1;

                                using (var responseStream = response2.GetResponseStream())
                                {
                                    await responseStream.CopyToAsync(tempStream, 81920, cancellationToken);
                                }

                                this.SetHeartBeat();
                            }
                        }

                        // The stream is rewound so installation reads the package from the first
                        // byte.
                        tempStream.Position = 0;

                        if (this.Verbose)
                        {
                            this.LogDebug("Package received; installing...");
                        }

                        // All metadata, including the media type, comes from the first response's
                        // headers even when later chunks were fetched.
                        await ((ISyncFeed)this.feed!).InstallSyncPackageAsync(
                            new FeedSyncPackageInfo(
                                new PackageStorePackageId(packageId.Group, packageId.Name, packageId.Version, packageId.File),
                                tempStream
                            )
                            {
                                DownloadCount = AH.ParseInt(response.Headers["X-ProGet-DownloadCount"]) ?? 0,
                                PublishDate = publishDate,
                                Unlisted = string.Equals(response.Headers["X-ProGet-Unlisted"], "true", StringComparison.OrdinalIgnoreCase),
                                MediaTypeName = response.Headers["X-ProGet-MediaType"]
                            },
                            false
                        );

                        this.SetHeartBeat();

                        if (this.Verbose)
                        {
                            this.LogDebug("Package installed.");
                        }
                    }
                }
                else
                {
                    if (this.Verbose)
                    {
                        this.LogDebug("Unchunked response; length=" + response.ContentLength);
                    }

                    this.SetHeartBeat();

                    using (var responseStream = response.GetResponseStream())
                    using (var tempStream = TemporaryStream.Create(response.ContentLength))
                    {
                        this.SetHeartBeat();

                        await responseStream.CopyToAsync(tempStream, 81920, cancellationToken).ConfigureAwait(false);

                        tempStream.Position = 0;

                        if (this.Verbose)
                        {
                            this.LogDebug("Package received; installing...");
                        }

                        await ((ISyncFeed)this.feed!).InstallSyncPackageAsync(
                            new FeedSyncPackageInfo(
                                new PackageStorePackageId(packageId.Group, packageId.Name, packageId.Version, packageId.File),
                                tempStream
                            )
                            {
                                DownloadCount = AH.ParseInt(response.Headers["X-ProGet-DownloadCount"]) ?? 0,
                                PublishDate = publishDate,
                                Unlisted = string.Equals(response.Headers["X-ProGet-Unlisted"], "true", StringComparison.OrdinalIgnoreCase)
                            },
                            false
                        );

                        this.SetHeartBeat();

                        if (this.Verbose)
                        {
                            this.LogDebug("Package installed.");
                        }
                    }
                }
            }

            this.LogInformation(packageId + " fetched.");
        }
        /// <summary>
        /// Atomically records the current UTC time, so LastHeartBeat on another thread reflects the
        /// latest completed network step.
        /// </summary>
        private void SetHeartBeat()
        {
            Interlocked.Exchange(ref this.heartBeatTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Copies at most bytesToCopy bytes, never reading past that count, so the source ends
        /// exactly at the next chunk boundary. For 100,000 bytes it reads 65,536, then 34,464, then
        /// asks for 0, which ends the loop. If the source runs out first, it stops early. Returns
        /// the number of bytes copied.
        /// </summary>
        private static async Task<long> CopyPartAsync(Stream source, Stream destination, long bytesToCopy, CancellationToken cancellationToken)
        {
            var buffer = new byte[64 * 1024];

            long totalBytesCopied = 0;
            var bytesRead = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, bytesToCopy - totalBytesCopied), cancellationToken);
            while (bytesRead > 0 && totalBytesCopied < bytesToCopy)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                totalBytesCopied += bytesRead;
                bytesRead = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, bytesToCopy - totalBytesCopied), cancellationToken);
            }

            return totalBytesCopied;
        }
        /// <summary>
        /// Builds SourceUrl + "/package?" with escaped query values, leaving out group and file
        /// when they are empty. Group empty, name "a b" and version "1.0" give
        /// ".../package?name=a%20b&amp;version=1.0".
        /// </summary>
        private HttpWebRequest CreatePackageRequest(TinyPackageId packageId)
        {
            string url = this.feed!.ReplicationConfiguration.SourceUrl!.TrimEnd('/');
            url += "/package?";

            if (!string.IsNullOrEmpty(packageId.Group))
                url += "group=" + Uri.EscapeDataString(packageId.Group) + "&";

            url += "name=" + Uri.EscapeDataString(packageId.Name) + "&version=" + Uri.EscapeDataString(packageId.Version);

            if (!string.IsNullOrEmpty(packageId.File))
                url += "&file=" + Uri.EscapeDataString(packageId.File);

            var request = WebRequest.CreateHttp(url);
            // The timeout setting is in seconds and is converted to milliseconds. Zero or a
            // negative value means no timeout.
            request.Timeout = ProGetConfig.Service.FeedReplicationTransferTimeout <= 0 ? Timeout.Infinite : ProGetConfig.Service.FeedReplicationTransferTimeout * 1000;
            request.UseDefaultCredentials = true;
            request.UserAgent = $"ProGet/{typeof(ProGetConfig).Assembly.GetName().Version} ({Environment.OSVersion})";
            // Every package request carries the same sync token as the state request.
            request.Headers.Add("X-ProGet-SyncToken", this.feed.ReplicationConfiguration.ClientToken);

            return request;
        }
        /// <summary>
        /// Returns 0–15 for a hex digit in either case, for example 'c' gives 12. Any other
        /// character returns -1, which the hash decoder rejects.
        /// </summary>
        private static int ParseHex(char c)
        {
            if (c >= '0' && c <= '9')
                return (int)(c - '0');

            if (c >= 'A' && c <= 'F')
                return (int)(c - 'A') + 10;

            if (c >= 'a' && c <= 'f')
                return (int)(c - 'a') + 10;

            return -1;
        }

        /// <summary>
        /// Dictionary key for a package file. All four parts compare case-insensitively, and a null
        /// group or file is stored as empty, so null and "" are equal. The hash code leaves out
        /// File, so ids differing only by file share a hash bucket but remain distinct keys.
        /// </summary>
        private readonly struct TinyPackageId : IEquatable<TinyPackageId>
        {
            public TinyPackageId(string group, string name, string version, string file)
            {
                this.Group = group ?? string.Empty;
                this.Name = name;
                this.Version = version;
                this.File = file ?? string.Empty;
            }

            public static bool operator ==(TinyPackageId a, TinyPackageId b) => Equals(a, b);
            public static bool operator !=(TinyPackageId a, TinyPackageId b) => !Equals(a, b);

            public string Group { get; }
            public string Name { get; }
            public string Version { get; }
            public string File { get; }

            public static bool Equals(TinyPackageId a, TinyPackageId b) => a.Equals(b);
            public bool Equals(TinyPackageId other)
            {
                return string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(this.Version, other.Version, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(this.Group, other.Group, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(this.File, other.File, StringComparison.OrdinalIgnoreCase);
            }
            public override bool Equals(object? obj)
            {
                return obj is TinyPackageId && this.Equals((TinyPackageId)obj!);
            }
            public override int GetHashCode()
            {
                var comp = StringComparer.OrdinalIgnoreCase;
                return comp.GetHashCode(this.Group) ^ comp.GetHashCode(this.Name) ^ comp.GetHashCode(this.Version);
            }
            /// <summary>
            /// Joins the non-empty parts with colons as group:name:version:file. ("", "pkg", "1.0",
            /// "") gives "pkg:1.0", and an empty name gives an empty string.
            /// </summary>
            public override string ToString()
            {
                if (string.IsNullOrEmpty(this.Name))
                    return string.Empty;

                var str = this.Name + ":" + this.Version;
                if (!string.IsNullOrEmpty(this.Group))
                    str = this.Group + ":" + str;
                if (!string.IsNullOrEmpty(this.File))
                    str = str + ":" + this.File;

                return str;
            }
        }
        /// <summary>
        /// Remote-side data for one id: the decoded hash, which is null when the state JSON had
        /// none, and the timestamp AnalyzeSyncData compares with local dates.
        /// </summary>
        private readonly struct TinyPackage
        {
            public TinyPackage(byte[] hash, DateTime timestamp)
            {
                this.Hash = hash;
                this.Timestamp = timestamp;
            }

            public byte[] Hash { get; }
            public DateTime Timestamp { get; }
        }

        /// <summary>
        /// Event metric for one state request. Its properties read the replicator live, so queue
        /// counts and chunked-upload support are captured when the metric is written. Duration runs
        /// from construction until then.
        /// </summary>
        [EventMetric("Privobex", "Feed Replication", "Get State")]
        private sealed class FeedReplicationMetric
        {
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();
            private readonly FeedReplicator replicator;

            public FeedReplicationMetric(FeedReplicator replicator)
            {
                this.replicator = replicator;
            }

            [EventMetricValue("StartTime", SummaryFunction.Count, null, Caption = "Start Time")]
            public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;
            [EventMetricValue("Feed", SummaryFunction.Count, null, Caption = "Feed")]
            public string FeedName => this.replicator.FeedName;
            [EventMetricValue("FeedType", SummaryFunction.Count, null, Caption = "Feed Type")]
            public string FeedType => this.replicator.feed!.FeedType.ToString();
            [EventMetricValue("PackagesToFetch", SummaryFunction.Sum, null, Caption = "Packages to Fetch")]
            public int PackagesToFetch => this.replicator.packagesToFetch.Count;
            [EventMetricValue("DeletesToFetch", SummaryFunction.Sum, null, Caption = "Deletes to Fetch")]
            public int DeletesToFetch => this.replicator.deletesToFetch.Count;
            [EventMetricValue("PackagesToPush", SummaryFunction.Sum, null, Caption = "Packages to Push")]
            public int PackagesToPush => this.replicator.packagesToPush.Count;
            [EventMetricValue("DeletesToPush", SummaryFunction.Sum, null, Caption = "Deletes to Push")]
            public int DeletesToPush => this.replicator.deletesToPush.Count;
            [EventMetricValue("SupportsChunkedUpload", SummaryFunction.Count, null, Caption = "Supports Chunked Upload")]
            public bool SupportsChunkedUpload => this.replicator.supportsChunkedUpload;
            [EventMetricValue("Duration", SummaryFunction.Average, "ms")]
            public TimeSpan Duration => this.stopwatch.Elapsed;
            [EventMetricValue("LastSyncTime", SummaryFunction.Count, null, Caption = "Last Sync Time")]
            public DateTimeOffset LastSyncTime => new DateTimeOffset(this.replicator.lastSyncDate, TimeSpan.Zero);
            [EventMetricValue("Exception", SummaryFunction.Count, null)]
            public Exception? Exception { get; set; }
        }
    }
}

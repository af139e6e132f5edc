using System.Net.Http;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Newtonsoft.Json;

namespace Privobex.ProGet.Service.Replication;

/// <summary>
/// Replicates a package feed against the remote feed's /api/feed-replication/{feed}/ endpoints:
/// the state lists every package version and delete on the remote, and each difference is pulled,
/// pushed or deleted through the "package" endpoint.
/// </summary>
internal sealed class PackageFeedReplicator : FeedReplicator
{
    private readonly List<ReplicationPackageId> packagesToPull = [];
    private readonly List<ReplicationPackageId> packagesToPush = [];
    private readonly List<ReplicationPackageId> localDeletes = [];
    private readonly List<ReplicationPackageId> remoteDeletes = [];

    public PackageFeedReplicator(FeedReplicatorInput input)
        : base(input)
    {
    }

    private IPackageFeed PackageFeed => (IPackageFeed)this.Feed;

    protected override async ValueTask<bool> ProcessRemoteFeedStateAsync(Stream stream, CancellationToken cancellationToken)
    {
        // The state is {"all":[...],"deleted":[...]}; each entry is {"g","n","v":[{"n","f","h","d"}]}.
        RemoteState state;
        using (var reader = new JsonTextReader(new StreamReader(stream, PrivobexLib.UTF8Encoding)))
            state = JsonSerializer.CreateDefault().Deserialize<RemoteState>(reader) ?? throw new InvalidDataException();

        var remotePackages = this.Index(state.All);
        var remoteDeletes = this.Index(state.Deleted);

        // A hash mismatch goes to the newer side; a tie is pulled. A remote delete at or after the
        // local update deletes locally, an older one is overwritten by a push.
        await foreach (var local in this.PackageFeed.GetReplicationPackagesAsync(this.FeedSyncContext, cancellationToken))
        {
            var id = Id(local.Group_Name, local.Package_Name, local.Version_Text, local.File_Type);
            if (!this.Config.IncludedInContentFilter(id.Group ?? string.Empty, id.Name))
                continue;

            if (remotePackages.Remove(id, out var remote))
            {
                if (!local.MatchesHash(remote.Hash))
                    (local.Updated_Date > remote.D ? this.packagesToPush : this.packagesToPull).Add(id);
            }
            else if (remoteDeletes.TryGetValue(id, out var remoteDelete))
            {
                (remoteDelete.D >= local.Updated_Date ? this.localDeletes : this.packagesToPush).Add(id);
            }
            else
            {
                this.packagesToPush.Add(id);
            }
        }

        // A remote package strictly older than the local delete gets the delete pushed; otherwise
        // it is fetched back.
        await foreach (var local in this.PackageFeed.GetReplicationPackageDeletesAsync(this.FeedSyncContext, cancellationToken))
        {
            var id = Id(local.Group_Name, local.Package_Name, local.Version_Text, local.File_Type);
            if (remotePackages.Remove(id, out var remote))
                (remote.D < local.Updated_Date ? this.remoteDeletes : this.packagesToPull).Add(id);
        }

        // Whatever the local side never mentioned exists only on the remote.
        this.packagesToPull.AddRange(remotePackages.Keys);

        // Work in a direction this replication (or a read-only server) does not allow is dropped.
        if (!this.PullServerContent)
            this.packagesToPull.Clear();
        if (!this.PullServerDeletes)
            this.localDeletes.Clear();
        if (!this.PushContentToServer)
            this.packagesToPush.Clear();
        if (!this.PushDeletesToServer)
            this.remoteDeletes.Clear();

        return (this.packagesToPull.Count | this.packagesToPush.Count | this.localDeletes.Count | this.remoteDeletes.Count) != 0;
    }

    /// <summary>
    /// Runs local deletes, remote deletes, pulls and pushes in that order. A failed package is
    /// logged and the run moves on to the next one.
    /// </summary>
    protected override async Task ReplicateAsync(CancellationToken cancellationToken)
    {
        await this.RunAsync(this.localDeletes, "Deleting local package", id => this.PackageFeed.DeleteReplicationPackageAsync(id, this.FeedSyncContext, cancellationToken), cancellationToken);
        await this.RunAsync(this.remoteDeletes, "Deleting remote package", id => this.DeleteRemotePackageAsync(id, cancellationToken), cancellationToken);
        await this.RunAsync(this.packagesToPull, "Fetching", id => this.PullRemotePackageAsync(id, cancellationToken), cancellationToken);
        await this.RunAsync(this.packagesToPush, "Pushing", id => this.PushRemotePackageAsync(id, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Group and file type are kept as null when empty, the way the remote state leaves them out.
    /// </summary>
    private static ReplicationPackageId Id(string? group, string name, string version, string? fileType) => new(AH.NullIf(group, string.Empty), name, version, AH.NullIf(fileType, string.Empty));

    private Dictionary<ReplicationPackageId, RemoteVersion> Index(RemotePackage[]? packages)
    {
        var index = new Dictionary<ReplicationPackageId, RemoteVersion>(IdComparer.Instance);
        foreach (var p in packages ?? throw new InvalidDataException())
        {
            if (!this.Config.IncludedInContentFilter(p.G ?? string.Empty, p.N))
                continue;

            // A duplicate entry keeps the first one.
            foreach (var v in p.V)
                index.TryAdd(Id(p.G, p.N, v.N, v.F), v);
        }

        return index;
    }

    private async Task RunAsync(List<ReplicationPackageId> ids, string action, Func<ReplicationPackageId, Task> runAsync, CancellationToken cancellationToken)
    {
        foreach (var id in ids)
        {
            cancellationToken.ThrowIfCancellationRequested();
            this.SetHeartbeat();
            this.LogInformation($"{action} {id}...");
            try
            {
                await runAsync(id);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                this.LogError($"{action} {id} failed: {ex.Message}");
            }
        }
    }

    private async Task DeleteRemotePackageAsync(ReplicationPackageId id, CancellationToken cancellationToken)
    {
        using var request = this.CreatePackageRequest(id);
        request.Method = HttpMethod.Delete;
        using var response = await this.Http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    private Task PullRemotePackageAsync(ReplicationPackageId id, CancellationToken cancellationToken)
    {
        return this.HandlePossiblyChunkedDownloadAsync(
            () => this.CreatePackageRequest(id),
            (stream, publishDate, tags, response) => this.PackageFeed.InstallReplicationPackageAsync(
                new FeedSyncPackageInfo(id, stream, publishDate, string.Equals(GetHeaderOrDefault(response, "X-ProGet-Unlisted"), "true", StringComparison.OrdinalIgnoreCase), AH.ParseInt(GetHeaderOrDefault(response, "X-ProGet-DownloadCount")) ?? 0, null, tags),
                this.FeedSyncContext,
                cancellationToken
            ),
            cancellationToken
        );
    }

    private async Task PushRemotePackageAsync(ReplicationPackageId id, CancellationToken cancellationToken)
    {
        using var package = await this.PackageFeed.GetReplicationPackageAsync(id, this.FeedSyncContext, cancellationToken)
            ?? throw new FileNotFoundException("Local package not found.");

        // Every request of a chunked upload carries the same metadata headers; the server reads
        // them when the upload is installed.
        HttpRequestMessage createRequest()
        {
            var request = this.CreatePackageRequest(id);
            request.Headers.Add("X-ProGet-DownloadCount", package.DownloadCount.ToString());
            if (package.PublishDate != null)
                request.Headers.Add("X-ProGet-PublishDate", package.PublishDate.Value.ToString("o"));
            if (package.Unlisted)
                request.Headers.Add("X-ProGet-Unlisted", "true");
            if (!string.IsNullOrEmpty(package.Tags))
                request.Headers.Add("X-ProGet-PackageTags", package.Tags);
            return request;
        }

        await this.HandlePossiblyChunkedUploadAsync(createRequest, package.PackageStream, cancellationToken);
    }

    /// <summary>
    /// Builds a GET for the "package" endpoint; group and file are left out when empty. The
    /// execution headers let the remote record this run against its client entry.
    /// </summary>
    private HttpRequestMessage CreatePackageRequest(ReplicationPackageId id)
    {
        var url = this.Config.RemoteUrl.TrimEnd('/') + "/package?";
        if (!string.IsNullOrEmpty(id.Group))
            url += "group=" + Uri.EscapeDataString(id.Group) + "&";

        url += "name=" + Uri.EscapeDataString(id.Name) + "&version=" + Uri.EscapeDataString(id.Version);

        if (!string.IsNullOrEmpty(id.FileType))
            url += "&file=" + Uri.EscapeDataString(id.FileType);

        var request = this.NewHttpRequestMessage(HttpMethod.Get, url);

        this.AddRunningExecutionHeaders(request);

        return request;
    }

    /// <summary>
    /// Package identity compared case-insensitively on all four parts.
    /// </summary>
    private sealed class IdComparer : IEqualityComparer<ReplicationPackageId>
    {
        public static readonly IdComparer Instance = new();
        private static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;

        public bool Equals(ReplicationPackageId? x, ReplicationPackageId? y) => Comparer.Equals(x?.Group, y?.Group) && Comparer.Equals(x?.Name, y?.Name) && Comparer.Equals(x?.Version, y?.Version) && Comparer.Equals(x?.FileType, y?.FileType);
        public int GetHashCode(ReplicationPackageId id) => HashCode.Combine(Comparer.GetHashCode(id.Group ?? string.Empty), Comparer.GetHashCode(id.Name), Comparer.GetHashCode(id.Version));
    }

    // Shapes of the remote state JSON; names match its short property names case-insensitively.
    private sealed class RemoteState
    {
        public RemotePackage[]? All { get; set; }
        public RemotePackage[]? Deleted { get; set; }
    }
    private sealed class RemotePackage
    {
        public string? G { get; set; }
        public string N { get; set; } = string.Empty;
        public RemoteVersion[] V { get; set; } = [];
    }
    private sealed class RemoteVersion
    {
        public string N { get; set; } = string.Empty;
        public string? F { get; set; }
        public string? H { get; set; }
        public DateTime D { get; set; }
        public byte[]? Hash => this.H is null ? null : Convert.FromHexString(this.H);
    }
}

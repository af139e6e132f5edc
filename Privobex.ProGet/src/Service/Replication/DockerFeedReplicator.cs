using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Docker.Replication;
using Privobex.ProGet.WebApplication.SimpleHandlers.FeedSync;

namespace Privobex.ProGet.Service.Replication;

/// <summary>
/// Replicates repositories, images and tags (with the blobs the images refer to) through the
/// docker-repo, docker-image, docker-tag and docker-blob endpoints of the remote feed.
/// </summary>
internal sealed class DockerFeedReplicator : FeedReplicator
{
    private readonly List<DockerItem> pulls = [];
    private readonly List<DockerItem> pushes = [];
    private readonly List<DockerItem> localDeletes = [];
    private readonly List<DockerItem> remoteDeletes = [];

    public DockerFeedReplicator(FeedReplicatorInput input)
        : base(input)
    {
    }

    /// <summary>
    /// This hides the base Feed behind its Docker type, and the cast throws if the base feed is not
    /// a DockerFeed.
    /// </summary>
    private new DockerFeed Feed => (DockerFeed)base.Feed;

    protected override bool ProcessStateHeaders(HttpResponseHeaders headers)
    {
        // The state read below is the one the server marks as Docker sync version 2.
        if (headers.TryGetValues("X-ProGet-DockerSyncVersion", out var values) && values.FirstOrDefault() == "2")
            return true;

        this.LogError("The remote server does not support Docker replication version 2.");
        return false;
    }

    protected override async ValueTask<bool> ProcessRemoteFeedStateAsync(Stream stream, CancellationToken cancellationToken)
    {
        var remoteState = await this.ReadStateAsync(stream, cancellationToken);

        // The local state is written by the same code that serves it to replication clients, so
        // both sides are read and compared alike.
        using var localStream = new MemoryStream();
        FeedSyncHandler.WriteDockerFeedState(localStream, this.Feed);
        localStream.Position = 0;
        var localState = await this.ReadStateAsync(localStream, cancellationToken);

        // Repositories come before images and images before tags, so pulls and pushes create
        // what later items need.
        foreach (var kind in (string[])["repo", "image", "tag"])
        {
            // These names must match the lists built in ReadStateAsync: "repo" gives "repos" and
            // "repoDeletes".
            var local = localState[kind + "s"];
            var remote = remoteState[kind + "s"];

            foreach (var l in local.Values)
            {
                // When a tag's digests differ and both dates are equal, the local date is not
                // newer, so the tag is pulled.
                if (remote.TryGetValue(l.Key, out var r))
                {
                    // Images are content-addressed and never differ; a repository differs by its
                    // modified date and a tag by the image it points to. The newer side wins.
                    if (kind == "repo" ? l.Modified != r.Modified : kind == "tag" && !string.Equals(l.Digest, r.Digest, StringComparison.OrdinalIgnoreCase))
                        (l.Modified > r.Modified ? this.pushes : this.pulls).Add(l);
                }
                else if (remoteState[kind + "Deletes"].TryGetValue(l.Key, out var deleted) && deleted.Modified >= l.Modified)
                {
                    // The remote deletion is at least as new as the local item, a tie included, so
                    // the item is deleted here as well.
                    this.localDeletes.Add(l);
                }
                else
                {
                    // Either the remote never had this item, or it deleted it before the last
                    // local change.
                    this.pushes.Add(l);
                }
            }

            foreach (var r in remote.Values)
            {
                if (local.ContainsKey(r.Key))
                    continue;

                if (localState[kind + "Deletes"].TryGetValue(r.Key, out var deleted) && deleted.Modified >= r.Modified)
                    this.remoteDeletes.Add(r);
                else
                    this.pulls.Add(r);
            }
        }

        // As with assets, the comparison runs both ways and the disabled directions are dropped
        // afterwards.
        if (!this.PullServerContent)
            this.pulls.Clear();
        if (!this.PullServerDeletes)
            this.localDeletes.Clear();
        if (!this.PushContentToServer)
            this.pushes.Clear();
        if (!this.PushDeletesToServer)
            this.remoteDeletes.Clear();

        // Counts are never negative, so the OR is nonzero exactly when some list has work; for
        // example, 0 | 3 | 0 | 0 is 3.
        return (this.pulls.Count | this.pushes.Count | this.localDeletes.Count | this.remoteDeletes.Count) != 0;
    }

    protected override async Task ReplicateAsync(CancellationToken cancellationToken)
    {
        // Deletions run tags first and repositories last.
        foreach (var item in Enumerable.Reverse(this.localDeletes))
        {
            this.LogInformation($"Deleting {item.Kind} {item}...");
            this.SetHeartbeat();
            if (item.Kind == "repo")
                await this.Feed.DeleteRepositoryAsync(item.Name);
            else if (item.Kind == "image")
                await this.Feed.DeleteImageAsync(item.Repo!, DockerDigest.Parse(item.Name));
            else
                await this.Feed.DeleteTagAsync(item.Repo!, item.Name);
        }

        foreach (var item in Enumerable.Reverse(this.remoteDeletes))
        {
            this.LogInformation($"Deleting {item.Kind} {item} from target...");
            await this.SendAsync(HttpMethod.Delete, item, null, cancellationToken);
        }

        foreach (var item in this.pulls)
        {
            this.LogInformation($"Fetching {item.Kind} {item} from target...");
            await this.PullAsync(item, cancellationToken);
        }

        if (this.pulls.Count > 0)
            await this.Feed.EnsureVirtualTagsAsync();

        foreach (var item in this.pushes)
        {
            this.LogInformation($"Pushing {item.Kind} {item} to target...");
            await this.PushAsync(item, cancellationToken);
        }
    }

    private async Task PullAsync(DockerItem item, CancellationToken cancellationToken)
    {
        using var request = this.CreateRequest(HttpMethod.Get, item.Kind, item.Query);
        using var response = await this.Http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        this.SetHeartbeat();

        if (item.Kind == "repo")
        {
            var repo = (await JsonSerializer.DeserializeAsync(stream, DockerJsonContext.Default.JsonDockerRepo, cancellationToken))!;
            var existing = await DB.DockerImages_GetRepositoryByNameAsync(this.FeedId, repo.Name);
            await DB.Context.Default.DockerImages_CreateOrUpdateRepositoryAsync(
                feedId: this.FeedId,
                repository_Name: repo.Name,
                repositoryIcon_Url: repo.IconUrl,
                shortDescription_Text: repo.ShortDescription,
                fullDescription_Text: repo.FullDescription,
                repositoryId: existing?.DockerRepository_Id);
        }
        else if (item.Kind == "image")
        {
            var image = (await JsonSerializer.DeserializeAsync(stream, DockerJsonContext.Default.JsonDockerImage, cancellationToken))!;
            var manifest = new DockerManifest(image.Manifest);

            // The blobs go first, as the server requires when it receives an image.
            var blobs = new[] { manifest.Config }.Concat(manifest.Layers ?? []).OfType<DockerLayer>().ToList();
            foreach (var digest in await this.Feed.GetMissingBlobsAsync(manifest))
            {
                var mediaType = blobs.First(b => b.Digest == digest).MediaType;
                await this.HandlePossiblyChunkedDownloadAsync(
                    () => this.CreateRequest(HttpMethod.Get, "blob", "digest=" + Uri.EscapeDataString(digest.ToString())),
                    async (s, _, _, _) => await this.Feed.VerifyAndInstallBlobUpload(await this.Feed.CreateUploadAsync(s), digest, mediaType),
                    cancellationToken);
            }

            // A failed blob download is logged by the download; the image is then left for the
            // next run.
            if ((await this.Feed.GetMissingBlobsAsync(manifest)).Count > 0)
            {
                this.LogError($"Image {item} was not stored because some of its blobs could not be fetched.");
                return;
            }

            await this.Feed.CreateManifestAsync(manifest, image.Repo, null, false, null, image.Published, image.CanonicalTag, DockerDigest.Parse(image.Digest));
        }
        else
        {
            var tag = (await JsonSerializer.DeserializeAsync(stream, DockerJsonContext.Default.JsonDockerTag, cancellationToken))!;
            // Tags are pulled after images, so a tag whose image was skipped above for missing
            // blobs ends here with an exception.
            var image = await this.Feed.GetImageAsync(tag.Repo, tag.Digest)
                ?? throw new InvalidOperationException($"Image {tag.Digest} for tag {item} is not in the feed.");
            await this.Feed.SetTagAsync(image.DockerImage_Id, tag.Name, tag.Comments, true);
        }
    }

    private async Task PushAsync(DockerItem item, CancellationToken cancellationToken)
    {
        byte[] body;
        if (item.Kind == "repo")
        {
            var repo = (await this.Feed.GetRepositoryAsync(item.Name))!;
            body = JsonSerializer.SerializeToUtf8Bytes(new JsonDockerRepo(repo), DockerJsonContext.Default.JsonDockerRepo);
        }
        else if (item.Kind == "image")
        {
            var image = (await this.Feed.GetImageAsync(item.Repo!, item.Name))!;
            var manifest = image.Manifest;

            // Layers with URLs are external and not stored in the feed.
            foreach (var blob in new[] { manifest.Config }.Concat(manifest.Layers ?? []).OfType<DockerLayer>().Where(b => b.Urls.Count == 0))
                await this.PushBlobAsync(blob, cancellationToken);

            body = JsonSerializer.SerializeToUtf8Bytes(new JsonDockerImage(image), DockerJsonContext.Default.JsonDockerImage);
        }
        else
        {
            // First throws if the tag has gone since the state was read. The tag is sent as a
            // one-element list, unlike repositories and images.
            var tag = (await this.Feed.GetRepositoryTagsAsync(item.Repo!, false)).First(t => string.Equals(t.Tag_Name, item.Name, StringComparison.OrdinalIgnoreCase));
            body = JsonSerializer.SerializeToUtf8Bytes([new JsonDockerTag(tag)], DockerJsonContext.Default.IEnumerableJsonDockerTag);
        }

        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        await this.SendAsync(HttpMethod.Post, item, content, cancellationToken);
    }

    /// <summary>
    /// POST starts an upload unless the remote has the blob already (200); the data then goes in
    /// chunks with PATCH, and the final PUT carries the last chunk and installs the blob.
    /// </summary>
    private async Task PushBlobAsync(DockerLayer blob, CancellationToken cancellationToken)
    {
        var query = "digest=" + Uri.EscapeDataString(blob.Digest.ToString());
        string uploadId;
        using (var request = this.CreateRequest(HttpMethod.Post, "blob", query))
        using (var response = await this.Http.SendAsync(request, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            // EnsureSuccessStatusCode has already thrown on failure, so any other success code,
            // such as 200, means the remote has the blob and nothing is sent.
            if (response.StatusCode != HttpStatusCode.Created)
                return;

            uploadId = GetHeaderOrDefault(response, "Docker-Upload-UUID")!;
        }

        using var source = await this.Feed.OpenBlobAsync(blob.Digest);
        // Each pass sends the smaller of remaining and ChunkSize, using PATCH while more than one
        // chunk is left and then PUT. A blob of 2.5 chunks goes as PATCH, PATCH and a PUT of half
        // a chunk. A blob of exactly one chunk, or an empty one, goes as a single PUT.
        for (var remaining = source.Length; ; remaining -= ChunkSize)
        {
            using var request = this.CreateRequest(remaining > ChunkSize ? HttpMethod.Patch : HttpMethod.Put, "blob", query);
            request.Headers.Add("Docker-Upload-UUID", uploadId);
            request.Content = new PartContent(source, Math.Min(remaining, ChunkSize));
            if (!string.IsNullOrEmpty(blob.MediaType))
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(blob.MediaType);

            using var response = await this.Http.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            this.SetHeartbeat();

            if (remaining <= ChunkSize)
                break;
        }
    }

    private async Task SendAsync(HttpMethod method, DockerItem item, HttpContent? content, CancellationToken cancellationToken)
    {
        using var request = this.CreateRequest(method, item.Kind, item.Query);
        request.Content = content;
        using var response = await this.Http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        this.SetHeartbeat();
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string kind, string query)
    {
        // TrimEnd keeps a RemoteUrl that ends in '/' from producing a double slash before
        // docker-{kind}.
        var request = this.NewHttpRequestMessage(method, $"{this.Config.RemoteUrl.TrimEnd('/')}/docker-{kind}?{query}");

        this.AddRunningExecutionHeaders(request);

        return request;
    }

    /// <summary>
    /// Reads a feed state into its six lists, keyed by "repository/name" (the digest for images).
    /// Items whose repository is outside the content filter are left out.
    /// </summary>
    private async Task<Dictionary<string, Dictionary<string, DockerItem>>> ReadStateAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Keys compare without regard to case, so names that differ only in case become one item.
        var state = new[] { "repos", "images", "tags", "repoDeletes", "imageDeletes", "tagDeletes" }
            .ToDictionary(n => n, _ => new Dictionary<string, DockerItem>(StringComparer.OrdinalIgnoreCase));

        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        foreach (var list in document.RootElement.EnumerateObject())
        {
            // Top-level properties other than the six lists are ignored.
            if (!state.TryGetValue(list.Name, out var items))
                continue;

            // "images" and "imageDeletes" both hold images, and so on.
            var kind = list.Name[..^(list.Name.EndsWith("Deletes") ? 7 : 1)];
            foreach (var e in list.Value.EnumerateArray())
            {
                string? get(string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

                // Repositories carry their name in "r" (deletes in "n"); images their digest in "d".
                var repo = list.Name == "repos" || list.Name == "repoDeletes" ? null : get("r");
                // Tags, tag deletes and repository deletes take their name from "n".
                var name = list.Name == "repos" ? get("r") : kind == "image" ? get("d") : get("n");
                // A missing or non-string "m" gives DateTime.MinValue, which is older than any
                // dated item. A string that is not a valid date makes GetDateTime throw.
                var modified = e.TryGetProperty("m", out var m) && m.ValueKind == JsonValueKind.String ? m.GetDateTime() : DateTime.MinValue;
                // Only live tags carry a digest, which is the image they point to and what tags
                // are compared by.
                var item = new DockerItem(kind, repo, name!, modified, list.Name == "tags" ? get("d") : null);

                // A name deleted more than once keeps its latest deletion.
                if (this.Config.IncludedInContentFilter(repo ?? item.Name) && (!items.TryGetValue(item.Key, out var old) || old.Modified < item.Modified))
                    items[item.Key] = item;
            }
        }

        return state;
    }

    private sealed record DockerItem(string Kind, string? Repo, string Name, DateTime Modified, string? Digest)
    {
        /// <summary>
        /// A repository's Repo is null, so its key is "/name"; a tag latest in repository app has
        /// the key "app/latest".
        /// </summary>
        public string Key => this.Repo + "/" + this.Name;
        public string Query => this.Kind switch
        {
            "repo" => "name=" + Uri.EscapeDataString(this.Name),
            "image" => $"repo={Uri.EscapeDataString(this.Repo!)}&digest={Uri.EscapeDataString(this.Name)}",
            _ => $"repo={Uri.EscapeDataString(this.Repo!)}&tag={Uri.EscapeDataString(this.Name)}"
        };

        /// <summary>
        /// This gives "app" for a repository, "app:latest" for a tag, and "app@" followed by the
        /// digest for an image.
        /// </summary>
        public override string ToString() => this.Repo == null ? this.Name : this.Repo + (this.Kind == "image" ? "@" : ":") + this.Name;
    }
}

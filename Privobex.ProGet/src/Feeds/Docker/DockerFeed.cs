/*
 * Implements a Docker registry feed: chunked blob uploads that carry a SHA-256 hash across
 * requests, manifest and tag storage, lookups and caching through connectors, promotion between
 * feeds, deletion, retention, garbage collection and health checks. Uploaded bytes go through
 * CreateUploadAsync and WriteBlobChunkAsync into an "uploads/" file, and the partial hash state is
 * saved in the database after each write. VerifyAndInstallBlobUpload then finishes the hash,
 * compares it with the client's digest and moves the file under "blobs/". Blobs live on
 * BlobFileSystem, which is either a shared directory or the feed's own file system, while
 * manifests are always written to the feed's FileSystem. After tag or manifest changes,
 * EnsureVirtualTagsAsync recomputes the generated version tags when strict versioning is on, and
 * retention, reindexing and health checks walk the stored manifests to find unused, missing or
 * corrupt layers.
 */
using System.Security.Cryptography;
using Privobex.Data;
using Privobex.ProGet.Configuration;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions;
using Privobex.ProGet.Extensions.FileSystems;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Feeds.HealthCheck;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.Feeds.Docker.BlobScanner;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Notifiers;
using Privobex.Web;
using Privobex.UPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.Serialization;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.Executions;
using Privobex.Extensibility.FileSystems;
using System.Net;
using System.Runtime.CompilerServices;

#nullable enable

namespace Privobex.ProGet.Feeds.Docker
{
    /// <summary>
    /// Adds Docker storage and registry behaviour on top of the generic feed base, and acts as both
    /// the retention target and the reindex target for its own images and tags.
    /// </summary>
    public sealed class DockerFeed : Feed<DockerConnector>, IRetentionFeed<DockerRetentionItem>, IReindexFeed
    {
        public const string BlobReaderBaseUrl = "/api/docker-blobs/download/";

        /// <summary>
        /// Built on first use by GetBlobStorageFileSystem. The choice between the shared blob
        /// directory and the feed's own file system is made once, from the configuration in force
        /// at that moment, and kept for the life of this instance.
        /// </summary>
        private readonly Lazy<FileSystem> blobStorage;

        internal DockerFeed(Data.Tables.Feeds f)
            : base(f)
        {
            this.blobStorage = new Lazy<FileSystem>(this.GetBlobStorageFileSystem);
        }

        /// <summary>
        /// Null makes the blob database procedures use the records of the shared blob pool;
        /// otherwise blob and upload rows are scoped to this feed's id.
        /// </summary>
        private int? FeedIdOrNullIfUsingCommonBlobStorage => this.UseCommonBlobStorage ? null : this.FeedId;
        public bool UseCommonBlobStorage => this.FeedConfig.UseCommonBlobStorage;
        public bool EnableStrictVersioning => this.FeedConfig.EnableStrictVersioning;
        public bool DisableLatestTagGeneration => this.FeedConfig.DisableLatestTagGeneration;
        /// <summary>
        /// Falls back to an empty collection when the setting is absent, so callers never receive
        /// null.
        /// </summary>
        public IReadOnlyCollection<string> PermittedInformationalTags => this.FeedConfig.PermittedInformationalTags ?? [];
        public FileSystem BlobFileSystem => this.blobStorage.Value;
        /// <summary>
        /// The cast holds because CreateFeedConfig below forces the configuration to
        /// DockerFeedConfig.
        /// </summary>
        public new DockerFeedConfig FeedConfig => (DockerFeedConfig)base.FeedConfig;
        public override string DefaultRootStoragePath => ProGetConfig.Storage.DockerRepositoryLibrary;

        private protected override FeedConfig CreateFeedConfig(Data.Tables.Feeds f) => base.CreateFeedConfig(f).EnsureType<DockerFeedConfig>();

        /// <summary>
        /// Each overload returns null when no feed matches. A feed of another type makes the
        /// explicit cast throw InvalidCastException instead of returning null.
        /// </summary>
        public static DockerFeed? GetDockerFeed(FeedId feedId) => (DockerFeed?)Feed.GetFeedOrNull(feedId);
        public static DockerFeed? GetDockerFeed(int feedId) => (DockerFeed?)Feed.GetFeedOrNull(feedId);
        public static DockerFeed? GetDockerFeed(string feedName) => (DockerFeed?)Feed.GetFeedOrNull(feedName);

        /// <summary>
        /// Copies the image behind a tag from this feed to another feed and records the promotion.
        /// The tag is looked up among this feed's stored tags only, ignoring case, and an unknown
        /// tag throws ArgumentException. If the source image row is missing, nothing is copied and
        /// no promotion is recorded. If the destination already holds the same digest, only the tag
        /// is moved. Otherwise the needed blobs or sub-manifests are pushed before the root
        /// manifest.
        /// </summary>
        public async Task PromoteImageAsync(string repositoryName, string tagName, DockerFeed toDockerFeed, string? comments = null, string? username = null, CancellationToken cancellationToken = default)
        {
            var fromDockerFeed = this;

            var srcTag = (await fromDockerFeed.GetRepositoryTagsAsync(repositoryName, queryConnectors: false)).FirstOrDefault(t => string.Equals(t.Tag_Name, tagName, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Tag not found.");

            // The destination repository row is created first, with the source's icon and
            // descriptions copied over, so the manifests pushed later have a repository to attach
            // to. An existing destination repository is left unchanged.
            using (var db = new Data.DB.Context())
            {
                var srcRepo = await db.DockerImages_GetRepositoryByNameAsync(fromDockerFeed.FeedId, repositoryName)
                    ?? throw new InvalidOperationException($"Repository {repositoryName} not found in source feed.");

                var destRepo = await db.DockerImages_GetRepositoryByNameAsync(toDockerFeed.FeedId, repositoryName);
                if (destRepo == null)
                {
                    await db.DockerImages_CreateOrUpdateRepositoryAsync(
                        feedId: toDockerFeed.FeedId,
                        repository_Name: srcRepo.Repository_Name,
                        repositoryIcon_Url: srcRepo.RepositoryIcon_Url,
                        shortDescription_Text: srcRepo.ShortDescription_Text,
                        fullDescription_Text: srcRepo.FullDescription_Text);
                }
            }

            var srcImage = await DB.DockerImages_GetImageAsync(fromDockerFeed.FeedId, repositoryName, srcTag.Image_Digest);
            if (srcImage != null)
            {
                var destImage = await DB.DockerImages_GetImageAsync(toDockerFeed.FeedId, repositoryName, srcTag.Image_Digest);
                if (destImage == null)
                {
                    // Blobs must be copied whenever either feed keeps its own storage. Only when
                    // both feeds use the common pool are the blobs already visible to the
                    // destination.
                    if (!fromDockerFeed.UseCommonBlobStorage || !toDockerFeed.UseCommonBlobStorage)
                    {
                        // blob storage is not shared; copy the config blob and all layers
                        if (!string.IsNullOrEmpty(srcImage.ContainerConfigBlob_Digest))
                            await UploadBlobAsync(srcImage.ContainerConfigBlobDigest, mediaTypeName: null);
                        // Layer rows are read by the image id taken from the source tag, and
                        // entries without a digest are skipped.
                        var subLayers = await DB.DockerImages_GetImageLayersAsync(srcTag.DockerImage_Id);
                        foreach (var l in subLayers)
                        {
                            if (!string.IsNullOrEmpty(l.Blob_Digest))
                                await UploadBlobAsync(DockerDigest.Parse(l.Blob_Digest), l.MediaType_Name);
                        }
                    }
                    else if (srcImage.Manifest.IsFatManifest)
                    {
                        // all blobs are already shared; only push the submanifests
                        foreach (var subImage in srcImage.Manifest.SubImages!)
                        {
                            // With shared storage, each sub-manifest of a multi-platform manifest
                            // is looked up by digest in the source and created untagged in the
                            // destination before the root, so every digest the root lists already
                            // exists there. Sub-images missing from the source are skipped.
                            var subImage2 = await DB.DockerImages_GetImageAsync(fromDockerFeed.FeedId, repositoryName, subImage.Digest.ToString());
                            if (subImage2 != null)
                            {
                                await toDockerFeed.CreateManifestAsync(subImage2.Manifest, repositoryName, null);
                            }
                        }
                    }

                    // push the root manifest
                    await toDockerFeed.CreateManifestAsync(srcImage.Manifest, repositoryName, tagName);

                    // Copies one blob into the destination through the normal upload path, so the
                    // destination re-hashes the bytes and rejects them if they do not match
                    // blobDigest. A blob the destination already has is skipped. When no media
                    // type is given, it comes from the first blob record for that digest in the
                    // source's storage scope.
                    async Task UploadBlobAsync(DockerDigest blobDigest, string? mediaTypeName)
                    {
                        if (await toDockerFeed.HasBlobAsync(blobDigest))
                            return;

                        if (string.IsNullOrEmpty(mediaTypeName))
                        {
                            var blobData = (await DB.DockerBlobs_GetBlobsAsync(fromDockerFeed.UseCommonBlobStorage ? null : fromDockerFeed.FeedId, blobDigest.ToString())).First();
                            mediaTypeName = blobData.MediaType_Name;
                        }

                        using var srcBlobStream = await fromDockerFeed.OpenBlobAsync(blobDigest);
                        var id = await toDockerFeed.CreateUploadAsync(srcBlobStream);

                        await toDockerFeed.VerifyAndInstallBlobUpload(id, blobDigest, mediaTypeName!);
                    }
                }
                else
                {
                    // The image already exists in the destination, so only the tag needs
                    // attention. It is rewritten when it is absent or points at a different image,
                    // and left alone when it already matches.
                    var srcVirtualTag = await DB.DockerImages_GetTagAsync(toDockerFeed.FeedId, destImage.Repository_Name, tagName);
                    if (srcVirtualTag == null || srcVirtualTag.DockerImage_Id != destImage.DockerImage_Id)
                    {
                        await toDockerFeed.SetTagAsync(destImage.DockerImage_Id, tagName, comments: null, overwrite: true);
                    }
                }

                // Recorded in both branches. The user name falls back to the current user context
                // when no explicit name is passed.
                await DB.Packages_RecordPackagePromotionAsync(
                    srcImage.Repository_Name,
                    tagName,
                    null,
                    fromDockerFeed.FeedName,
                    toDockerFeed.FeedName,
                    username ?? Privobex.Security.UserContext.Current?.UserInfo?.Name,
                    comments
                ).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Starts a resumable blob upload under a new GUID id and writes initialData to
        /// "uploads/&lt;id&gt;" while hashing it. It then stores the byte count, the storage
        /// layer's continuation data and the partial SHA-256 state, so later chunks can resume both
        /// the file and the hash. The database row is created before any bytes are written. The
        /// returned id is what WriteBlobChunkAsync and VerifyAndInstallBlobUpload expect.
        /// </summary>
        public async Task<string> CreateUploadAsync(Stream initialData, Action<int>? reportProgress = null)
        {
            ArgumentNullException.ThrowIfNull(initialData);

            var uploadId = Guid.NewGuid().ToString();

            await DB.DockerBlobs_StartUploadAsync(this.FeedIdOrNullIfUsingCommonBlobStorage, uploadId);
            using (var uploadStream = await this.BlobFileSystem.BeginResumableUploadAsync("uploads/" + uploadId).ConfigureAwait(false))
            {
                // An empty initialData produces a null hash state, because the copy helper returns
                // null when its first read gets no bytes.
                var hashState = await CalculatePartialSHA256AndCopyAsync(initialData, uploadStream, null, reportProgress).ConfigureAwait(false);

                // CommitAsync returns opaque data that the file system needs to reopen this
                // upload; it is stored with the upload row.
                var additionalData = await uploadStream.CommitAsync().ConfigureAwait(false);

                await DB.DockerBlobs_RecordChunkUploadAsync(this.FeedIdOrNullIfUsingCommonBlobStorage, uploadId, uploadStream.BytesWritten, additionalData, hashState).ConfigureAwait(false);
            }

            return uploadId;
        }

        /// <summary>
        /// Appends one chunk to an existing upload and returns the total bytes received so far. The
        /// upload row is found by its id, the resumable file is reopened with its stored
        /// continuation data, and the saved hash state is fed back into the hasher so the final
        /// digest covers every chunk in order. For example, with 5,000,000 bytes already received
        /// and a 1,048,576-byte chunk, the row is updated to 6,048,576 and that value is returned.
        /// </summary>
        public async Task<long> WriteBlobChunkAsync(string uploadId, Stream chunkStream, Action<int>? reportProgress = null)
        {
            if (string.IsNullOrEmpty(uploadId))
                throw new ArgumentNullException(nameof(uploadId));
            if (chunkStream == null)
                throw new ArgumentNullException(nameof(chunkStream));

            var uploadData = (await DB.DockerBlobs_GetUploadsAsync(null, uploadId).ConfigureAwait(false)).FirstOrDefault()
                ?? throw DockerException.BlobUploadUnknown("blob upload unknown to registry");

            var uploadStream = await this.BlobFileSystem.ContinueResumableUploadAsync("uploads/" + uploadId, uploadData.AdditionalData_Bytes).ConfigureAwait(false);
            try
            {
                // A null stream from the file system means the upload file can no longer be
                // continued. It is reported with the same error as an unknown upload id.
                if (uploadStream == null)
                    throw DockerException.BlobUploadUnknown("blob upload unknown to registry");

                var hashState = await CalculatePartialSHA256AndCopyAsync(chunkStream, uploadStream, uploadData.HashState_Bytes, reportProgress).ConfigureAwait(false);

                var additionalData = await uploadStream.CommitAsync().ConfigureAwait(false);

                // An empty chunk yields a null state, so the previous hash state is kept instead
                // of being replaced with nothing.
                await DB.DockerBlobs_RecordChunkUploadAsync(
                    this.FeedIdOrNullIfUsingCommonBlobStorage,
                    uploadId,
                    uploadData.BytesReceived_Count + uploadStream.BytesWritten,
                    additionalData,
                    hashState ?? uploadData.HashState_Bytes
                ).ConfigureAwait(false);

                return uploadData.BytesReceived_Count + uploadStream.BytesWritten;
            }
            finally
            {
                // Disposed on every path, including when the null check above throws.
                uploadStream?.Dispose();
            }
        }

        /// <summary>
        /// Finishes an upload in order: it checks the size quota, completes the SHA-256 from the
        /// saved state, compares the result with the digest the client claims, then moves the file
        /// to its content-addressed path and records the blob. Only sha256 digests are accepted. On
        /// a quota or digest failure the upload file is cancelled and the upload row closed before
        /// the exception propagates. Returns the upload's total byte count.
        /// </summary>
        public async Task<long> VerifyAndInstallBlobUpload(string uploadId, DockerDigest digest, string mediaType)
        {
            ArgumentException.ThrowIfNullOrEmpty(uploadId);
            ArgumentNullException.ThrowIfNull(digest);

            if (!digest.IsSHA256)
                throw new ArgumentException("Digest must be sha256.");

            var uploadData = (await DB.DockerBlobs_GetUploadsAsync(null, uploadId).ConfigureAwait(false)).FirstOrDefault()
                ?? throw DockerException.BlobUploadUnknown("blob upload unknown to registry");

            var uploadFileName = "uploads/" + uploadId;

            try
            {
                // The quota is checked against the total bytes recorded for the upload. If the
                // check throws, cleanup runs and the same exception is rethrown unchanged.
                this.EnsureQuotaMet(uploadData.BytesReceived_Count, null);
            }
            catch
            {
                try
                {
                    // Errors during cancellation are swallowed, so the caller sees the quota
                    // exception rather than a cleanup failure.
                    await this.BlobFileSystem.CancelResumableUploadAsync(uploadFileName, uploadData.AdditionalData_Bytes).ConfigureAwait(false);
                }
                catch
                {
                    // ignore exceptions when cleaning up after size quota exceeded
                }

                // Closes the upload row so the abandoned id can no longer be continued.
                await DB.DockerBlobs_CompleteUploadAsync(this.FeedIdOrNullIfUsingCommonBlobStorage, uploadId).ConfigureAwait(false);
                throw;
            }

            // The digest is finished from the hash state stored with the last chunk; the file is
            // not read again.
            var streamDigest = CompleteSHACalculation(uploadData.HashState_Bytes);

            if (!streamDigest.Equals(digest))
            {
                // digest of uploaded content did not match; cleanup and return an error to the client
                try
                {
                    await this.BlobFileSystem.CancelResumableUploadAsync(uploadFileName, uploadData.AdditionalData_Bytes).ConfigureAwait(false);
                }
                catch
                {
                    // ignore exceptions thrown when cleaning up upload
                }

                await DB.DockerBlobs_CompleteUploadAsync(this.FeedIdOrNullIfUsingCommonBlobStorage, uploadId).ConfigureAwait(false);

                throw DockerException.DigestInvalid("provided digest did not match uploaded content");
            }

            // upload content hash matches expected digest; finish up the upload and move it to its final destination
            await this.BlobFileSystem.CompleteResumableUploadAsync(uploadFileName, uploadData.AdditionalData_Bytes).ConfigureAwait(false);
            // Blobs are stored by content under "blobs/<algorithm>/<hash string>", the same layout
            // GetBlobPath builds. Overwriting is allowed because equal sha256 digests stand for
            // equal bytes.
            var blobNewFileName = "blobs/" + streamDigest.Algorithm + "/" + streamDigest.ToHashString(1000);

            await this.BlobFileSystem.MoveFileAsync(uploadFileName, blobNewFileName, overwrite: true).ConfigureAwait(false);

            // Closing the upload and creating or updating the blob row share one context. An empty
            // media type is stored as null.
            using (var db = new Data.DB.Context())
            {
                await db.DockerBlobs_CompleteUploadAsync(this.FeedIdOrNullIfUsingCommonBlobStorage, uploadId).ConfigureAwait(false);
                await db.DockerBlobs_CreateOrUpdateBlobAsync(this.FeedIdOrNullIfUsingCommonBlobStorage, streamDigest.ToString(), uploadData.BytesReceived_Count, AH.NullIf(mediaType, string.Empty)).ConfigureAwait(false);
            }

            // Scanning runs only when the feed enables it. Any error is logged as a warning and
            // does not fail the upload, which is already installed by this point.
            if (this.FeedConfig.EnableLayerScanning)
            {
                try
                {
                    var blobData = await DB.DockerBlobs_GetBlobAsync(streamDigest.ToString());
                    // 2 * 1024 * 1024 is 2,097,152 bytes. Smaller blobs are scanned inline, and
                    // larger ones are handed to a queued execution so the request does not wait on
                    // the scan.
                    if (uploadData.BytesReceived_Count < 2 * 1024 * 1024)
                    {
                        using (var stream = await this.OpenBlobAsync(digest).ConfigureAwait(false))
                        {
                            await DockerBlobScanner.ScanBlobAsync(blobData, stream, this);
                        }
                    }
                    else
                    {
                        // The serialized ScanDockerBlobsExecution carries only the blob id. The
                        // new execution's id is used only for the debug log below.
                        var executionId = DB.Executions_CreateExecution(
                            DateTime.UtcNow,
                            "O",
                            null,
                            $"Scan Docker Blob #{blobData.DockerBlob_Id}",
                            Persistence.SerializeToPersistedObjectXml(new ScanDockerBlobsExecution { DockerBlobId = blobData.DockerBlob_Id }),
                            null,
                            null,
                            null,
                            null,
                            null
                        ).Value;
                        this.LogDebug($"Created execution (id={executionId}) to scan uploaded blob (id={blobData.DockerBlob_Id}).");
                    }
                }
                catch (Exception ex)
                {
                    this.Log(MessageLevel.Warning, $"Error scanning blob {streamDigest}", ex.ToString(), null, null, ex);
                }
            }

            return uploadData.BytesReceived_Count;
        }

        /// <summary>
        /// Throws BlobUnknown instead of returning null, so callers can rely on getting a stream.
        /// </summary>
        public async Task<Stream> OpenBlobAsync(DockerDigest digest)
        {
            ArgumentNullException.ThrowIfNull(digest);

            var stream = await BlobFileSystem.OpenDockerBlobAsync(digest).ConfigureAwait(false);
            if (stream == null)
                throw DockerException.BlobUnknown("blob unknown to registry");

            return stream;
        }

        /// <summary>
        /// Lists the digests a manifest refers to that this feed cannot serve yet: the config blob
        /// first, then the layers in manifest order. Layers that carry URLs are external and are
        /// never counted as missing. A digest counts as present only when HasBlobAsync finds both
        /// its record and its file.
        /// </summary>
        public async Task<IReadOnlyCollection<DockerDigest>> GetMissingBlobsAsync(DockerManifest manifest)
        {
            ArgumentNullException.ThrowIfNull(manifest);

            var missing = new List<DockerDigest>();
            if (manifest.Config?.Digest != null && !await this.HasBlobAsync(manifest.Config.Digest))
                missing.Add(manifest.Config.Digest);

            if (manifest.Layers != null)
            {
                foreach (var layer in manifest.Layers)
                {
                    if (layer.Urls.Count == 0 && !await this.HasBlobAsync(layer.Digest))
                    {
                        missing.Add(layer.Digest);
                    }
                }
            }

            return missing;
        }

        /// <summary>
        /// Stores a pushed manifest. It computes the SHA-256 digest, optionally checks it against
        /// validateDigest, creates the image row with the tag if there is one, and writes the
        /// extended layer data. It then notifies for tagged pushes, saves the manifest file by
        /// digest and refreshes the virtual tags. Returns the computed digest.
        /// </summary>
        public async Task<DockerDigest> CreateManifestAsync(DockerManifest manifest, string repositoryName, string? tag, bool updateVirtualTags = true, long? downloadCount = null, DateTime? publishedDate = null, string? canonicalTag = null, DockerDigest? validateDigest = null)
        {
            ArgumentNullException.ThrowIfNull(manifest);

            // A reference that is itself a sha256 digest is a push by digest, not a tag, so no tag
            // is created.
            if (tag != null && tag.StartsWith("sha256:"))
                tag = null;

            var digest = manifest.CalculateSHA256();

            if (validateDigest != null && !digest.Equals(validateDigest))
                throw new ArgumentException($"Calculated digest {digest} does not match expected digest {validateDigest}.");

            // Only schema version 2 manifests have a config blob linked to the image. The id stays
            // null when that blob is not recorded in this feed's storage scope.
            int? imageConfigId = null;
            if (manifest.SchemaVersion == 2)
                imageConfigId = (await Privobex.ProGet.Data.DB.DockerBlobs_GetBlobsAsync(this.FeedIdOrNullIfUsingCommonBlobStorage, manifest.Config?.Digest?.ToString()).ConfigureAwait(false))
                    .FirstOrDefault()?.DockerBlob_Id;

            var imageId = await DB.DockerImages_CreateImageAsync(
                feedId: this.FeedId,
                repositoryName: repositoryName,
                tag: tag,
                manifestDigest: digest.ToString(),
                manifestJsonBytes: manifest.GetRawBytes(),
                cached_Indicator: false,
                containerConfigBlob_Id: imageConfigId,
                downloadCount: (int?)downloadCount,
                published_Date: publishedDate,
                canonicalTagName: canonicalTag
            ).ConfigureAwait(false);
            await this.WriteExtendedImageData(Privobex.ProGet.Data.DB.Context.Default, imageId, manifest).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(tag))
            {
                this.SendDockerNotifications(digest.ToString(), repositoryName, tag, "PKGADD");
            }

            // The manifest file is written after the database row, under its digest, in the feed's
            // own FileSystem and never the blob file system.
            using (var manifestStream = await this.FileSystem.CreateDockerManifestAsync(digest).ConfigureAwait(false))
            {
                manifest.Save(manifestStream);
            }

            // Callers that store several manifests can pass false and refresh virtual tags once
            // afterwards.
            if (updateVirtualTags)
            {
                await this.EnsureVirtualTagsAsync(repositoryName).ConfigureAwait(false);
            }

            return digest;
        }

        /// <summary>
        /// Removes one tag from a repository without touching the image it points at, then records
        /// the deletion for replication when replication is active.
        /// </summary>
        public async Task DeleteTagAsync(string repositoryName, string tag)
        {
            if (string.IsNullOrEmpty(repositoryName))
                throw new ArgumentNullException(nameof(repositoryName));

            if (string.IsNullOrEmpty(tag))
                throw new ArgumentNullException(nameof(tag));

            await DB.DockerImages_DeleteTagAsync(this.FeedId, repositoryName, tag).ConfigureAwait(false);

            await this.RecordPackageDeleteAsync(DB.Context.Default, repositoryName, tag, "3", "tag").ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes several tags and, when deleteImages is set, also the images those tags pointed
        /// to.
        /// </summary>
        public async Task DeleteTagsAsync(string repositoryName, IEnumerable<string> tagNames, bool deleteImages)
        {
            if (string.IsNullOrEmpty(repositoryName))
                throw new ArgumentNullException(nameof(repositoryName));
            if (tagNames == null)
                throw new ArgumentNullException(nameof(tagNames));

            // The images are resolved from the tags before any tag is removed, because deleted
            // tags could no longer lead to them. Names are matched ignoring case, and only stored
            // tags are considered.
            var tags = await this.GetRepositoryTagsAsync(repositoryName, false).ConfigureAwait(false);
            var imagesToDelete = tags.Where(t => tagNames.Contains(t.Tag_Name, StringComparer.OrdinalIgnoreCase)).Select(t => (t.DockerImage_Id, t.Image_Digest)).ToList();

            foreach (var tagName in tagNames)
                await this.DeleteTagAsync(repositoryName, tagName).ConfigureAwait(false);

            if (deleteImages)
            {
                foreach (var (id, digest) in imagesToDelete)
                {
                    await DB.DockerImages_DeleteImageAsync(this.FeedId, repositoryName, digest).ConfigureAwait(false);
                    await this.FileSystem.DeleteDockerManifestAsync(DockerDigest.Parse(digest)).ConfigureAwait(false);
                    await this.RecordPackageDeleteAsync(DB.Context.Default, repositoryName, digest.ToString(), "2", "image").ConfigureAwait(false);
                }
            }

            // The parameterless overload refreshes virtual tags for every repository that has
            // images in this feed.
            await this.EnsureVirtualTagsAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the image row, then its manifest file. It then refreshes virtual tags for the
        /// repository so no generated tag keeps pointing at the removed image, and finally records
        /// the deletion for replication.
        /// </summary>
        public async Task DeleteImageAsync(string repositoryName, DockerDigest digest)
        {
            if (string.IsNullOrEmpty(repositoryName))
                throw new ArgumentNullException(nameof(repositoryName));
            if (digest == null)
                throw new ArgumentNullException(nameof(digest));

            await DB.DockerImages_DeleteImageAsync(this.FeedId, repositoryName, digest.ToString()).ConfigureAwait(false);
            await this.FileSystem.DeleteDockerManifestAsync(digest).ConfigureAwait(false);
            await this.EnsureVirtualTagsAsync(repositoryName).ConfigureAwait(false);

            await this.RecordPackageDeleteAsync(DB.Context.Default, repositoryName, digest.ToString(), "2", "image").ConfigureAwait(false);
        }

        /// <summary>
        /// Stores a manifest fetched from a connector as a cached image. Missing layers are
        /// downloaded first, then the image row is created with the cached flag set, the extended
        /// data is written and the manifest file is saved. Unlike CreateManifestAsync, it sends no
        /// notification and does not refresh virtual tags.
        /// </summary>
        public async Task CacheManifestAsync(DockerConnector connector, DockerManifest manifest, string repositoryName, string? tag)
        {
            if (manifest == null)
                throw new ArgumentNullException(nameof(manifest));
            // Layer downloads finish before the image row exists. Failures of single layers are
            // only logged, so the row is created even when some layers could not be cached.
            await this.CacheManifestLayersAsync(connector.ConnectorId, repositoryName, manifest).ConfigureAwait(false);

            using var db = new Data.DB.Context();

            int? imageConfigId = null;
            if (manifest.SchemaVersion == 2)
                imageConfigId = (await db.DockerBlobs_GetBlobsAsync(this.FeedIdOrNullIfUsingCommonBlobStorage, manifest.Config?.Digest?.ToString()).ConfigureAwait(false))
                    .FirstOrDefault()?.DockerBlob_Id;

            var digest = manifest.CalculateSHA256();

            var imageId = await db.DockerImages_CreateImageAsync(
                feedId: this.FeedId,
                repositoryName: repositoryName,
                tag: tag,
                manifestDigest: digest.ToString(),
                manifestJsonBytes: manifest.GetRawBytes(),
                cached_Indicator: true,
                containerConfigBlob_Id: imageConfigId
            ).ConfigureAwait(false);
            await this.WriteExtendedImageData(db, imageId, manifest).ConfigureAwait(false);

            using (var manifestStream = await this.FileSystem.CreateDockerManifestAsync(digest).ConfigureAwait(false))
            {
                manifest.Save(manifestStream);
            }
        }

        /// <summary>
        /// Resolves a tag or digest to an image. A local image is returned directly unless it is a
        /// cached copy and connectors are being queried. In that case the connectors are tried in
        /// order and the first manifest found wins, but a remote digest equal to the cached one
        /// keeps the cached copy. Otherwise a new in-memory record is built, cached when requested
        /// and when the feed caches connector content, and returned.
        /// </summary>
        public async Task<DockerImages_Extended?> GetImageAsync(string repositoryName, DockerImageReference reference, bool queryConnectors = false, bool cacheManifest = false)
        {
            var image = await DB.DockerImages_GetImageAsync(this.FeedId, repositoryName, reference).ConfigureAwait(false);
            if (image is not null && (!image.Cached_Indicator || !queryConnectors))
                return image;

            if (queryConnectors)
            {
                DockerRepositoryName? repository = null;
                foreach (var connector in this.Connectors)
                {
                    // Connectors whose filters exclude this repository name are skipped.
                    if (!connector.IsPackageIncluded(repositoryName))
                        continue;

                    // Any failure from a connector is swallowed and the next connector is tried.
                    // If every connector fails, the local image, possibly null, is returned.
                    try
                    {
                        // Parsed once, on the first connector that is actually tried.
                        repository ??= DockerRepositoryName.Parse(repositoryName);
                        var remoteManifest = await connector.GetManifestAsync(repository, reference).ConfigureAwait(false);
                        if (remoteManifest != null)
                        {
                            var remoteDigest = remoteManifest.CalculateSHA256();
                            if (image != null && DockerDigest.Parse(image.Image_Digest) == remoteDigest)
                                break; // already have correct digest; no need to load from connectors

                            // The record has no raw manifest bytes and no database id; it only
                            // describes the remote manifest.
                            image = new DockerImages_Extended
                            {
                                Feed_Id = this.FeedId,
                                Repository_Name = repositoryName,
                                Image_Digest = remoteDigest.ToString(),
                                Manifest = remoteManifest,
                                ManifestJson_Bytes = null
                            };
                            if (cacheManifest && this.Data.Cache_Connectors_Indicator)
                            {
                                await this.CacheManifestAsync(connector, remoteManifest, repositoryName, reference).ConfigureAwait(false);
                                image.Published_Date = DateTime.UtcNow;
                                image.Cached_Indicator = true;
                            }

                            return image;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return image;
        }

        /// <summary>
        /// Finds a repository by exact name, ignoring case, first among stored repositories and
        /// then in each connector's search results. A connector match yields an unsaved record
        /// holding only the feed id and name. Exceptions from connectors are not caught here,
        /// unlike in GetRepositoriesAsync.
        /// </summary>
        public async Task<DockerRepositories_Extended?> GetRepositoryAsync(string repositoryName)
        {
            var repositories = await DB.DockerImages_GetRepositoriesAsync(this.FeedId, repositoryName).ConfigureAwait(false);
            var existing = repositories.FirstOrDefault(r => string.Equals(r.Repository_Name, repositoryName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;

            foreach (var connector in this.Connectors)
            {
                var connectorResults = await connector.GetRepositoriesAsync(repositoryName).ConfigureAwait(false);
                foreach (var r in connectorResults)
                {
                    if (string.Equals(r.ToString(), repositoryName, StringComparison.OrdinalIgnoreCase))
                    {
                        return new DockerRepositories_Extended
                        {
                            Feed_Id = this.FeedId,
                            Repository_Name = r.ToString(),
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Merges stored repositories with every connector's search results. A connector name is
        /// added only if it is not already present, compared without case. Connector failures are
        /// collected as messages instead of thrown: a 404 is reported as the connector not
        /// supporting listing or search, and any other error is reported with its message.
        /// </summary>
        public async Task<ResultSetWithErrors<DockerRepositories_Extended>> GetRepositoriesAsync(string searchTerm)
        {
            var results = await DB.DockerImages_GetRepositoriesAsync(this.FeedId, searchTerm).ConfigureAwait(false);
            var errors = new List<string>();

            if (this.Connectors.Count > 0)
            {
                // Copied into a new list so connector results can be appended to it.
                results = results.ToList();
                var inResults = results.Select(r => r.Repository_Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var connector in this.Connectors)
                {
                    try
                    {
                        var connectorResults = await connector.GetRepositoriesAsync(searchTerm).ConfigureAwait(false);
                        foreach (var r in connectorResults)
                        {
                            if (inResults.Add(r.ToString()))
                            {
                                results.Add(new DockerRepositories_Extended
                                {
                                    Feed_Id = this.FeedId,
                                    Repository_Name = r.ToString(),
                                });
                            }
                        }
                    }
                    catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
                    {
                        errors.Add($"The \"{AH.CoalesceString(connector.ConnectorName, connector.ConnectorUrl)}\" connector does not support listing/searching.");
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"An error occurred while accessing connector {AH.CoalesceString(connector.ConnectorName, connector.ConnectorUrl)}: {ex.Message}");
                    }
                }
            }

            return new ResultSetWithErrors<DockerRepositories_Extended>(results, [.. errors]);
        }

        /// <summary>
        /// A blob counts as present only when a record exists in this feed's storage scope and the
        /// file exists at its blob path. A record without a file returns false.
        /// </summary>
        public async Task<bool> HasBlobAsync(DockerDigest digest)
        {
            ArgumentNullException.ThrowIfNull(digest);

            var blob = (await DB.DockerBlobs_GetBlobsAsync(this.UseCommonBlobStorage ? null : this.FeedId, digest.ToString()).ConfigureAwait(false)).FirstOrDefault();
            return blob != null && await this.BlobFileSystem.FileExistsAsync(GetBlobPath(digest)).ConfigureAwait(false);
        }

        public Task<IList<DockerImages_Extended>> GetRepositoryImagesAsync(string repositoryName)
        {
            return DB.DockerImages_GetImagesAsync(this.FeedId, repositoryName);
        }

        /// <summary>
        /// Does nothing when no repository with that name exists.
        /// </summary>
        public async Task DeleteRepositoryAsync(string repositoryName)
        {
            var repo = await DB.DockerImages_GetRepositoryByNameAsync(this.FeedId, repositoryName).ConfigureAwait(false);
            if (repo != null)
                await this.DeleteRepositoryAsync(repo).ConfigureAwait(false);
        }

        /// <summary>
        /// Each image is deleted through DeleteImageAsync, so manifests, virtual tags and
        /// replication records are handled per image. The repository row is removed and its
        /// deletion recorded afterwards.
        /// </summary>
        public async Task DeleteRepositoryAsync(DockerRepositories_Extended repository)
        {
            foreach (var image in await GetRepositoryImagesAsync(repository.Repository_Name).ConfigureAwait(false))
            {
                await DeleteImageAsync(repository.Repository_Name, image.ImageDigest).ConfigureAwait(false);
            }
            await DB.DockerImages_DeleteRepositoryAsync(repository.DockerRepository_Id).ConfigureAwait(false);
            await this.RecordPackageDeleteAsync(DB.Context.Default, null, repository.Repository_Name, "0", "repo").ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the stored tags. When queryConnectors is set and connectors exist, it also
        /// appends connector tags that are not already present, ignoring case. Connector tags are
        /// placeholders with only Tag_Name filled; their other fields are null despite the
        /// non-nullable declarations. A failing connector is skipped silently.
        /// </summary>
        public async Task<IEnumerable<DockerRepositoryTags_Extended>> GetRepositoryTagsAsync(string repositoryName, bool queryConnectors = true)
        {
            var tags = await DB.DockerImages_GetTagsAsync(this.FeedId, repositoryName).ConfigureAwait(false);
            if (!queryConnectors || this.Connectors.Count == 0)
                return tags;

            tags = tags.ToList();
            var inResults = tags.Select(t => t.Tag_Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var connector in this.Connectors)
            {
                try
                {
                    var connectorResults = await connector.GetTagsAsync(DockerRepositoryName.Parse(repositoryName)).ConfigureAwait(false);

                    foreach (var t in connectorResults)
                    {
                        if (inResults.Add(t))
                        {
                            tags.Add(new DockerRepositoryTags_Extended { Tag_Name = t, Feed_Name = null!, FeedType_Name = null!, Image_Digest = null!, Repository_Name = null! });
                        }
                    }
                }
                catch
                {
                }
            }

            return tags;
        }

        /// <summary>
        /// Parses a version string with the scheme of the given OS package type: "deb", "apk" or
        /// "rpm". A null version or any other type yields null.
        /// </summary>
        public PackageVersion? ParseDockerPackageVersion(string packageType, string? version)
        {
            return version is null
                ? null
                : packageType switch
                {
                    "deb" => PackageVersion<Debian2Version>.Parse(version),
                    "apk" => PackageVersion<ApkVersion>.Parse(version),
                    "rpm" => PackageVersion<FullRpmVersion>.Parse(version),
                    _ => null
                };
        }

        /// <summary>
        /// Removes every image marked as cached, together with its manifest file, inside one
        /// transaction. A failure on one image is logged and the loop continues, and the
        /// transaction is still committed. Blobs are not touched here.
        /// </summary>
        public override async Task ClearCacheAsync()
        {
            using (var db = new Data.DB.Context())
            {
                db.BeginTransaction();

                var manifests = await db.DockerImages_GetImagesAsync(this.FeedId).ConfigureAwait(false);
                foreach (var manifest in manifests)
                {
                    if (manifest.Cached_Indicator)
                    {
                        try
                        {
                            this.LogDebug($"Deleting manifest {manifest.Image_Digest} from {manifest.Repository_Name}...");
                            await db.DockerImages_DeleteImageAsync(this.FeedId, manifest.Repository_Name, manifest.Image_Digest).ConfigureAwait(false);
                            await this.FileSystem.DeleteDockerManifestAsync(DockerDigest.Parse(manifest.Image_Digest)).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            this.LogError("Unable to delete manifest " + manifest.Image_Digest + ": " + ex.Message);
                        }
                    }
                }

                db.CommitTransaction();
            }
        }

        /// <summary>
        /// Saves a blob downloaded from a connector straight to its final path while hashing it,
        /// then checks the computed digest against the expected one. On a mismatch the file is
        /// deleted, with errors ignored, and InvalidDataException is thrown. On success the blob
        /// row is created with the cached flag, the blob is optionally scanned, and a DockerBlobs
        /// record describing it is returned.
        /// </summary>
        public async Task<DockerBlobs> CacheBlobAsync(DockerDigest digest, Stream stream, string mediaType)
        {
            if (!digest.IsSHA256)
                throw new ArgumentException("Digest must be sha256.");

            var blobFileName = "blobs/" + digest.Algorithm + "/" + digest.ToHashString(1000);
            byte[]? hashState;
            DockerDigest calculatedDigest;
            using (var blobStream = await this.BlobFileSystem.CreateFileAsync(blobFileName, FileAccessHints.Sequential).ConfigureAwait(false))
            {
                hashState = await CalculatePartialSHA256AndCopyAsync(stream, blobStream, null).ConfigureAwait(false);
                calculatedDigest = CompleteSHACalculation(hashState);
            }

            if (digest != calculatedDigest)
            {
                try
                {
                    await this.BlobFileSystem.DeleteFileAsync(blobFileName).ConfigureAwait(false);
                }
                catch
                {
                }

                throw new InvalidDataException("digest for blob " + digest + " is " + calculatedDigest);
            }

            // The size comes from the stored file, not the source stream. A missing size becomes 0
            // in the returned record.
            var blobInfo = await this.BlobFileSystem.GetInfoAsync(blobFileName).ConfigureAwait(false);
            var dockerBlobId = await DB.DockerBlobs_CreateOrUpdateBlobAsync(this.FeedIdOrNullIfUsingCommonBlobStorage, digest.ToString(), blobInfo.Size, mediaType, true).ConfigureAwait(false);

            if (this.FeedConfig.EnableLayerScanning)
            {
                try
                {
                    // Uses the same 2,097,152-byte cut-off as VerifyAndInstallBlobUpload: smaller
                    // blobs are scanned inline, and larger ones through a queued execution.
                    if (blobInfo.Size < 2 * 1024 * 1024)
                    {
                        var blobData = await DB.DockerBlobs_GetBlobFromIdAsync(dockerBlobId).ConfigureAwait(false);
                        using (var scanStream = await this.OpenBlobAsync(digest).ConfigureAwait(false))
                        {
                            await DockerBlobScanner.ScanBlobAsync(blobData, scanStream, this);
                        }
                    }
                    else
                    {
                        var executionId = DB.Executions_CreateExecution(
                            DateTime.UtcNow,
                            "O",
                            null,
                            $"Scan Docker Blob #{dockerBlobId}",
                            Persistence.SerializeToPersistedObjectXml(new ScanDockerBlobsExecution { DockerBlobId = dockerBlobId }),
                            null,
                            null,
                            null,
                            null,
                            null
                        ).Value;
                        this.LogDebug($"Created execution (id={executionId}) to scan uploaded blob (id={dockerBlobId}).");
                    }
                }
                catch (Exception ex)
                {
                    this.Log(MessageLevel.Warning, $"Error scanning blob {digest}", ex.ToString(), null, null, ex);
                }
            }

            return new DockerBlobs
            {
                Feed_Id = FeedIdOrNullIfUsingCommonBlobStorage,
                Blob_Digest = digest.ToString(),
                Blob_Size = blobInfo.Size.GetValueOrDefault(),
                Download_Count = 0,
                LastRequested_Date = null,
                MediaType_Name = mediaType,
                Cached_Indicator = true
            };
        }

        public Task SetTagAsync(int dockerImageId, string? tagName, string? comments, bool overwrite)
            => this.SetTagAsync(DB.Context.Default, dockerImageId, tagName, comments, overwrite);

        /// <summary>
        /// Points tagName at the given image. With overwrite, any existing tag of that name in the
        /// image's repository is deleted first. Comments are trimmed and stored as null when empty.
        /// Virtual tags are refreshed and a notification is sent afterwards.
        /// </summary>
        public async Task SetTagAsync(DB.Context db, int dockerImageId, string? tagName, string? comments, bool overwrite)
        {
            var image = await db.DockerImages_GetImageByIdAsync(dockerImageId).ConfigureAwait(false);

            if (overwrite)
                await db.DockerImages_DeleteTagAsync(image.Feed_Id, image.Repository_Name, tagName).ConfigureAwait(false);

            await db.DockerImages_CreateTagAsync(image.DockerImage_Id, tagName, AH.NullIf(comments?.Trim(), string.Empty)).ConfigureAwait(false);
            await this.EnsureVirtualTagsAsync(image.Repository_Name).ConfigureAwait(false);
            this.SendDockerNotifications(image.Image_Digest, image.Repository_Name, tagName, "PKGADD");
        }

        /// <summary>
        /// Runs the per-repository refresh once for each image row in the feed, so a repository is
        /// processed once for every image it holds.
        /// </summary>
        public async Task EnsureVirtualTagsAsync()
        {
            var images = await DB.DockerImages_GetImagesAsync(this.FeedId).ConfigureAwait(false);
            foreach (var image in images)
                await this.EnsureVirtualTagsAsync(image.Repository_Name).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads a config blob and parses it as JSON, returning null if parsing fails. An unknown
        /// blob makes OpenBlobAsync throw before the try block is reached.
        /// </summary>
        public async Task<ContainerConfigFile?> GetContainerConfigFileAsync(DockerDigest configBlobDigest)
        {
            using var stream = await this.OpenBlobAsync(configBlobDigest).ConfigureAwait(false);
            if (stream == null)
                return null;

            try
            {
                using var jsonReader = new JsonTextReader(new StreamReader(stream, PrivobexLib.UTF8Encoding));
                return new ContainerConfigFile(await JObject.LoadAsync(jsonReader).ConfigureAwait(false));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes blobs in one storage scope that no image of that scope references; a null feedId
        /// means the shared blob pool. Referenced digests are each image's config blob and the
        /// layers of its manifest. An image with an unreadable manifest is logged and skipped after
        /// its config blob is counted, so its layers are not counted as used. When the dry-run
        /// setting is on, blobs are only logged, not deleted.
        /// </summary>
        public static async Task GarbageCollectAsync(int? feedId, ILogSink log, Action<int?>? reportProgress = null)
        {
            reportProgress?.Invoke(0);
            var usedBlobs = new HashSet<DockerDigest>();

            // gather list of all digests needed by all images
            log.LogDebug("Gathering list of all rooted blobs...");
            foreach (var image in DB.Context.Default.DockerImages_GetImages(feedId))
            {
                if (image.ContainerConfigBlob_Id != null && image.ContainerConfigBlobDigest != null)
                    usedBlobs.Add(image.ContainerConfigBlobDigest);

                DockerManifest manifest;
                try
                {
                    manifest = new DockerManifest(image.ManifestJson_Bytes);
                }
                catch (Exception ex)
                {
                    log.LogError("Image " + image.Image_Digest + " has invalid manifest: " + ex.Message);
                    continue;
                }

                if (manifest.Layers != null)
                {
                    foreach (var layer in manifest.Layers)
                        usedBlobs.Add(layer.Digest);
                }
            }

            // queue up all unreferenced blobs
            log.LogDebug("Found total of " + usedBlobs.Count + " rooted blobs; finding unreferenced blobs...");
            // Only records whose feed id equals feedId are kept, so a null feedId considers only
            // blobs of the shared pool.
            var unreferencedBlobs = from b in await DB.DockerBlobs_GetBlobsAsync(feedId).ConfigureAwait(false)
                                    where b.Feed_Id == feedId
                                    select DockerDigest.Parse(b.Blob_Digest);
            unreferencedBlobs = unreferencedBlobs.Where(d => !usedBlobs.Contains(d)).ToList();
            log.LogDebug("Found " + unreferencedBlobs.Count() + " unreferenced blobs.");

            // A feed-scoped run uses that feed's blob file system; otherwise the shared blob
            // directory is used.
            using var feed = feedId != null ? GetDockerFeed(feedId.Value) : null;
            var fileSystem = feed?.BlobFileSystem ?? new DirectoryFileSystem(ProGetConfig.Storage.DockerBlobStorageLibrary);

            int i = 0;
            while (i < unreferencedBlobs.Count())
            {
                // Progress is the percentage of blobs started. With 4 blobs, the third one (i = 2)
                // reports 300 / 4 = 75.
                reportProgress?.Invoke(((i + 1) * 100) / unreferencedBlobs.Count());

                var digest = unreferencedBlobs.ElementAt(i);
                log.LogInformation("Deleting blob " + digest + "...");
                if (!ProGetConfig.Feeds.RetentionDryRun)
                {
                    // The database row is removed before the file.
                    await DB.DockerBlobs_DeleteBlobAsync(feedId, digest.ToString());
                    await fileSystem.DeleteDockerBlobAsync(digest);
                }

                i++;
            }
        }

        /// <summary>
        /// Connectors attached to this feed are created as Docker connectors.
        /// </summary>
        internal override Connector GetFeedConnector(Data.Tables.Connectors c) => new DockerConnector(c);

        /// <summary>
        /// Deletes the uploads, manifests, and blobs stored in this feed's file system.
        /// </summary>
        internal override async Task PurgeFeedAsync(CancellationToken cancellationToken)
        {
            this.LogDebug("Fetching list of uploads...");
            int uploads = 0;
            // Cancellation is checked only in this loop; the image and blob loops below run to
            // completion once started.
            foreach (var upload in DB.Context.Default.DockerBlobs_GetUploads(this.FeedId))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    this.LogDebug("Deleting upload " + upload.Upload_Id + "...");
                    await this.FileSystem.DeleteFileAsync("uploads/" + upload.Upload_Id, cancellationToken);
                    uploads++;
                }
                catch (Exception ex)
                {
                    this.LogError("Unable to delete upload " + upload.Upload_Id + ": " + ex.Message);
                }
            }
            this.LogInformation($"Deleted {uploads} uploads.");


            this.LogDebug("Fetching list of images...");
            int images = 0;
            // All three loops delete files only and leave database rows in place. Each failure is
            // logged without stopping its loop.
            foreach (var image in DB.Context.Default.DockerImages_GetImages(this.FeedId))
            {
                try
                {
                    this.LogDebug($"Deleting image {image.Repository_Name}@{image.Image_Digest}...");
                    await this.FileSystem.DeleteDockerManifestAsync(DockerDigest.Parse(image.Image_Digest));
                    images++;
                }
                catch (Exception ex)
                {
                    this.LogError($"Unable to delete image {image.Repository_Name}@{image.Image_Digest}: {ex.Message}");
                }
            }

            this.LogDebug($"Deleted {images} images.");

            this.LogDebug($"Fetching list of blobs...");
            int blobs = 0;
            // Blobs are listed by this feed's id and deleted from the feed's FileSystem, whatever
            // the shared-storage setting.
            foreach (var blob in DB.Context.Default.DockerBlobs_GetBlobs(this.FeedId))
            {
                try
                {
                    this.LogDebug("Deleting blob " + blob.Blob_Digest + "...");
                    await this.FileSystem.DeleteDockerBlobAsync(DockerDigest.Parse(blob.Blob_Digest));
                    blobs++;
                }
                catch (Exception ex)
                {
                    this.LogError("Unable to delete blob " + blob.Blob_Digest + ": " + ex.Message);
                }
            }

            this.LogDebug($"Deleted {blobs} blobs.");
        }

        /// <summary>
        /// Stores denormalized layer and config data for an image. A manifest with sub-images gets
        /// empty layer lists and no config. Otherwise layer digests and media types are joined with
        /// commas in the same order, both skipping layers without a digest, so the n-th media type
        /// belongs to the n-th digest. A layer without a media type keeps its place as an empty
        /// entry.
        /// </summary>
        internal Task WriteExtendedImageData(DB.Context db, int imageId, DockerManifest manifest)
        {
            if (manifest.SubImages != null)
            {
                return db.DockerImages_SetDataAsync(imageId, string.Empty, string.Empty, this.UseCommonBlobStorage, null, null, "L");
            }
            else
            {
                IEnumerable<string> layerDigests = manifest.Layers?.Where(l => l.Digest != null).Select(l => l.Digest.ToString()) ?? [];
                IEnumerable<string> layerMediaTypeNames = manifest.Layers?.Where(l => l.Digest != null).Select(l => l.MediaType ?? string.Empty) ?? [];
                var configDigest = manifest.Config?.Digest?.ToString();
                var configMediaTypeName = manifest.Config?.MediaType;

                return db.DockerImages_SetDataAsync(
                    imageId,
                    string.Join(',', layerDigests),
                    string.Join(',', layerMediaTypeNames),
                    this.UseCommonBlobStorage,
                    configDigest,
                    configMediaTypeName,
                    "I"
                );
            }
        }
        /// <summary>
        /// Both paths follow "&lt;kind&gt;/&lt;algorithm&gt;/&lt;hash string&gt;". The blob layout
        /// is also built inline in VerifyAndInstallBlobUpload and CacheBlobAsync, so all of these
        /// must change together.
        /// </summary>
        private static string GetManifestPath(DockerDigest digest) => "manifests/" + digest.Algorithm + "/" + digest.ToHashString(1000);
        private static string GetBlobPath(DockerDigest digest) => "blobs/" + digest.Algorithm + "/" + digest.ToHashString(1000);

        /// <summary>
        /// Starts a download for every layer that has no blob record for this feed id, then waits
        /// for all of them; the downloads run concurrently. A manifest without layers is skipped.
        /// </summary>
        private async Task CacheManifestLayersAsync(int connectorId, string repositoryName, DockerManifest manifest)
        {
            if (manifest.Layers == null)
                return;

            var repository = DockerRepositoryName.Parse(repositoryName);
            var tasks = new List<Task>();
            foreach (var layer in manifest.Layers)
            {
                var blobs = await Privobex.ProGet.Data.DB.DockerBlobs_GetBlobsAsync(this.FeedId, layer.Digest.ToString()).ConfigureAwait(false);
                if (!blobs.Any())
                    tasks.Add(this.CacheManifestLayerAsync(connectorId, repository, layer));
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Foreign layers are not downloaded. For each other layer a connector is rebuilt from its
        /// id and the blob is streamed through CacheBlobAsync. Any exception, including a digest
        /// mismatch, is logged, so one failing layer does not fault Task.WhenAll for the others.
        /// </summary>
        private async Task CacheManifestLayerAsync(int connectorId, DockerRepositoryName repositoryName, DockerLayer layer)
        {
            if (layer.MediaType == "application/vnd.docker.image.rootfs.foreign.diff.tar.gzip")
                return;

            try
            {
                var conData = await DB.Connectors_GetConnectorAsync(connectorId).ConfigureAwait(false);
                var connector = new DockerConnector(conData);
                using var blobStream = await connector.GetBlobAsync(repositoryName, layer.Digest).ConfigureAwait(false);
                await this.CacheBlobAsync(layer.Digest, blobStream, layer.MediaType).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this.LogError($"Feed {this.FeedId} failed to cache layer from {repositoryName}.", ex);
            }
        }

        /// <summary>
        /// Shared storage is a directory at the configured Docker blob storage path. Otherwise
        /// blobs live in the feed's own file system, next to its manifests.
        /// </summary>
        private FileSystem GetBlobStorageFileSystem() => this.UseCommonBlobStorage ? new DirectoryFileSystem(ProGetConfig.Storage.DockerBlobStorageLibrary) : this.FileSystem;

        /// <summary>
        /// Opens a blob by digest without knowing its feed; the blob record returned for the digest
        /// decides where to look. A record with a feed id is opened through that feed, which throws
        /// if the file is missing. A record without one is opened from the shared blob directory,
        /// and that result may be null. Returns null when no record exists.
        /// </summary>
        public static async Task<Stream?> OpenBlobGlobalAsync(DockerDigest digest)
        {
            var data = await DB.DockerBlobs_GetBlobAsync(digest.ToString()).ConfigureAwait(false);
            if (data == null)
                return null;

            if (data.Feed_Id != null)
            {
                var feed = GetDockerFeed(data.Feed_Id.GetValueOrDefault());
                var stream = await feed!.OpenBlobAsync(digest).ConfigureAwait(false);

                return stream;
            }
            else
            {
                var fileSystem = new DirectoryFileSystem(ProGetConfig.Storage.DockerBlobStorageLibrary);
                var stream = await fileSystem.OpenDockerBlobAsync(digest).ConfigureAwait(false);
                return stream;
            }
        }

        /// <summary>
        /// Keeps a repository's generated version tags in step with its strict semantic-version
        /// tags, and does nothing unless strict versioning is on. Each stable version needs a
        /// virtual tag for its major version and one for its major.minor, plus Latest and
        /// LatestUnstable unless latest generation is disabled. For example, tags 1.2.3 and
        /// 2.0.0-rc1 need Latest, LatestUnstable, 1 and 1.2, and the prerelease adds nothing.
        /// Virtual tags no longer needed are deleted, needed ones point at the highest matching
        /// version, and the canonical tag is updated.
        /// </summary>
        private async Task EnsureVirtualTagsAsync(string? repositoryName)
        {
            if (!this.EnableStrictVersioning)
                return;

            var tags = await DB.DockerImages_GetTagsAsync(this.FeedId, repositoryName).ConfigureAwait(false);
            var semVerTags = new SortedList<SemanticVersion2, DockerRepositoryTags_Extended>();
            var existingVirtualTags = new SortedList<DockerVirtualTag, DockerRepositoryTags_Extended>();
            SortedSet<DockerVirtualTag> virtualTagsNeeded = [];

            foreach (var tag in tags)
            {
                // Tags are parsed in strict mode. Only strict tags carry a version; every other
                // tag is checked for being a virtual tag.
                var dockerTag = DockerTag.Create(tag.Tag_Name, true);

                if (dockerTag.IsStrict)
                {
                    // Keyed by version, so when two tags share a version only the later one is
                    // kept.
                    semVerTags[dockerTag.Version!] = tag;

                    if (dockerTag.Version?.Prerelease == null)
                    {
                        if (!this.DisableLatestTagGeneration)
                        {
                            virtualTagsNeeded.Add(DockerVirtualTag.Latest);
                            virtualTagsNeeded.Add(DockerVirtualTag.LatestUnstable);
                        }

                        virtualTagsNeeded.Add(new DockerVirtualTag(dockerTag.Version!.Major));
                        virtualTagsNeeded.Add(new DockerVirtualTag(dockerTag.Version.Major, dockerTag.Version.Minor));
                    }
                }
                else if (DockerVirtualTag.TryParse(dockerTag.Name, out var vTag))
                {
                    existingVirtualTags[vTag] = tag;
                }
            }

            // Set when a removed virtual tag was referenced by Helm chart images, so chart
            // metadata is flagged for a rebuild once, after the loop.
            bool removedHelmBasedTags = false;

            foreach (var evt in existingVirtualTags)
            {
                if (!virtualTagsNeeded.Contains(evt.Key))
                {
                    // Helm chart links to the tag are removed before the tag itself.
                    var foundHelmten = await DB.HelmChartDockerImages_GetImagesByTagAsync(this.FeedId, repositoryName, evt.Value.Tag_Name).ConfigureAwait(false);
                    if (foundHelmten.Count > 0)
                    {
                        foreach (var f in foundHelmten)
                        {
                            await DB.HelmChartDockerImages_DeleteImageAsync(f.HelmChartDockerImages_Id).ConfigureAwait(false);
                        }
                        removedHelmBasedTags = true;
                    }

                    await DB.DockerImages_DeleteTagAsync(this.FeedId, repositoryName, evt.Value.Tag_Name).ConfigureAwait(false);
                }
            }

            if (removedHelmBasedTags)
                ProGetConfig.Feeds.TriggerHelmChartMetadataRebuild = true;

            foreach (var vTag in virtualTagsNeeded)
            {
                // Of the strict versions this virtual tag matches, the highest wins. The tag is
                // written only when it is missing or points at a different digest (compared
                // ignoring case), so unchanged tags send no notification.
                var latestVer = semVerTags.Where(t => vTag.MatchesVersion(t.Key)).Aggregate((t1, t2) => t1.Key >= t2.Key ? t1 : t2).Value;

                if (!existingVirtualTags.TryGetValue(vTag, out var et) || !et.Image_Digest!.Equals(latestVer.Image_Digest, StringComparison.OrdinalIgnoreCase))
                {
                    await DB.DockerImages_SetTagAsync(latestVer.DockerRepository_Id, latestVer.DockerImage_Id, vTag.ToString(), null, null).ConfigureAwait(false);
                    this.SendDockerNotifications(latestVer.Image_Digest!, latestVer.Repository_Name, vTag.ToString(), "PKGADD");
                }
            }

            if (!this.DisableLatestTagGeneration)
            {
                // Used only to check that a stable version exists. The canonical tag is then set
                // to the highest version matching the Latest virtual tag.
                var newestVersion = semVerTags.Keys.Where(t => t.Prerelease == null).OrderByDescending(k => k).FirstOrDefault();
                if (newestVersion != null)
                {
                    // set the canonical tag to the newest tag matching the latest virtual tag
                    var latestTag = semVerTags.Where(t => DockerVirtualTag.Latest.MatchesVersion(t.Key)).Aggregate((t1, t2) => t1.Key >= t2.Key ? t1 : t2).Value;
                    await DB.DockerImages_SetCanonicalTagAsync(latestTag.DockerImage_Id, latestTag.Tag_Name).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Writes a delete record for replication, but only when the feed has an active replication
        /// configuration. Group, name, version and file type are lowercased and UTF-8 encoded, and
        /// a null group is stored as empty bytes. The version arrives as an object and is turned
        /// into text with ToString.
        /// </summary>
        private async Task RecordPackageDeleteAsync(DB.Context db, string? group, string name, object version, string fileType)
        {
            if (!this.HasActiveReplicationConfiguration)
                return;

            await db.Packages_RecordPackageDeleteAsync(this.FeedId, PrivobexLib.UTF8Encoding.GetBytes(group?.ToLowerInvariant() ?? string.Empty), PrivobexLib.UTF8Encoding.GetBytes(name.ToLowerInvariant()), PrivobexLib.UTF8Encoding.GetBytes(version.ToString()!.ToLowerInvariant()), PrivobexLib.UTF8Encoding.GetBytes(fileType?.ToLowerInvariant() ?? string.Empty), DateTime.UtcNow).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies source to destination in buffers while feeding the same bytes into a SHA-256 that
        /// resumes from state. It returns the new serialized state so hashing can continue across
        /// requests. It returns null when the first read gets no bytes, and callers then keep their
        /// previous state.
        /// </summary>
        private static async Task<byte[]?> CalculatePartialSHA256AndCopyAsync(Stream source, Stream destination, byte[]? state, Action<int>? reportProgress = null)
        {
            using var hash = new SerializableSHA256();
            hash.Initialize(state);

            // 81920 bytes is 80 KB. The pool may hand out a larger array, and reads fill whatever
            // size it returns. The array is given back to the pool in finally on every path.
            var buffer = ArrayPool<byte>.Shared.Rent(81920); // 80 KB of buffer size for the hash.

            try
            {
                int bytesRead = await source.ReadAsync(buffer).ConfigureAwait(false);
                if (bytesRead == 0)
                    return null; // Stream was empty; hash state should remain null

                while (bytesRead > 0)
                {
                    // The write is started before hashing and awaited afterwards, so the two
                    // overlap. The buffer is refilled only after the write completes, so bytes are
                    // never overwritten while still being written.
                    var writeTask = destination.WriteAsync(buffer.AsMemory(0, bytesRead));
                    hash.TransformBlock(buffer, 0, bytesRead, null, 0);
                    await writeTask.ConfigureAwait(false);
                    reportProgress?.Invoke(bytesRead);

                    bytesRead = await source.ReadAsync(buffer).ConfigureAwait(false);
                }

                return hash.GetState();
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        /// <summary>
        /// Restores the saved hash state, finalizes it with an empty final block, and wraps the
        /// 32-byte result as a sha256 digest.
        /// </summary>
        private static DockerDigest CompleteSHACalculation(byte[] state)
        {
            using var hash = new SerializableSHA256();
            hash.Initialize(state);
            hash.TransformFinalBlock([], 0, 0);
            return new DockerDigest("sha256", hash.Hash!);
        }

        /// <summary>
        /// Yields retention candidates, one item per tag, skipping tags referenced by a Helm chart.
        /// An untagged image is offered as an image item only when the rule deletes prerelease
        /// versions and no manifest in the same repository lists it as a sub-image.
        /// </summary>
        async IAsyncEnumerable<DockerRetentionItem> IRetentionFeed<DockerRetentionItem>.EnumerateItemsAsync(FeedRetentionRuleConfiguration rule, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var images = await DB.DockerImages_GetRetentionDataImagesAsync(this.FeedId).ConfigureAwait(false);

            var tags = await DB.DockerImages_GetRetentionDataTagsAsync(this.FeedId).ConfigureAwait(false);
            // Holds repository id and digest for every sub-image listed by any manifest, so
            // sub-images are never offered as untagged images on their own.
            var usedTags = new HashSet<(int RepositoryId, DockerDigest Digest)>();
            foreach (var i in images)
            {
                var manifest = new DockerManifest(i.ManifestJson_Bytes);
                if (manifest.SubImages != null)
                {
                    foreach (var subImage in manifest.SubImages)
                        usedTags.Add((i.DockerRepository_Id, subImage.Digest));
                }
            }

            // Tags grouped by image id; an image with no tags gets an empty group.
            var tagsByImage = tags.ToLookup(t => t.DockerImage_Id);

            bool deletePrerelease = rule.DeletePrereleaseVersions;

            foreach (var image in images)
            {
                bool anyTags = false;
                bool referencedByHelmChart = false;

                foreach (var tag in tagsByImage[image.DockerImage_Id])
                {
                    anyTags = true;
                    referencedByHelmChart |= tag.ReferencedByHelmChart_Indicator;
                    if (tag.ReferencedByHelmChart_Indicator)
                        continue;

                    yield return new DockerRetentionItem(image, tag, this.FeedConfig.EnableStrictVersioning);
                }

                if (deletePrerelease && !referencedByHelmChart && !anyTags && !usedTags.Contains((image.DockerRepository_Id, DockerDigest.Parse(image.Image_Digest))))
                {
                    yield return new DockerRetentionItem(image);
                }
            }
        }
        /// <summary>
        /// A tag item deletes only the tag; an item without a tag deletes the whole image.
        /// </summary>
        async Task IRetentionFeed<DockerRetentionItem>.DeleteItemAsync(DockerRetentionItem item, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrEmpty(item.Tag))
                await this.DeleteTagAsync(item.Name, item.Tag!);
            else
                await this.DeleteImageAsync(item.Name, DockerDigest.Parse(item.ImageDigest!));
        }

        /// <summary>
        /// Sums the recorded image sizes, counting an image without a size as 0.
        /// </summary>
        async ValueTask<long> IRetentionFeed.GetFeedSizeAsync(CancellationToken cancellationToken)
        {
            var images = await DB.DockerImages_GetRetentionDataImagesAsync(this.FeedId);
            return images.Sum(i => i.Image_Size ?? 0);
        }

        /// <summary>
        /// Retention treats repository names without regard to case.
        /// </summary>
        bool IRetentionFeed.HasCaseSensitivePackageNames => false;

        /// <summary>
        /// Sends a notification without waiting for it, so errors from the discarded dispatch task
        /// are not observed here. The user name comes from the current user context, replaced by a
        /// non-empty "dbctx-override" item of the current HTTP context when one exists.
        /// </summary>
        private void SendDockerNotifications(string digest, string repository, string? tag, string eventName)
        {
            var userName = Privobex.Security.UserContext.Current?.UserInfo?.Name;
            if (AhHttpContext.Current != null)
            {
                var dbCtxOverride = AhHttpContext.Current.Items["dbctx-override"]?.ToString();
                if (!string.IsNullOrEmpty(dbCtxOverride))
                    userName = dbCtxOverride;
            }

            _ = NotifierMan.DispatchNotificationsAsync(new DockerEventActivity(this.FeedId, eventName, digest, repository, tag, userName));
        }

        /// <summary>
        /// Blob garbage collection runs after retention only for feeds with their own blob storage.
        /// Blobs in the shared pool can belong to other feeds and are left alone here.
        /// </summary>
        Task IRetentionFeed.AfterRetentionCleanupAsync(CancellationToken cancellationToken)
        {
            if (!this.UseCommonBlobStorage)
                return GarbageCollectAsync(this.FeedId, this);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Carries a Docker event to the notifier as both an event activity and a package activity.
        /// Event details are always empty, and GetProperty exposes only Digest, Repository and Tag,
        /// returning null for any other name.
        /// </summary>
        private sealed class DockerEventActivity(int feedId, string eventCode, string digest, string repository, string? tag, string? userName) : IPackageActivity, IEventActivity
        {
            string? IEventActivity.UserName { get; } = userName;
            string? IEventActivity.EventCode { get; } = eventCode;
            IReadOnlyDictionary<string, string?> IEventActivity.EventDetails { get; } = ImmutableDictionary<string, string?>.Empty;
            FeedId? IActivity.FeedId { get; } = feedId;
            IPackageMetadata IPackageActivity.PackageMetadata { get; } = new DockerImagePackageShim(repository, tag, digest);
            object? IPackageActivity.GetProperty(string propName) => propName switch
            {
                "Digest" => digest,
                "Repository" => repository,
                "Tag" => tag,
                _ => null
            };

            /// <summary>
            /// Minimal package metadata for notifications. The name is the repository, the version
            /// is the tag parsed as a semantic version, and the description holds the digest as
            /// plain text; every other member is empty, null or a fixed default.
            /// </summary>
            private sealed class DockerImagePackageShim : IPackageMetadata
            {
                private readonly string repository;
                private readonly string? tag;
                private readonly string digest;
                public DockerImagePackageShim(string repository, string? tag, string digest)
                {
                    this.repository = repository;
                    this.tag = tag;
                    this.digest = digest;
                }

                PackageVersionId IPackageMetadata.PUrl => new(new PackageNameId(FeedType.Docker, this.repository), this.tag!);
                string IPackageMetadata.Name => this.repository;
                PackageVersion IPackageMetadata.Version => PackageVersion<SemanticVersion2>.Parse(this.tag!);
                bool? IPackageMetadata.AllowOverride => null;
                bool IPackageMetadata.Deprecated => false;
                string? IPackageMetadata.DeprecationReason => null;
                FormattedText IPackageMetadata.Description => new(this.digest, TextFormat.Text);
                long? IPackageMetadata.Downloads => null;
                long? IPackageMetadata.Size => null;
                FeedPackageState IPackageMetadata.PackageState => FeedPackageState.Local;
                PackageLicenseDeclaration IPackageMetadata.LicenseDeclaration { get; } = new PackageLicenseDeclaration.None();
                bool IPackageMetadata.Listed => true;
                string? IPackageMetadata.OriginUrl => null;
                DateTime? IPackageMetadata.Published => null;
                string? IPackageMetadata.PublishedBy => null;
                byte[]? IPackageMetadata.MD5 => null;
                byte[]? IPackageMetadata.SHA1 => null;
                byte[]? IPackageMetadata.SHA256 => null;
                byte[]? IPackageMetadata.SHA512 => null;
                IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups => [];
                IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties => [];
                IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => [];
                string? IPackageMetadata.FileName => null;
                string? IPackageMetadata.DownloadUrl => null;
                string? IPackageMetadata.Summary => null;
                string? IPackageMetadata.IconUrl => null;
                /// <summary>
                /// Reports no extra property for any name.
                /// </summary>
                bool IPackageMetadata.TryGetProperty(string name, out object? value)
                {
                    value = null;
                    return false;
                }
                IFeedPackageVersionTable? IPackageMetadata.LocalPackageInfo => null;
            }
        }
        
        /// <summary>
        /// Scans every image manifest of the feed for layers whose blob file is missing or, when
        /// hashing applies, whose content no longer hashes to the layer digest. Each list holds at
        /// most 50 distinct images, keyed by image digest. Unreadable manifests are logged and
        /// skipped, and layers with URLs are external and not checked.
        /// </summary>
        async Task<FeedHealthInfo> IReindexFeed.CheckHealthAsync(ILogSink context, CancellationToken cancellationToken)
        {
            var fs = this.BlobFileSystem;

            var imagesWithMissingLayers = new Dictionary<DockerDigest, DockerImages_Extended>();
            var imagesWithIncorrectLayers = new Dictionary<DockerDigest, DockerImages_Extended>();

            // Hashes are checked only with shared storage or when the feed's raw file system is a
            // local directory.
            bool hashCheck = this.UseCommonBlobStorage || this.RawFileSystem is DirectoryFileSystem;
            var validatedBlobs = new HashSet<string>();
            foreach (var image in DB.DockerImages_GetImages(this.FeedId))
            {
                DockerManifest manifest;
                try
                {
                    manifest = new DockerManifest(image.ManifestJson_Bytes);
                }
                catch (Exception ex)
                {
                    this.LogError("Error processing image: " + ex.Message);
                    continue;
                }

                if (manifest.Layers == null || manifest.Layers.Count == 0)
                    continue;

                foreach (DockerLayer layer in manifest.Layers)
                {
                    if (layer.Digest == null || layer.Urls.Count > 0)
                        continue;

                    var blobPath = GetBlobPath(layer.Digest);
                    bool exists = await fs.FileExistsAsync(blobPath, cancellationToken);
                    if (!exists)
                    {
                        // Count < 50 caps the list, and TryAdd ignores an image already listed
                        // because of another layer.
                        if (imagesWithMissingLayers.Count < 50)
                            imagesWithMissingLayers.TryAdd(image.ImageDigest, image);
                        continue;
                    }

                    // A file that exists but opens as null is treated as missing.
                    await using var blobStream = await fs.OpenReadAsync(blobPath, FileAccessHints.Sequential, cancellationToken);
                    if (blobStream == null)
                    {
                        if (imagesWithMissingLayers.Count < 50)
                            imagesWithMissingLayers.TryAdd(image.ImageDigest, image);
                        continue;
                    }

                    // Each blob path is hashed at most once per run, so a layer shared by several
                    // images is hashed only when it is first met.
                    if (hashCheck && validatedBlobs.Add(blobPath))
                    {
                        await using var bufferStream = new BufferedStream(blobStream, 81920);
                        byte[] calculatedHash = await SHA256.HashDataAsync(bufferStream, cancellationToken);
                        if (layer.Digest != new DockerDigest("sha256", calculatedHash))
                        {
                            if (imagesWithIncorrectLayers.Count < 50)
                                imagesWithIncorrectLayers.TryAdd(image.ImageDigest, image);
                            continue; // continue with next layer
                        }
                    }
                }
            }

            return new FeedHealthInfo
            {
                ImagesWithMissingLayers = GetImageNames(imagesWithMissingLayers.Values),
                ImagesWithIncorrectLayers = GetImageNames(imagesWithIncorrectLayers.Values)
            };
        }

        /// <summary>
        /// Labels an image as repository:canonical-tag when it has a canonical tag, and by its
        /// digest otherwise. Returns null instead of an empty array.
        /// </summary>
        internal static string[]? GetImageNames(IEnumerable<DockerImages_Extended> images)
        {
            var names = images.Select(i => i.Canonical_Tag_Name != null ? i.Repository_Name + ":" + i.Canonical_Tag_Name : i.Image_Digest).ToArray();
            if (names.Length == 0)
                return null;

            return names;
        }

        /// <summary>
        /// Rebuilds stored data for every image. It rewrites the extended layer data from the
        /// manifest, recreates a missing manifest file from the bytes in the database, and checks
        /// each layer blob for existence and content. Images with missing or corrupt layers are
        /// collected and, depending on the context's delete flags, deleted through DeleteImageAsync
        /// after the scan.
        /// </summary>
        async Task IReindexFeed.ReindexFeedAsync(IReindexFeedExecutionContext context, CancellationToken cancellationToken)
        {
            var images = DB.DockerImages_GetImages(this.FeedId);
            var fs = this.BlobFileSystem;
            // dictionary to verify if a layer/blob exists on the filesystem
            var verifiedLayers = new Dictionary<DockerDigest, bool>();
            // set of layers that are corrupted (i.e. contents no longer calculate to their digest)
            var corruptLayers = new HashSet<DockerDigest>();
            // set of images to be deleted because of missing or corrupt layers (images with the same layer will be queued only once)
            var imagesToDelete = new HashSet<(string RepositoryName, DockerDigest Digest)>();

            foreach (var image in images)
            {
                this.LogDebug($"Inspecting image {image.Image_Digest} (from {image.Repository_Name})...");

                DockerManifest manifest;
                try
                {
                    manifest = new DockerManifest(image.ManifestJson_Bytes!);
                    // If the manifest cannot be parsed or its data cannot be written, the image is
                    // logged and skipped entirely, including its file and layer checks.
                    await this.WriteExtendedImageData(DB.Context.Default, image.DockerImage_Id, manifest).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    this.LogError("Error processing image: " + ex.Message);
                    continue;
                }

                var manifestFileName = GetManifestPath(image.ImageDigest);
                // Manifest files are checked on the feed's FileSystem, while layer blobs are
                // checked on the blob file system.
                var manifestExists = await this.FileSystem.FileExistsAsync(manifestFileName, cancellationToken).ConfigureAwait(false);
                if (!manifestExists)
                {
                    this.LogWarning($"Manifest file missing for {image.ImageDigest} ({image.Repository_Name}:{image.Canonical_Tag_Name}); attempting to recreate...");
                    try
                    {
                        using var stream = await this.FileSystem.CreateDockerManifestAsync(image.ImageDigest).ConfigureAwait(false);
                        await stream.WriteAsync(image.ManifestJson_Bytes!, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        this.LogError("Unable to recreate manifest file at " + manifestFileName + ": " + ex.Message);
                    }
                }

                if (manifest.Layers == null || manifest.Layers.Count == 0)
                    continue;

                foreach (DockerLayer layer in manifest.Layers)
                {
                    if (layer.Digest == null || layer.Urls.Count > 0)
                        continue; // external layer defined by urls

                    bool checkLayerHash = false;
                    // Existence is looked up once per digest. checkLayerHash is true only the
                    // first time an existing layer is met, so each blob is hashed at most once,
                    // and later images that share it learn its state through corruptLayers.
                    if (!verifiedLayers.TryGetValue(layer.Digest, out var exists))
                        checkLayerHash = verifiedLayers[layer.Digest] = exists = await fs.FileExistsAsync(GetBlobPath(layer.Digest), cancellationToken).ConfigureAwait(false);

                    if (exists)
                    {
                        this.LogDebug($"Layer {layer.Digest} exists.");

                        // layer exists, but may or may not be corrupt
                        if (corruptLayers.Contains(layer.Digest))
                        {
                            this.LogWarning($"Layer {layer.Digest} is corrupt.");
                            if (context.DeleteCorrupt)
                                imagesToDelete.Add((image.Repository_Name, image.ImageDigest));
                        }
                        else if (checkLayerHash)
                        {
                            // Hashing here runs for every storage type, unlike in
                            // CheckHealthAsync.
                            var blobStream = await fs.OpenReadAsync(GetBlobPath(layer.Digest), FileAccessHints.Sequential, cancellationToken).ConfigureAwait(false);
                            using var bufferStream = new BufferedStream(blobStream, 81920);
                            byte[] calculatedHash = await SHA256.HashDataAsync(bufferStream, cancellationToken);
                            var calculatedDigest = new DockerDigest("sha256", calculatedHash);
                            if (calculatedDigest != layer.Digest)
                            {
                                this.LogWarning($"Layer {layer.Digest} is corrupt: computed digest = {calculatedDigest}");
                                corruptLayers.Add(layer.Digest);
                                if (context.DeleteCorrupt)
                                    imagesToDelete.Add((image.Repository_Name, image.ImageDigest));
                            }
                        }
                    }
                    else
                    {
                        this.LogWarning($"Layer {layer.Digest} is missing.");
                        if (context.DeleteMissing)
                            imagesToDelete.Add((image.Repository_Name, image.ImageDigest));
                    }
                }
            }

            // Deletions happen only after the whole scan, and the set holds each image once even
            // when several of its layers are bad.
            if ((context.DeleteMissing || context.DeleteCorrupt) && imagesToDelete.Count > 0)
            {
                this.LogDebug($"Deleting {imagesToDelete.Count} images with missing or corrupted layers...");
                foreach (var (repository, digest) in imagesToDelete)
                {
                    this.LogInformation($"Deleting image {digest} because it has missing or corrupted layers...");
                    await this.DeleteImageAsync(repository, digest);
                }
            }
        }
    }
}

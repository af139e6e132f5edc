/*
 * Mirrors a Docker image into a feed. It tries each of the feed's connectors in turn for the
 * manifest of a repository and a tag or digest. It then pulls the config blob and each
 * digest-bearing layer blob that the feed lacks, recurses into sub-image manifests, and finally
 * stores the manifest under that tag or digest. The first connector that returns a manifest is the
 * one used for all of that manifest's blobs, and a connector that throws counts as not having it.
 * Blob uploads add to two counters, updated and read with Interlocked, which GetProgress turns
 * into a percentage.
 */
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Feeds.Docker;
using Privobex.Serialization;

namespace Privobex.ProGet.Executions
{
    public sealed class PullDockerImageExecution : ManualExecution
    {
        /// <summary>
        /// Sum of the sizes added once per pulled manifest, including recursive sub-image
        /// manifests, so it can grow while the pull is already under way.
        /// </summary>
        private long totalBytes;
        /// <summary>
        /// Bytes reported by upload callbacks. Blobs that already exist in the feed add nothing
        /// here.
        /// </summary>
        private long bytesReceived;

        [Persistent]
        public int FeedId { get; set; }
        [Persistent]
        public string Repository { get; set; }
        [Persistent]
        public string Tag { get; set; }

        public override ActiveExecutionStatus GetProgress()
        {
            long total = Interlocked.Read(ref this.totalBytes);
            long received = Interlocked.Read(ref this.bytesReceived);

            // A zero total means no sizes have been added yet, so no percentage is reported and
            // the division below is never by zero.
            if (total == 0)
                return null;

            // For example, 30 received of 120 total gives 25. The clamp bounds the result to
            // 0..100 whatever the two counters hold.
            int percentage = (int)Math.Clamp(received * 100 / total, 0, 100);
            return new ActiveExecutionStatus("Pulling image...", percentage);
        }

        public override async Task ExecuteAsync(IManualExecutionContext context)
        {
            // The feed is disposed when the method ends. A failed lookup fails the whole
            // execution.
            using var feed = DockerFeed.GetDockerFeed(this.FeedId) ?? throw new ExecutionFailureException($"Feed (id={this.FeedId}) not found.");

            var repositoryName = DockerRepositoryName.Parse(this.Repository);
            await this.PullManifestAsync(feed, repositoryName, this.Tag, context.Log, context.CancellationToken);
        }

        private async Task PullManifestAsync(DockerFeed feed, DockerRepositoryName repositoryName, string tagOrDigest, ILogSink log, CancellationToken cancellationToken)
        {
            LogSink.LogInformation(log, $"Pulling manifest {repositoryName}:{tagOrDigest}...");

            // Connectors are tried in order, and the method returns as soon as one yields a
            // manifest, so later connectors are not consulted.
            foreach (var connector in feed.Connectors)
            {
                var manifest = await FetchManifestAsync();

                // Any exception from a connector is swallowed and turned into null, so the loop
                // simply moves on to the next connector.
                async Task<DockerManifest> FetchManifestAsync()
                {
                    try
                    {
                        return await connector.GetManifestAsync(repositoryName, tagOrDigest);
                    }
                    catch
                    {
                        return null;
                    }
                }

                if (manifest != null)
                {
                    // Missing sizes count as 0. For example, config Size 500 plus layers of 1000
                    // and null gives 1500.
                    long size = 0;

                    if (manifest.Config != null)
                    {
                        size += manifest.Config.Size ?? 0;
                        await this.PullBlobAsync(feed, connector, repositoryName, manifest.Config.Digest, log, cancellationToken);
                    }

                    if (manifest.Layers != null)
                    {
                        foreach (var layer in manifest.Layers)
                        {
                            if (layer.Digest != null)
                                size += layer.Size ?? 0;
                        }

                        // The total is published before any layer download starts, so progress has
                        // its denominator during the pulls.
                        Interlocked.Add(ref this.totalBytes, size);

                        // Layers without a digest are skipped here as in the sizing loop, so the
                        // sizes counted match the blobs pulled.
                        foreach (var layer in manifest.Layers)
                        {
                            if (layer.Digest != null)
                                await this.PullBlobAsync(feed, connector, repositoryName, layer.Digest, log, cancellationToken);
                        }
                    }

                    if (manifest.SubImages != null)
                    {
                        foreach (var subImage in manifest.SubImages)
                        {
                            // Each sub-image is pulled by its digest string through the same
                            // connector search, and its manifest is stored before the parent's.
                            await this.PullManifestAsync(feed, repositoryName, subImage.Digest.ToString(), log, cancellationToken);
                        }
                    }

                    // The parent manifest is written last, after its blobs and child manifests
                    // have been handled.
                    await feed.CreateManifestAsync(manifest, repositoryName.ToString(), tagOrDigest, true).ConfigureAwait(false);
                    return;
                }
            }

            // Only logged, not thrown: when a sub-image manifest is missing, the recursive call
            // returns normally and the parent pull continues.
            LogSink.LogError(log, $"Manifest {repositoryName}:{tagOrDigest} was not found.");
        }

        private async Task PullBlobAsync(DockerFeed feed, DockerConnector connector, DockerRepositoryName repositoryName, DockerDigest digest, ILogSink log, CancellationToken cancellationToken)
        {
            // Blobs already in the feed are skipped without downloading.
            if (await feed.HasBlobAsync(digest).ConfigureAwait(false))
            {
                LogSink.LogInformation(log, $"Layer {digest.ToHashString(12)} already exists.");
                return;
            }

            // Cancellation is checked only here, before a download starts, not while a blob
            // streams.
            cancellationToken.ThrowIfCancellationRequested();

            LogSink.LogInformation(log, $"Pulling layer {digest.ToHashString(12)}...");
            var blobInfo = await connector.GetBlobAndMediaTypeAsync(repositoryName, digest);

            if (blobInfo == null)
            {
                // Once a manifest has been found, a missing blob fails the execution rather than
                // falling back to another connector.
                throw new ExecutionFailureException($"Blob {digest.ToHashString(12)} not found.");
            }

            var (stream, contentType) = blobInfo.Value;

            try
            {
                LogSink.LogDebug(log, $"Size: {stream.Length} bytes");

                // Each count the upload reports is added to the shared received counter. The
                // finished upload is then checked against the digest and installed.
                var uploadId = await feed.CreateUploadAsync(stream, bytesReceived => Interlocked.Add(ref this.bytesReceived, bytesReceived)).ConfigureAwait(false);
                await feed.VerifyAndInstallBlobUpload(uploadId, digest, contentType).ConfigureAwait(false);

                LogSink.LogInformation(log, $"Layer {digest.ToHashString(12)} complete.");
            }
            finally
            {
                // The stream is disposed even if the upload or the verification throws.
                stream.Dispose();
            }
        }
    }
}

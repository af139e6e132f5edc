/*
 * Rebuilds extended image data for the Docker images read from the database. It parses each
 * image's stored manifest JSON and hands it to the owning feed's WriteExtendedImageData along with
 * the open context. Feeds are opened once per feed id and cached, then all are disposed when the
 * run ends, even after a failure. An error on one image is logged and the loop moves on.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Docker;
using Privobex.Serialization;

namespace Privobex.ProGet.Executions
{
    public sealed class RebuildDockerMetadataExecution : ManualExecution
    {
        /// <summary>
        /// Cache keyed by feed id. This execution owns the feeds in it and disposes them in the
        /// finally block.
        /// </summary>
        private readonly SortedList<int, DockerFeed> feeds = [];

        public override async Task ExecuteAsync(IManualExecutionContext context)
        {
            try
            {
                using var db = new Context();

                // Called with neither a feed id nor an image digest given.
                var images = await db.DockerImages_GetImagesAsync(feedId: null, imageDigest: null);

                foreach (var image in images)
                {
                    LogSink.LogDebug(context.Log, $"Inspecting image {image.Image_Digest} (from {image.Repository_Name})...");

                    try
                    {
                        var manifest = new DockerManifest(image.ManifestJson_Bytes);

                        var feed = this.GetFeed(image.Feed_Id);
                        await feed.WriteExtendedImageData(db, image.DockerImage_Id, manifest);
                    }
                    catch (Exception ex)
                    {
                        LogSink.LogError(context.Log, "Error processing image: " + ex.Message);
                    }
                }
            }
            finally
            {
                foreach (var feed in this.feeds.Values)
                {
                    feed.Dispose();
                }
            }
        }

        private DockerFeed GetFeed(int feedId)
        {
            // Reusing a cached feed avoids opening the same feed again for each of its images.
            if (this.feeds.TryGetValue(feedId, out var feed))
                return feed;

            feed = DockerFeed.GetDockerFeed(feedId);
            this.feeds.Add(feedId, feed);
            return feed;
        }
    }
}

/*
 * Hourly, and only on an edge node, starts one subtask per usable feed replication, keyed by the
 * replication id. For each package or Docker feed in the replication, the subtask builds a
 * Brotli-compressed JSON document of per-item download counts and last download dates. It POSTs
 * that document to the hub's edge-node-data endpoint for the remote feed name. Feeds with no rows
 * are skipped with a log message. A non-success response throws, which ends that subtask's
 * remaining feeds.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.TaskRunners;
using DescriptionAttribute = System.ComponentModel.DescriptionAttribute;

namespace Privobex.ProGet.Service.TaskRunners;

[DisplayName("Publish Edge Node Data")]
[Description("Publishes package and container download information from an edge node to a hub.")]
internal sealed class PublishEdgeNodeDataTaskRunner : TaskRunnerWithSubtasks<int>
{
    /// <summary>
    /// Short property names keep the payload small. Package feeds produce
    /// {"packages":[{"p":purl,"c":count,"d":date}]} and Docker feeds produce
    /// {"images":[{"i":digest,"c":count,"d":date}]}.
    /// </summary>
    private static readonly JsonEncodedText PackagesProperty = JsonEncodedText.Encode("packages");
    private static readonly JsonEncodedText ImagesProperty = JsonEncodedText.Encode("images");
    private static readonly JsonEncodedText PUrlProperty = JsonEncodedText.Encode("p");
    private static readonly JsonEncodedText DownloadCountProperty = JsonEncodedText.Encode("c");
    private static readonly JsonEncodedText LastDownloadDateProperty = JsonEncodedText.Encode("d");
    private static readonly JsonEncodedText ImageDigestProperty = JsonEncodedText.Encode("i");

    public override TimeSpan TimedInterval => TimeSpan.FromMinutes(60);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        // Nodes that are not edge nodes publish nothing.
        if (!LicensingInformation.IsEdgeNode)
            return;

        var replications = await DB.FeedReplications_GetReplicationsAsync();
        foreach (var r in replications)
        {
            // Skips drafts, and replications without configuration, feed ids or a remote URL,
            // since there is nothing to send or nowhere to send it.
            if (r.Configuration == null || r.Draft_Indicator || r.Configuration.FeedIds == null || r.Configuration.FeedIds.Length == 0 || string.IsNullOrEmpty(r.Configuration.RemoteUrl))
                continue;

            // The lambda captures this replication's configuration for its subtask.
            this.StartSubtask(r.FeedReplication_Id, c => PublishAsync(c, r.Configuration), "Publishing stats to hub...");
        }
    }
    private static async Task PublishAsync(SubtaskContext context, ReplicationConfiguration replication)
    {
        var client = SDK.CreateHttpClient();
        // These default headers go with every POST this client makes for the replication. They
        // carry the sync token and an instance name chosen by AH.CoalesceString from the edge node
        // name and the machine name.
        client.DefaultRequestHeaders.Add("X-ProGet-SyncToken", replication.SyncToken);
        client.DefaultRequestHeaders.Add("X-ProGet-InstanceName", AH.CoalesceString(ProGetConfig.Licensing.EdgeNodeName, Environment.MachineName));

        // An index is used rather than foreach because the same position selects the entry in
        // RemoteFeedNames.
        for (int i = 0; i < replication.FeedIds.Length; i++)
        {
            using var feed = Feed.GetFeed(replication.FeedIds[i]);
            // Only package feeds and Docker feeds have data to publish. Other feed types are
            // skipped.
            if (feed is not IPackageFeed and not DockerFeed)
                continue;

            Stream? payload = null;
            try
            {
                if (!GetPublishPayload(feed, out payload))
                {
                    LogSink.LogInformation(context, "No edge node stats to publish for " + feed.FeedName + " feed.");
                    continue;
                }


                // If RemoteFeedNames is null, ?[] yields null, and the local feed name is passed
                // to CoalesceString as the alternative.
                var remoteName = AH.CoalesceString(replication.RemoteFeedNames?[i], feed.FeedName);
                // Trailing slashes are trimmed, so "hub/" and a remote name "my feed" become
                // "hub/api/edge-node-data/my%20feed".
                var remoteEndpoint = $"{replication.RemoteUrl.AsSpan().TrimEnd('/')}/api/edge-node-data/{Uri.EscapeDataString(remoteName)}";

                using var requestContent = new StreamContent(payload);
                requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                // Declares "br" encoding because GetPublishPayload compressed the JSON with
                // Brotli.
                requestContent.Headers.ContentEncoding.Add("br");

                using var response = await client.PostAsync(remoteEndpoint, requestContent, context.CancellationToken);
                // A failed status throws here. The finally block still disposes the payload before
                // the exception leaves the subtask.
                response.EnsureSuccessStatusCode();
            }
            finally
            {
                // On the skip path, payload is null, so nothing is disposed.
                payload?.Dispose();
            }
        }
    }

    private static bool GetPublishPayload(Feed feed, [MaybeNullWhen(false)] out Stream payload)
    {
        // Becomes true only when at least one row is written. An empty array still yields valid
        // JSON, but it is not sent.
        bool hasData = false;

        var stream = new TemporaryStream();
        try
        {
            // leaveOpen keeps the temp stream usable after the compressor is disposed. The inner
            // writer is disposed first, flushing the JSON into the compressor. The compressor's
            // disposal then writes the final Brotli data.
            using (var compressionStream = new System.IO.Compression.BrotliStream(stream, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            using (var w = new Utf8JsonWriter(compressionStream))
            {
                w.WriteStartObject();

                if (feed is IPackageFeed packageFeed)
                {
                    w.WritePropertyName(PackagesProperty);
                    w.WriteStartArray();
                    var packages = Data.DB.Context.Default.FeedPackageVersions_GetEdgeNodeData(feed.FeedId);
                    foreach (var p in packages)
                    {
                        hasData = true;
                        w.WriteStartObject();
                        // The package URL is built from the feed type mapped to a PUrl type, plus
                        // the name, version, group and qualifier.
                        var pUrl = new PUrl(Data.Domains.FeedTypes.ToPUrlPackageType(packageFeed.FeedType), p.Package_Name, p.Package_Version, p.PackageGroup_Name, p.Qualifier_Text);
                        w.WriteString(PUrlProperty, pUrl.ToString());
                        w.WriteNumber(DownloadCountProperty, p.Download_Count);
                        // The "d" property is omitted for items that have never recorded a
                        // download date.
                        if (p.LastDownloaded_Date != null)
                            w.WriteString(LastDownloadDateProperty, p.LastDownloaded_Date.Value);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                }
                else if (feed is DockerFeed)
                {
                    w.WritePropertyName(ImagesProperty);
                    w.WriteStartArray();
                    var images = Data.DB.Context.Default.DockerImages_GetEdgeNodeData(feed.FeedId);
                    foreach (var i in images)
                    {
                        hasData = true;
                        w.WriteStartObject();
                        w.WriteString(ImageDigestProperty, i.Image_Digest);
                        w.WriteNumber(DownloadCountProperty, i.Download_Count);
                        if (i.LastDownload_Date != null)
                            w.WriteString(LastDownloadDateProperty, i.LastDownload_Date.Value);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                }

                w.WriteEndObject();
            }

            // Checked after both using blocks close, so the stream now holds the complete
            // compressed document.
            if (hasData)
            {
                payload = stream;
                // Rewinds the stream so StreamContent reads from the start.
                payload.Position = 0;
                return true;
            }
            else
            {
                // An empty document is discarded, and the caller logs that there are no stats for
                // the feed.
                stream.Dispose();
                payload = null;
                return false;
            }
        }
        catch
        {
            // On any exception, the temp stream is disposed and the exception is rethrown, so the
            // caller never receives a partial stream.
            stream.Dispose();
            throw;
        }
    }
}

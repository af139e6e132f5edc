/*
 * On edge-node licenses, sends package and Docker image download statistics to a hub. For each
 * replication that is not a draft, has feed ids and has a remote URL, it starts a subtask that
 * goes through the replication's feeds. For each standard package feed or Docker feed,
 * GetPublishPayload writes that feed's download rows as JSON, Brotli-compresses it into a
 * temporary stream, and returns nothing if there are no rows. PublishAsync POSTs the stream with
 * the sync token and instance name headers, then disposes it.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Text.Json;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;

namespace Privobex.ProGet.Service;

[DisplayName("Edge Node Data Publisher")]
[Description("Publishes package and container download information from an edge node to a hub.")]
internal sealed class PublishEdgeNodeDataTaskRunner : ProGetTaskRunner
{
    /// <summary>
    /// Encoded once and reused for every row; the per-row keys are single letters.
    /// </summary>
    private static readonly JsonEncodedText PackagesProperty = JsonEncodedText.Encode(@"packages");
    private static readonly JsonEncodedText ImagesProperty = JsonEncodedText.Encode(@"images");
    private static readonly JsonEncodedText PUrlProperty = JsonEncodedText.Encode(@"p");
    private static readonly JsonEncodedText DownloadCountProperty = JsonEncodedText.Encode(@"c");
    private static readonly JsonEncodedText LastDownloadDateProperty = JsonEncodedText.Encode(@"d");
    private static readonly JsonEncodedText ImageDigestProperty = JsonEncodedText.Encode(@"i");

    /// <summary>
    /// The configured throttle is read as minutes.
    /// </summary>
    public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(ProGetConfig.Service.EdgeNodePublishThrottle);
    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        // On an instance that is not an edge node, the run does nothing.
        if (!LicensingInformation.IsEdgeNode)
            return;
        var replications = await DB.FeedReplications_GetReplicationsAsync();
        foreach (var r in replications)
        {
            if (r.Draft_Indicator || r.Configuration.FeedIds == null || r.Configuration.FeedIds.Length == 0 || string.IsNullOrEmpty(r.Configuration.RemoteUrl))
                continue;

            // The subtask is keyed by replication id, and the run's cancellation token is passed
            // along.
            _ = this.StartSubtask(r.FeedReplication_Id, c => PublishAsync(c, r.Configuration), "Publishing stats to hub...", cancellationToken: cancellationToken);
        }
    }

    private static async Task PublishAsync(TaskRunnerSubtask<int> context, ReplicationConfiguration replication)
    {
        var client = SDK.CreateHttpClient();
        client.DefaultRequestHeaders.Add("X-ProGet-SyncToken", replication.SyncToken);
        client.DefaultRequestHeaders.Add("X-ProGet-InstanceName", AH.CoalesceString(ProGetConfig.Licensing.EdgeNodeName, Environment.MachineName));

        // The same index i picks the feed id and its remote name, so RemoteFeedNames entries must
        // line up with FeedIds by position.
        for (var i = 0; i < replication.FeedIds.Length; i++)
        {
            using var feed = Feed.GetFeed(replication.FeedIds[i], null!);
            // Feeds that are neither standard package feeds nor Docker feeds are skipped.
            if (feed is not IStandardPackageFeed && feed is not DockerFeed)
                continue;

            // Declared outside the try so that the finally disposes the payload after a POST,
            // after an exception, and on the continue path.
            Stream? payload = null;
            try
            {
                if (!GetPublishPayload(feed, out payload))
                {
                    context.LogInformation("No edge node stats to publish for " + feed.FeedName + " feed.");
                    continue;
                }

                var remoteFeedName = AH.CoalesceString(replication.RemoteFeedNames?[i], feed.FeedName);
                // Trailing slashes on RemoteUrl are dropped and the feed name is escaped, so a
                // remote feed named "my feed" is posted to ".../api/edge-node-data/my%20feed".
                var requestUri = $"{replication.RemoteUrl.AsSpan().TrimEnd('/')}/api/edge-node-data/{Uri.EscapeDataString(remoteFeedName)}";

                using var requestContent = new StreamContent(payload);
                requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                // The body is the Brotli-compressed JSON, so it is labelled "br".
                requestContent.Headers.ContentEncoding.Add("br");


                using var response = await client.PostAsync(requestUri, requestContent, context.CancellationToken);
                // A non-success status throws out of PublishAsync, and any remaining feeds in this
                // replication are not published.
                response.EnsureSuccessStatusCode();
            }
            finally
            {
                payload?.Dispose();
            }
        }
    }

    /// <summary>
    /// On true, the caller gets a stream positioned at 0 and must dispose it; on false, the stream
    /// has already been disposed and payload is null.
    /// </summary>
    private static bool GetPublishPayload(Feed feed, [MaybeNullWhen(false)] out Stream payload)
    {
        var anyData = false;

        var ms = new TemporaryStream();
        try
        {
            // leaveOpen keeps ms usable after the Brotli stream is disposed; the writer is flushed
            // and the Brotli data finished when these usings end, which must happen before ms is
            // rewound.
            using (var bs = new System.IO.Compression.BrotliStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
            using (var w = new Utf8JsonWriter(bs))
            {
                w.WriteStartObject();

                // Only one array is written per feed, chosen by feed kind.
                if (feed is IStandardPackageFeed spf)
                {
                    w.WritePropertyName(PackagesProperty);
                    w.WriteStartArray();

                    foreach (var download in DB.Context.Default.FeedPackageVersions_GetEdgeNodeData(feed.FeedId))
                    {
                        anyData = true;

                        w.WriteStartObject();

                        var p = new PUrl(spf.PUrlPackageType, download.Package_Name, download.Package_Version, download.PackageGroup_Name, download.Qualifier_Text);
                        w.WriteString(PUrlProperty, p.ToString());
                        w.WriteNumber(DownloadCountProperty, download.Download_Count);

                        // The date property is left out when there is no last-download date.
                        if (download.LastDownloaded_Date != null)
                            w.WriteString(LastDownloadDateProperty, download.LastDownloaded_Date.GetValueOrDefault());

                        w.WriteEndObject();
                    }

                    w.WriteEndArray();
                }
                else if (feed is DockerFeed)
                {
                    w.WritePropertyName(ImagesProperty);
                    w.WriteStartArray();

                    foreach (var download in DB.Context.Default.DockerImages_GetEdgeNodeData(feed.FeedId))
                    {
                        anyData = true;

                        w.WriteStartObject();

                        w.WriteString(ImageDigestProperty, download.Image_Digest);
                        w.WriteNumber(DownloadCountProperty, download.Download_Count);

                        if (download.LastDownload_Date != null)
                            w.WriteString(LastDownloadDateProperty, download.LastDownload_Date.GetValueOrDefault());

                        w.WriteEndObject();
                    }

                    w.WriteEndArray();
                }

                w.WriteEndObject();
            }

            // A feed with zero rows still produces "{}" or an empty array, but it returns false,
            // so nothing is posted for it.
            if (anyData)
            {
                payload = ms;
                payload.Position = 0;
                return true;
            }
            else
            {
                ms.Dispose();
                payload = null;
                return false;
            }
        }
        catch
        {
            // On any exception the temporary stream is disposed before rethrowing, because the
            // caller never receives it.
            ms.Dispose();
            throw;
        }
    }
}

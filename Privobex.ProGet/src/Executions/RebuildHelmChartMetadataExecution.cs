/*
 * Rebuilds the links between Helm charts and the container images named in their values files, for
 * every Helm feed including inactive ones. For each chart, ScanChartContainerImagesAsync reads the
 * images, deletes the chart's existing link rows, and writes one row per named image. When an
 * image points at this server's host, the row also gets the matching local feed and repository.
 * The run is skipped with a warning when Web.BaseUrl is unset, and a failing chart is logged while
 * the scan continues.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Helm;
using Privobex.Serialization;

namespace Privobex.ProGet.Executions
{
    public sealed class RebuildHelmChartMetadataExecution : ManualExecution
    {
        public override async Task ExecuteAsync(IManualExecutionContext context)
        {
            // The base URL's host is what lets image references be matched to local feeds.
            if (string.IsNullOrEmpty(ProGetConfig.Web.BaseUrl))
            {
                LogSink.LogWarning(context.Log, "Web.BaseUrl not configured. Container images will not be scanned and linked.");
                return;
            }

            using var db = new Context();

            // All feeds, including inactive ones, are fetched, then filtered in memory by the type
            // name "Helm".
            var feeds = (await db.Feeds_GetFeedsAsync(IncludeInactive_Indicator: true))
                .Where(f => f.FeedType_Name == "Helm")
                .ToList();

            LogSink.LogDebug(context.Log, $"Beginning rebuild of helm charts metadata from {feeds.Count} feeds...");

            foreach (var feed in feeds)
            {
                // Each HelmFeed is disposed at the end of its own iteration.
                using var helmFeed = new HelmFeed(feed);
                var allCharts = helmFeed.EnumerateAllLocalCharts();
                foreach (var chart in allCharts)
                {
                    try
                    {
                        LogSink.LogDebug(context.Log, $"Scanning helm chart {chart.Name} {chart.Version}...");

                        await ScanChartContainerImagesAsync(helmFeed, chart, context.CancellationToken);
                    }
                    catch (Exception ex)
                    {
                        LogSink.LogError(context.Log, $"Error processing chart {chart.Name} {chart.Version}: {ex.Message}", ex);
                    }
                }
                LogSink.LogInformation(context.Log, $"Helm charts metadata rebuild for feed {feed.Feed_Name} complete.");
            }
        }

        internal static async Task ScanChartContainerImagesAsync(HelmFeed feed, IHelmChart chart, System.Threading.CancellationToken cancellationToken)
        {
            var containerImages = await feed.GetContainerImagesFromValuesYamlAsync(chart);
            // Returning before the delete means a chart whose values list no images keeps its old
            // link rows.
            if (containerImages.Count == 0)
                return;

            // remove existing
            var existingImages = await DB.HelmChartDockerImages_GetImagesAsync(feed.FeedId, chart.PUrl.Id);
            foreach (var i in existingImages)
                await DB.HelmChartDockerImages_DeleteImageAsync(i.HelmChartDockerImages_Id);

            // Only the host is kept, so the scheme, port and path of the base URL play no part in
            // matching.
            var progetHost = !string.IsNullOrWhiteSpace(ProGetConfig.Web.BaseUrl) ? new Uri(ProGetConfig.Web.BaseUrl).Host : null;

            foreach (var image in containerImages.Where(ci => !string.IsNullOrWhiteSpace(ci.RepositoryName)))
            {
                // A missing tag falls back to the chart's AppVersion and may still be null.
                var tag = image.Tag ?? chart.Manifest?.AppVersion;
                var dkerImage = await LookupImageAsync().ConfigureAwait(false);
                // A row is written even when no local image matches, using the name from the
                // values file and null local ids.
                await DB.HelmChartDockerImages_CreateImageAsync(dkerImage?.Repository_Name ?? image.RepositoryName, tag, dkerImage?.Feed_Id, dkerImage?.DockerRepository_Id, feed.FeedId, chart.PUrl.Id);

                async Task<DockerImages_Extended> LookupImageAsync()
                {
                    // Matching is a case-insensitive prefix test against the host.
                    if (progetHost == null || !image.RepositoryName.StartsWith(progetHost, StringComparison.OrdinalIgnoreCase))
                        return null;

                    // For example, "host/dockerfeed/team/app" becomes ["dockerfeed", "team",
                    // "app"], which gives the feed name "dockerfeed" and the repository
                    // "team/app". With no slash, IndexOf returns -1 and the whole name is split.
                    var segments = image.RepositoryName[(image.RepositoryName.IndexOf('/') + 1)..].Split('/');
                    var progetFeedName = segments[0];
                    var repository = string.Join("/", segments, 1, segments.Length - 1);
                    // An unknown feed name leaves the link row without local ids.
                    if (!Feeds.Feed.TryGetFeed(progetFeedName, out var targetFeed))
                        return null;

                    var dockerImage = await DB.DockerImages_GetImageAsync(targetFeed.FeedId, repository, tag).ConfigureAwait(false);
                    return dockerImage;
                }
            }
        }
    }
}

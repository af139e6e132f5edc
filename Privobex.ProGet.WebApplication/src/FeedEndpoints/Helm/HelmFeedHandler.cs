/*
 * Serves a Helm chart repository. It accepts uploads by PUT or POST, deletes through
 * "package/name/version", builds index.yaml, and sends chart .tgz downloads. It dispatches first
 * on the HTTP method and then on which regex matches the relative URL. An optional leading
 * repository segment is carried into the index and download lookups. Each branch checks its own
 * privilege before touching the feed, and anything unmatched gets a 404.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Helm;
using Privobex.Security;
using Privobex.Web;
using YamlDotNet.RepresentationModel;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Helm
{
    internal sealed partial class HelmFeedHandler : FeedHandler<HelmFeed>
    {
        public static readonly HelmFeedHandler Instance = new();

        public override async Task ProcessRequestAsync(Web.AhHttpContext context, Security.WebApiContext apiContext, HelmFeed feed, string relativeUrl)
        {
            // Uploads ignore the relative URL entirely; the whole request body is treated as the
            // chart archive.
            if (context.Request.HttpMethod == "PUT" || context.Request.HttpMethod == "POST")
            {
                apiContext.ValidatePrivileges(ProGetSecuredTask.OverwriteFeed, feed.FeedId);
                var options = InstallPackageOptions.None;
                // Callers who lack the PackageSet privilege have HideSmokeTest added to the
                // install options.
                if (!apiContext.IsAuthorizedForTask(ProGetSecuredTask.PackageSet, feed.FeedId))
                    options |= InstallPackageOptions.HideSmokeTest;

                try
                {
                    // A null publish date is passed, leaving the date up to the feed.
                    await feed.AddPackageAsync(context.Request.InputStream, options, publishDate: null);
                    // 201 is set only when the add succeeds.
                    context.Response.StatusCode = 201;
                }
                catch (PackageAlreadyExistsException)
                {
                    // When the chart already exists, the exception is swallowed and no 201 is set.
                    // The PackageSet privilege check then decides what the caller gets for hitting
                    // an existing chart.
                    apiContext.ValidatePrivileges(ProGetSecuredTask.PackageSet, feed.FeedId);
                }
            }
            else if (context.Request.HttpMethod == "DELETE")
            {
                apiContext.ValidatePrivileges(ProGetSecuredTask.DeletePackage, feed.FeedId);

                // For example, "package/mychart/1.2.0" yields name "mychart" and version "1.2.0".
                // Deletes carry no repository segment, so the group is null.
                var m = DeleteRegex().Match(relativeUrl);
                if (!m.Success)
                    throw new HttpException(404, "Endpoint not found.");

                await feed.DeletePackageAsync(
                    new PackageVersionId(
                        new PackageNameId(FeedType.HelmCharts, m.Groups["name"].Value, null),
                        m.Groups["version"].Value)
                );
            }
            else if (IndexYamlRegex().Match(relativeUrl) is { Success: true } m1)
            {
                context.Request.EnsureMethod("GET", "HEAD");
                // The response varies by compression and by credentials, and the header tells
                // caches not to share one copy across those.
                context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");
                apiContext.ValidatePrivileges(ProGetSecuredTask.ConnectToFeed, feed.FeedId);

                context.Response.ContentType = "text/yaml; charset=utf-8";

                // For a bare "index.yaml" the repository group is empty, and NullIf turns it into
                // null for the unscoped index. For "stable/index.yaml" the value "stable" is
                // passed on.
                var yaml = await feed.BuildIndexYamlAsync(AH.NullIf(m1.Groups["repository"].Value, string.Empty), context.CancellationToken);

                // The false argument writes the YAML without assigning anchors.
                new YamlStream(yaml).Save(context.Response.Output, false);
            }
            else if (DownloadRegex().Match(relativeUrl) is { Success: true } m2)
            {
                context.Request.EnsureMethod("GET", "HEAD");
                context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");
                apiContext.ValidatePrivileges(ProGetSecuredTask.DownloadPackage, feed.FeedId);

                // Unlike the index branch, the repository group is passed as it is. When the URL
                // has no repository segment, it is an empty string rather than null.
                var chart = await feed.GetPackageAsync(
                    new PackageVersionId(
                        new PackageNameId(FeedType.HelmCharts, m2.Groups["name"].Value, m2.Groups["repository"].Value),
                        m2.Groups["version"].Value
                    )
                ) ?? throw new HttpException(404, "Chart not found.");

                // The chart record and its file are looked up separately, so each has its own 404
                // message.
                using var artifactStream = await feed.DownloadPackageAsync(chart, apiContext, cancellationToken: context.CancellationToken) ?? throw new HttpException(404, "Chart file not found.");
                await context.Response.TransmitStreamAsync(artifactStream, chart.FileName, "application/octet-stream", chart.Size).ConfigureAwait(false);
            }
            else
            {
                throw new HttpException(404, "Endpoint not found.");
            }
        }

        /// <summary>
        /// Matches only "package/{name}/{version}", with each part a single path segment.
        /// </summary>
        [GeneratedRegex(@"^package/(?<name>[^/]+)/(?<version>[^/]+)$", RegexOptions.IgnoreCase)]
        private static partial Regex DeleteRegex();
        /// <summary>
        /// The backreferences force the file name to repeat the folder name and version.
        /// "stable/nginx/1.0.0/nginx-1.0.0.tgz" matches, while "nginx/1.0.0/other-1.0.0.tgz" does
        /// not.
        /// </summary>
        [GeneratedRegex(@"^((?<repository>[^/]+)/)?(?<name>[^/]+)/(?<version>[^/]+)/(\k<name>)-(\k<version>)\.tgz$", RegexOptions.IgnoreCase)]
        private static partial Regex DownloadRegex();
        /// <summary>
        /// Matches "index.yaml" at the root or below a single repository segment.
        /// </summary>
        [GeneratedRegex(@"^((?<repository>[^/]+)/)?index.yaml$", RegexOptions.IgnoreCase)]
        private static partial Regex IndexYamlRegex();
    }
}

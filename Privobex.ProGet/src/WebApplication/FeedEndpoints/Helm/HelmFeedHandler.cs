/*
 * Handles the Helm chart repository API for a feed by dispatching on HTTP method and URL shape.
 * PUT or POST at any URL uploads a chart, and DELETE on package/<name>/<version> removes one. GET
 * or HEAD returns index.yaml or a chart .tgz, each optionally under a leading repository segment.
 * Each branch checks its own privilege before doing work, and any URL matching none of them gets a
 * 404.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.IO;
using Privobex.LilPgp;
using Privobex.ProGet.Feeds;
using Privobex.Security;
using Privobex.Web;
using YamlDotNet.RepresentationModel;
using Privobex.ProGet.WebApplication.Security;
using static Privobex.AH;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Helm
{
    internal sealed partial class HelmFeedHandler : FeedHandler<Feeds.Helm.HelmFeed>
    {
        public static readonly HelmFeedHandler Instance = new();

        public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Helm.HelmFeed feed, string relativeUrl)
        {
            if (context.Request.HttpMethod is "PUT" or "POST")
            {
                // Upload needs FeedPackageUpload. Without FeedPackageEdit the chart is added as
                // create-only, so existing versions are not replaced.
                apiContext.ValidatePrivileges(ProGetSecuredTask.FeedPackageUpload, feed.FeedId);
                var installOptions = InstallPackageOptions.Default;

                if (!apiContext.IsAuthorizedForTask(ProGetSecuredTask.FeedPackageEdit, feed.FeedId))
                    installOptions |= InstallPackageOptions.CreateOnly;

                try
                {
                    await feed.AddPackageAsync(context.Request.InputStream, installOptions);
                    context.Response.StatusCode = 201;
                }
                catch (PackageAlreadyExistsException)
                {
                    // A duplicate chart turns into a FeedPackageEdit check. If that check passes,
                    // the request ends without the 201.
                    apiContext.ValidatePrivileges(ProGetSecuredTask.FeedPackageEdit, feed.FeedId);
                }

                return;
            }

            if (context.Request.HttpMethod == "DELETE")
            {
                // FeedAdmin is checked before the URL is parsed, so callers without it are refused
                // even for malformed delete URLs.
                apiContext.ValidatePrivileges(ProGetSecuredTask.FeedAdmin, feed.FeedId);
                var match = DeleteRegex().Match(relativeUrl);
                if (!match.Success)
                    throw new HttpException(404, "Endpoint not found.");

                // The third part of the name id is null here, unlike downloads, which pass the
                // repository segment there.
                await feed.DeletePackageAsync(new PackageVersionId(new PackageNameId(FeedType.Helm, match.Groups["name"].Value, null), match.Groups["version"].Value), false);

                return;
            }

            var indexMatch = IndexYamlRegex().Match(relativeUrl);
            if (indexMatch.Success)
            {
                context.Request.EnsureMethod("GET", "HEAD");
                // The response varies by encoding and by the caller's credentials, so caches must
                // key on both.
                context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");
                apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feed.FeedId);

                context.Response.ContentType = "text/yaml; charset=utf-8";

                // An empty repository group becomes null, so index.yaml and stable/index.yaml ask
                // for different indexes.
                var indexYaml = await feed.BuildIndexYamlAsync(NullIf(indexMatch.Groups["repository"].Value, string.Empty), context.CancellationToken);
                var yamlStream = new YamlStream(indexYaml);

                yamlStream.Save(context.Response.Output, false);
                return;
            }

            var downloadMatch = DownloadRegex().Match(relativeUrl);
            if (downloadMatch.Success)
            {
                context.Request.EnsureMethod("GET", "HEAD");
                context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");
                apiContext.ValidatePrivileges(ProGetSecuredTask.FeedDownload, feed.FeedId);

                // For example, stable/nginx/1.2.0/nginx-1.2.0.tgz gives repository "stable", name
                // "nginx" and version "1.2.0". The regex backreferences require the file name to
                // repeat the name and version exactly.
                var chart = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.Helm, downloadMatch.Groups["name"].Value, NullIf(downloadMatch.Groups["repository"].Value, string.Empty)), downloadMatch.Groups["version"].Value), true)
                    ?? throw new HttpException(404, "Chart not found.");

                using var artifactStream = await feed.DownloadPackageAsync(chart, apiContext, OpenPackageOptions.Default, context.CancellationToken) ?? throw new HttpException(404, "Chart file not found.");
                // TransmitStreamAsync writes the stream to the response.
                await context.Response.TransmitStreamAsync(artifactStream, chart.FileName, "application/octet-stream", chart.Size).ConfigureAwait(false);
            }
            else
            {
                throw new HttpException(404, "Endpoint not found.");
            }
        }

        [GeneratedRegex(@"^package/(?<name>[^/]+)/(?<version>[^/]+)$", RegexOptions.IgnoreCase)]
        private static partial Regex DeleteRegex();

        [GeneratedRegex(@"^((?<repository>[^/]+)/)?(?<name>[^/]+)/(?<version>[^/]+)/(\k<name>)-(\k<version>)\.tgz$", RegexOptions.IgnoreCase)]
        private static partial Regex DownloadRegex();

        [GeneratedRegex(@"^((?<repository>[^/]+)/)?index.yaml$", RegexOptions.IgnoreCase)]
        private static partial Regex IndexYamlRegex();
    }
}

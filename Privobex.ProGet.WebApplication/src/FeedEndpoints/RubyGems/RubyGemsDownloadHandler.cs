/*
 * Serves a gem file requested as gems/{name}-{version}[-{platform}].gem on GET or HEAD. It parses
 * the name, version and platform from the path and checks view rights. It then looks up the
 * package by a name, version and platform qualifier and streams the stored file back. It returns
 * false when the method or path does not match, so the dispatcher moves on to the next handler.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems
{
    internal sealed partial class RubyGemsDownloadHandler : RubyGemsFeedHandler
    {
        /// <summary>
        /// Group 1 is greedy, so it ends at the last hyphen that is followed by a digit. For
        /// example, gems/nokogiri-1.16.0-x86_64-linux.gem yields nokogiri, 1.16.0 and x86_64-linux.
        /// The version group excludes '-', which is why the platform is split off at the next
        /// hyphen.
        /// </summary>
        [GeneratedRegex("^gems/(?<1>.+)-(?<2>[0-9]+[\\.0-9a-zA-Z]*)(-(?<3>.+))?\\.gem$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
        private static partial Regex DownloadUrlRegex();

        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
        {
            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD")
                return false;

            var m = DownloadUrlRegex().Match(relativeUrl);
            if (!m.Success)
                return false;

            // Rights are checked only after the path matched, so unrelated URLs never produce a
            // 401 or 403 from here.
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.PackageView);

            var packageName = m.Groups[1].Value;
            var versionText = Uri.UnescapeDataString(m.Groups[2].Value);
            // Group 3 is empty when the file name has no platform suffix, as in
            // gems/rails-7.1.3.gem.
            var platform = AH.CoalesceString(m.Groups[3].Value, "ruby");

            var gem = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.RubyGems, packageName, null, null), versionText, new PUrlQualifier($"platform={platform}"), null), true) ?? throw new HttpException(404, "Gem not found.");

            // The using disposes the package stream once TransmitStreamAsync has finished sending
            // it.
            using var gemStream = await feed.DownloadPackageAsync(gem, apiContext, cancellationToken: context.CancellationToken) ?? throw new HttpException(404, "File not found.");

            await context.Response.TransmitStreamAsync(gemStream, gem.FileName, "application/octet-stream");

            return true;
        }
    }
}

/*
 * Serves a single gemspec from quick/Marshal.4.8/{name}-{version}[-{platform}].gemspec.rz on GET
 * or HEAD. The path is parsed like a gem download URL, the package is looked up with its platform
 * qualifier, and its spec is written compressed straight to the response.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems
{
    internal sealed class RubyGemsMarshalGemspecHandler : RubyGemsFeedHandler
    {
        /// <summary>
        /// For example, quick/Marshal.4.8/rails-7.1.3.gemspec.rz yields rails and 7.1.3 with no
        /// platform group. A name ending in -x86_64-linux fills group 3 with x86_64-linux.
        /// </summary>
        private static readonly LazyRegex DownloadUrlRegex = new("^quick/Marshal.4.8/(?<1>.+)-(?<2>[0-9]+[\\.0-9a-zA-Z]*)(-(?<3>.+))?\\.gemspec.rz$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
        {
            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD")
                return false;

            var m = DownloadUrlRegex.Match(relativeUrl);
            if (!m.Success)
                return false;

            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.PackageView);

            var packageName = m.Groups[1].Value;
            var versionText = m.Groups[2].Value;
            var platform = AH.CoalesceString(m.Groups[3].Value, "ruby");

            var gem = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.RubyGems, packageName, null, null), versionText, new PUrlQualifier($"platform={platform}"), null), true);
            // Both a missing package and a package without a GemSpec produce the same 404.
            var spec = gem?.GemSpec ?? throw new HttpException(404, "Gem not found.");

            context.Response.ContentType = "application/octet-stream";
            // WriteCompressed writes to the raw output stream rather than a stream from
            // GetOutputStreamWithCompression.
            spec.WriteCompressed(context.Response.OutputStream);

            return true;
        }
    }
}

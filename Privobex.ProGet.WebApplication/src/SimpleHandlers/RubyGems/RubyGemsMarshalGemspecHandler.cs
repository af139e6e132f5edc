/*
 * Serves gemspec URLs under quick/Marshal.4.8/ by writing the feed's stored spec in compressed
 * form. The URL is parsed the same way as a .gem download: a name, a version, and an optional
 * platform that defaults to ruby.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Privobex.Common.WebApplication.SimpleHandlers.Api;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.RubyGems
{
    internal sealed class RubyGemsMarshalGemspecHandler : RubyGemsFeedHandler
    {
        /// <summary>
        /// Example: quick/Marshal.4.8/rake-13.0.6.gemspec.rz gives the name rake and the version
        /// 13.0.6, with no platform.
        /// </summary>
        private static readonly LazyRegex DownloadUrlRegex = new LazyRegex(@"^quick/Marshal.4.8/(?<1>.+)-(?<2>[0-9]+[\.0-9a-zA-Z]*)(-(?<3>.+))?\.gemspec.rz$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public override async Task<bool> ProcessRequestAsync(HttpContext context, RubyGemsFeed feed, string relativeUrl)
        {
            var m = DownloadUrlRegex.Match(relativeUrl);
            if (!m.Success)
                return false;

            ValidatePrivileges(feed, SecuredTasks.ManageFeeds_Download);

            var gemName = m.Groups[1].Value;
            var gemVersion = RubyGemVersion.Parse(m.Groups[2].Value);
            var gemPlatform = AH.CoalesceString(m.Groups[3].Value, "ruby");

            var gemspec = await feed.TryGetGemSpecAsync(gemName, gemVersion, gemPlatform);
            // An unknown name, version or platform gives a 404 response.
            if (gemspec == null)
                throw new HandlerException(404, "Gem not found.");

            context.Response.ContentType = "application/octet-stream";
            gemspec.WriteCompressed(context.Response.OutputStream);

            return true;
        }
    }
}

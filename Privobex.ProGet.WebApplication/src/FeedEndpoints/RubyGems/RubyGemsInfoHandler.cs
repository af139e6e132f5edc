/*
 * Serves the compact index info/{gem} document for one gem on GET or HEAD. It decodes the gem
 * name, loads its entries from the feed and writes them through a compressed output stream.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems
{
    internal sealed class RubyGemsInfoHandler : RubyGemsFeedHandler
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
        {
            // The prefix is checked first, so other paths fall through without any method test.
            if (!relativeUrl.StartsWith("info/"))
                return false;

            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD")
                return false;

            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.PackageView);

            // For example, info/my%2Dgem becomes my-gem.
            var gemName = Uri.UnescapeDataString(relativeUrl["info/".Length..]);
            var gemInfos = await feed.GetGemInfosAsync(gemName);
            // An unknown gem has no entries and is answered with 404 rather than an empty
            // document.
            if (gemInfos.Count == 0)
                throw new HttpException(404, "Gem not found.");

            using var stream = context.GetOutputStreamWithCompression();
            gemInfos.WriteInfoDocument(stream);

            return true;
        }
    }
}

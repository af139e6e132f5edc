/*
 * Serves the compact index names list on GET or HEAD. It writes a "---" line followed by one gem
 * name per line through the compressed output stream.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems
{
    internal sealed class RubyGemsNamesHandler : RubyGemsFeedHandler
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
        {
            // Only the exact path "names" is claimed, and the comparison is case-sensitive.
            if (relativeUrl != "names")
                return false;

            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD")
                return false;

            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.PackageView);

            using var stream = context.GetOutputStreamWithCompression();
            // NewLine is fixed to "\n" so the output does not depend on the server platform's line
            // ending.
            using var writer = new StreamWriter(stream, PrivobexLib.UTF8Encoding) { NewLine = "\n" };

            writer.WriteLine("---");
            var names = await feed.GetGemNamesAsync().ConfigureAwait(false);
            foreach (var name in names)
                writer.WriteLine(name);

            return true;
        }
    }
}

/*
 * Answers the exact path "names" with a plain list: a "---" line, then one gem name per line in
 * the order the feed returns them. Every line ends with "\n", and output goes through the possibly
 * compressed response stream.
 */
using System.IO;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

internal sealed class RubyGemsNamesHandler : RubyGemsFeedHandler
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
    {
        // The comparison is exact and case-sensitive, so "names/" or "Names" fall through to the
        // next handler.
        if (relativeUrl != "names")
            return false;

        if (context.Request.HttpMethod is not "GET" and not "HEAD")
            return false;

        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.DownloadPackage);
        // Disposal runs in reverse order of declaration, so the writer flushes into the stream
        // before the stream closes.
        using var stream = context.GetOutputStreamWithCompression();
        using var writer = new StreamWriter(stream, PrivobexLib.UTF8Encoding) { NewLine = "\n" };
        writer.WriteLine("---");
        var names = await feed.GetGemNamesAsync().ConfigureAwait(false);
        foreach (var gem in names)
            writer.WriteLine(gem);

        return true;
    }
}

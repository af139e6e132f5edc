/*
 * Serves the three Marshal spec indexes (specs, prerelease_specs and latest_specs, each .4.8.gz).
 * The path is mapped to one of the feed's writer methods, and that method's output is
 * gzip-compressed into the response. Any other path or method returns false for the next handler.
 */
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

internal sealed class RubyGemsSpecsHandler : RubyGemsFeedHandler
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod is not "GET" and not "HEAD")
            return false;

        // The cast on the first arm fixes the switch type as Func<Stream, Task>, which lets the
        // other method groups and null convert to it.
        var writeMethod = relativeUrl switch
        {
            _ when string.Equals(relativeUrl, "specs.4.8.gz", System.StringComparison.OrdinalIgnoreCase) => (System.Func<Stream, Task>)feed.WriteFullSpecsAsync,
            _ when string.Equals(relativeUrl, "prerelease_specs.4.8.gz", System.StringComparison.OrdinalIgnoreCase) => feed.WritePrereleaseSpecsAsync,
            _ when string.Equals(relativeUrl, "latest_specs.4.8.gz", System.StringComparison.OrdinalIgnoreCase) => feed.WriteLatestSpecsAsync,
            _ => null
        };

        if (writeMethod == null)
            return false;

        // A HEAD request gets status 200 and no body, and returns before any index is generated.
        if (context.Request.HttpMethod == "HEAD")
        {
            context.Response.StatusCode = 200;
            return true;
        }

        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.DownloadPackage);
        context.Response.ContentType = "application/octet-stream";
        // Do not do anything to the stream here like ToArray or read it, response stream doesn't allow this with ReadByte
        using var gzipStream = new GZipStream(context.Response.OutputStream, CompressionLevel.Fastest);
        // The buffer sits between the writer and the gzip stream. Disposal closes the buffer first
        // and then the gzip stream, so buffered bytes are flushed and the gzip footer is written
        // before the response ends.
        using var buffer = new BufferedStream(gzipStream, 65536);
        await writeMethod(buffer);

        return true;
    }
}

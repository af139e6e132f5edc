/*
 * Serves the three gzipped Marshal spec indexes: full, prerelease and latest. The file name picks
 * a feed method that writes the index. That method writes into a buffered GZip stream over the
 * response.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems
{
    internal sealed class RubyGemsSpecsHandler : RubyGemsFeedHandler
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
        {
            // Holds whichever feed method the requested file name selects. The chosen method is
            // given the stream to write the index into.
            Func<Stream, Task> fileResolver;

            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD")
                return false;

            // The file names are matched exactly, ignoring case, so SPECS.4.8.GZ is also served.
            if (string.Equals(relativeUrl, "specs.4.8.gz", StringComparison.OrdinalIgnoreCase))
                fileResolver = feed.WriteFullSpecsAsync;
            else if (string.Equals(relativeUrl, "prerelease_specs.4.8.gz", StringComparison.OrdinalIgnoreCase))
                fileResolver = feed.WritePrereleaseSpecsAsync;
            else if (string.Equals(relativeUrl, "latest_specs.4.8.gz", StringComparison.OrdinalIgnoreCase))
                fileResolver = feed.WriteLatestSpecsAsync;
            else
                return false;

            // A HEAD request answers 200 with no body. This happens before the privilege check and
            // before any index is built.
            if (context.Request.HttpMethod == "HEAD")
            {
                context.Response.StatusCode = 200;
                return true;
            }

            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.PackageView);

            context.Response.ContentType = "application/octet-stream";

            // Disposal runs in reverse order. The 64 KiB buffer flushes into the GZip stream
            // first, then the GZip stream writes its trailer, so the order of these usings
            // matters.
            using var responseStream = new GZipStream(context.Response.OutputStream, CompressionLevel.Fastest);
            using var bufferedStream = new BufferedStream(responseStream, 65536);
            await fileResolver(bufferedStream);
            return true;
        }
    }
}

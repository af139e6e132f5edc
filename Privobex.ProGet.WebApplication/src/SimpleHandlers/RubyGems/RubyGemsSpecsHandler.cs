/*
 * Serves the two gzip-compressed spec index files of a RubyGems feed by letting the feed write the
 * index into a buffered gzip stream wrapped around the HTTP response. Each branch matches the URL
 * case-insensitively and checks the connect privilege before touching the response. Any other URL
 * returns false so another handler can take it.
 */
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Code;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.RubyGems
{
    internal sealed class RubyGemsSpecsHandler : RubyGemsFeedHandler
    {
        /// <inheritdoc/>
        public override async Task<bool> ProcessRequestAsync(HttpContext context, RubyGemsFeed feed, string relativeUrl)
        {
            if (string.Equals(relativeUrl, "specs.4.8.gz", System.StringComparison.OrdinalIgnoreCase))
            {
                ValidatePrivileges(feed, SecuredTask.Feeds_ConnectToFeed);
                context.Response.ContentType = "application/octet-stream";
                // Output buffering is turned off here, so compressed bytes go to the client as
                // they are produced instead of the whole full index being held until the end.
                context.Response.BufferOutput = false;
                // Disposal runs inner to outer: the buffer flushes its last bytes into the gzip
                // stream, which then writes the gzip trailer. All writing must therefore finish
                // inside these blocks.
                using (var gzipStream = new GZipStream(context.Response.OutputStream, CompressionLevel.Optimal))
                using (var buffer = new BufferedStream(gzipStream, 65536))
                {
                    await feed.WriteFullSpecsAsync(buffer);
                }
                return true;
            }

            if (string.Equals(relativeUrl, "latest_specs.4.8.gz", System.StringComparison.OrdinalIgnoreCase))
            {
                ValidatePrivileges(feed, SecuredTask.Feeds_ConnectToFeed);
                context.Response.ContentType = "application/octet-stream";
                using (var gzipStream = new GZipStream(context.Response.OutputStream, CompressionLevel.Optimal))
                using (var buffer = new BufferedStream(gzipStream, 65536))
                {
                    await feed.WriteLatestSpecsAsync(buffer);
                }
                return true;
            }

            return false;
        }
    }
}

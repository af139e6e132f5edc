/*
 * Serves the RubyGems dependencies endpoint. After checking download privileges, it splits the
 * comma-separated gems query value and has the feed write dependency data for those names to the
 * response. The response is gzip-compressed when the client supports it. The method returns false
 * only when the URL does not match.
 */
using System;
using System.IO.Compression;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

internal sealed class RubyGemsDependenciesHandler : RubyGemsFeedHandler
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
    {
        if (!string.Equals(relativeUrl, "api/v1/dependencies", StringComparison.OrdinalIgnoreCase))
            return false;

        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.DownloadPackages);

        // Empty items are dropped, so gems=a,,b yields two names. A missing or empty value writes
        // no body, but the method still returns true.
        var gemNames = context.Request.QueryString["gems"]?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (gemNames != null && gemNames.Length >= 1)
        {
            context.Response.ContentType = "application/octet-stream";
            if (context.Request.GetSupportedCompressionModes().HasFlag(ContentCompression.Gzip))
            {
                context.Response.AppendHeader("Content-Encoding", "gzip");
                // The using block ends only after the feed has written everything, so the
                // compressed stream is finished after all the data.
                using (var gzip = new GZipStream(context.Response.OutputStream, CompressionLevel.Optimal))
                {
                    await feed.WriteDependenciesAsync(gzip, gemNames);
                }
            }
            else
            {
                await feed.WriteDependenciesAsync(context.Response.OutputStream, gemNames);
            }
        }
        return true;
    }
}

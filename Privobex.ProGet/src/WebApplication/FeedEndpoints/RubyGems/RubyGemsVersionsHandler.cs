using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

// Versions is a file downstream proxies and caches, so Vary is important. Authorization is expected
// along with Accept-Encoding, even if Privobex.Web actually correctly handles ignore's the header.

internal sealed class RubyGemsVersionsHandler : RubyGemsFeedHandler
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
    {
        if (relativeUrl != "versions")
            return false;

        if (context.Request.HttpMethod is not "GET" and not "HEAD")
            return false;

        // The RubyGemsHandler dispatcher has already added this header, so it appears twice in the
        // response.
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.DownloadPackage);
        using var stream = context.GetOutputStreamWithCompression();

        // The header is "created_at: <UTC time>" followed by "---", for example "created_at:
        // 2024-01-02T03:04:05Z".
        stream.Write("created_at: "u8);
        stream.Write(PrivobexLib.UTF8Encoding.GetBytes(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")));
        stream.Write("\n---\n"u8);

        await feed.WriteCompactVersionsAsync(stream);
        return true;
    }
}

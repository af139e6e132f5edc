/*
 * Serves the compact index versions file on GET or HEAD. It writes a created_at header with the
 * current UTC time and a "---" separator, then the feed's compact version lines, all through the
 * compressed output stream.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems
{
    internal sealed class RubyGemsVersionsHandler : RubyGemsFeedHandler
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
        {
            if (relativeUrl != "versions")
                return false;

            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD")
                return false;

            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.PackageView);

            using var stream = context.GetOutputStreamWithCompression();
            // The header takes the form "created_at: yyyy-MM-ddTHH:mm:ssZ" followed by a newline
            // and "---". It is stamped at request time, not taken from feed data.
            stream.Write("created_at: "u8);
            stream.Write(PrivobexLib.UTF8Encoding.GetBytes(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")));
            stream.Write("\n---\n"u8);
            // The feed writes its lines after the header bytes on the same stream, which is
            // disposed once this returns.
            await feed.WriteCompactVersionsAsync(stream);

            return true;
        }
    }
}

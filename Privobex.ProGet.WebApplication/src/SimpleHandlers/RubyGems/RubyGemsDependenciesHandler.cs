/*
 * Handles exactly api/v1/dependencies by streaming the feed's dependency data, as octet-stream,
 * for the gems named in the comma-separated gems query value. The output is gzip-compressed when
 * the client supports compression.
 */
using System;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.RubyGems
{
    internal sealed class RubyGemsDependenciesHandler : RubyGemsFeedHandler
    {
        public override async Task<bool> ProcessRequestAsync(HttpContext context, RubyGemsFeed feed, string relativeUrl)
        {
            if (!string.Equals(relativeUrl, "api/v1/dependencies", StringComparison.OrdinalIgnoreCase))
                return false;

            ValidatePrivileges(feed, SecuredTasks.ManageFeeds_Download);

            // Empty entries are dropped, so "rake,,rails" names two gems. If no names remain,
            // nothing is written, but the request still counts as handled.
            var gems = context.Request.QueryString["gems"]?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (gems != null && gems.Length > 0)
            {
                context.Response.ContentType = "application/octet-stream";

                if (context.CompressionSupported())
                {
                    context.Response.AppendHeader("Content-Encoding", "gzip");

                    // Disposing the GZipStream writes its final compressed block, so the write has
                    // to finish inside this using block.
                    using (var gzip = new GZipStream(context.Response.OutputStream, CompressionLevel.Optimal))
                    {
                        await feed.WriteDependenciesAsync(gzip, gems);
                    }
                }
                else
                {
                    await feed.WriteDependenciesAsync(context.Response.OutputStream, gems);
                }
            }

            return true;
        }
    }
}

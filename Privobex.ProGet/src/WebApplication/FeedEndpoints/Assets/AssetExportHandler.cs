/*
 * Serves GET requests under the feed's export path by streaming an asset folder as a zip or tgz
 * archive download, or the whole feed when no folder is named. Other paths and methods are
 * declined by returning false, so the next subhandler in AssetFeedHandler can try them. Bad input
 * is reported by throwing HttpException, which AssetFeedHandler turns into a status code and a
 * plain-text body.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets
{
    internal sealed class AssetExportHandler : AssetSubHandler
    {
        protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string relativeUrl)
        {
            if (!relativeUrl.StartsWith("export/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "export", StringComparison.OrdinalIgnoreCase))
                return false;

            if (context.Request.HttpMethod != "GET")
                return false;

            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");
            // Privileges are checked before the folder lookup, so a caller without Backup_Read is
            // refused before learning whether the path exists.
            apiContext.ValidatePrivileges(ProGetSecuredTask.Backup_Read, feed.FeedId);

            context.Response.AddCacheResponseHeaders(HttpCacheability.NoCache);
            // For example "export/docs/a%20b" becomes "/docs/a%20b", then "docs/a%20b", then
            // "docs/a b". A bare "export" or "export/" yields an empty path, which skips the
            // folder check below.
            var sourceUrl = Uri.UnescapeDataString(relativeUrl.Substring("export".Length).Trim('/'));

            if (!string.IsNullOrEmpty(sourceUrl))
            {
                var item = await feed.GetItemAsync(sourceUrl) ?? throw new HttpException(404, "Folder not found.");
                if (!item.IsDirectory)
                    throw new HttpException(400, "Cannot export a file, only a folder.");
            }

            var format = context.Request.QueryString["format"];
            // Only a missing parameter defaults to zip. "format=" gives an empty string, which
            // matches neither branch and gets a 400.
            if (format == null)
                format = "zip";

            if (string.Equals(format, "zip", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.ContentType = "application/zip";
                context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + Privobex.IO.PathEx.GetFileName(Privobex.AH.CoalesceString(sourceUrl, feed.FeedName)) + ".zip\"");
                context.Response.BufferOutput = false;

                await feed.ExportZipAsync(sourceUrl, new Privobex.IO.PositionStream(context.Response.OutputStream), true);
            }
            else if (string.Equals(format, "tgz", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.ContentType = "application/x-compressed";
                context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + Privobex.IO.PathEx.GetFileName(Privobex.AH.CoalesceString(sourceUrl, feed.FeedName)) + ".tgz\"");
                context.Response.BufferOutput = false;

                await feed.ExportTgzAsync(sourceUrl, new Privobex.IO.PositionStream(context.Response.OutputStream), true);
            }
            else
            {
                throw new HttpException(400, "Format not supported.");
            }

            return true;
        }
    }
}

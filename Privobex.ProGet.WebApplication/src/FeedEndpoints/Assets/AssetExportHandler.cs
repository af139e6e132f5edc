/*
 * Handles the `export` endpoint, which streams a feed folder, or the whole feed when no path is
 * given, as a zip or tgz download. Only GET is handled; other methods return false so other
 * handlers can try. The path, if given, must name an existing folder, and the archive name comes
 * from its last segment or the feed name.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Extensibility.FeedUrlResolvers;
using Privobex.ProGet.Extensibility.UserDirectory;
using Privobex.ProGet.WebApplication.Security;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets
{
    internal sealed class AssetExportHandler : AssetSubHandler
    {
        protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string relativeUrl)
        {
            if (!relativeUrl.StartsWith("export/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "export", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Returning false here, unlike the 405 in the content handler, leaves a non-GET export
            // URL for other sub-handlers.
            if (context.Request.HttpMethod != "GET") return false;

            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");
            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Download, feed.FeedId);
            context.Response.AddCacheResponseHeaders(HttpCacheability.NoCache);

            string sourceUrl = Uri.UnescapeDataString(relativeUrl["export".Length..].Trim('/'));
            // An empty path skips the check and exports from the feed root.
            if (!string.IsNullOrEmpty(sourceUrl))
            {
                var item = await feed.GetItemAsync(sourceUrl).ConfigureAwait(false)
                    ?? throw new HttpException(404, "Folder not found.");
                if (!item.IsDirectory)
                {
                    throw new HttpException(400, "Cannot export a file, only a folder.");
                }
            }

            // With no `format` value the format is zip. A value other than zip or tgz
            // (case-insensitive) gives 400.
            string format = context.Request.QueryString["format"] ?? "zip";

            if (string.Equals(format, "zip", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.ContentType = "application/zip";
                // Example: source `docs/v1` gives `v1.zip`. At the root, the feed name is used, so
                // feed `assets` gives `assets.zip`.
                context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"{PathEx.GetFileName(AH.CoalesceString(sourceUrl, feed.FeedName))}.zip\"");
                // Buffering is off so the archive streams to the client as it is built.
                context.Response.BufferOutput = false;

                await feed.ExportZipAsync(sourceUrl, new PositionStream(context.Response.OutputStream), compress: true).ConfigureAwait(false);
            }
            else if (string.Equals(format, "tgz", StringComparison.OrdinalIgnoreCase))
            {
                // The gzip-compressed tar is sent with the `application/x-compressed` content
                // type.
                context.Response.ContentType = "application/x-compressed";
                context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"{PathEx.GetFileName(AH.CoalesceString(sourceUrl, feed.FeedName))}.tgz\"");
                context.Response.BufferOutput = false;

                await feed.ExportTgzAsync(sourceUrl, new PositionStream(context.Response.OutputStream), compress: true).ConfigureAwait(false);
            }
            else
            {
                throw new HttpException(400, "Format not supported.");
            }

            return true;
        }
    }
}

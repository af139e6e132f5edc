/*
 * Handles the `dir` endpoint, which lists or creates folders in an asset feed. A GET needs list
 * rights and streams a JSON array of item metadata, recursively when `recursive=true`. A POST or
 * PUT needs publish rights and creates the folder, answering 201.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Privobex.ProGet.Extensibility.FeedUrlResolvers;
using Privobex.ProGet.Extensibility.UserDirectory;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Extensibility.FileSystems;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.WebServices;
using Privobex.ProGet.Jobs;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets
{
    internal sealed class AssetDirectoryHandler : AssetSubHandler
    {
        protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string relativeUrl)
        {
            if (!relativeUrl.StartsWith("dir/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "dir", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");
            // A bare `dir` gives an empty path, and `dir/a/b` gives `a/b`.
            string dir = Uri.UnescapeDataString(relativeUrl["dir".Length..].Trim('/'));

            if (context.Request.HttpMethod == "GET")
            {
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_List, feed.FeedId);
                // Listings are marked no-cache, so clients do not reuse a listing that may be
                // stale.
                context.Response.AddCacheResponseHeaders(HttpCacheability.NoCache);

                bool recursive = string.Equals(context.Request.QueryString["recursive"], "true", StringComparison.OrdinalIgnoreCase);

                context.Response.ContentType = "application/json";
                // The JSON writer streams into a possibly compressed output, so items go out as
                // they are enumerated rather than as one built document.
                using (var stream = context.GetOutputStreamWithCompression())
                using (var writer = new StreamWriter(stream, PrivobexLib.UTF8Encoding))
                using (var json = new JsonTextWriter(writer))
                {
                    // The array is opened before the listing call. If ListItemsAsync throws, part
                    // of the response may already have been written.
                    json.WriteStartArray();
                    var files = await feed.ListItemsAsync(dir, recursive).ConfigureAwait(false);
                    foreach (var f in files)
                    {
                        WriteItemMetadata(feed, json, f);
                    }
                    json.WriteEndArray();
                }
            }
            else if (context.Request.HttpMethod == "POST" || context.Request.HttpMethod == "PUT")
            {
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Publish, feed.FeedId);
                await feed.CreateDirectoryAsync(dir).ConfigureAwait(false);
                context.Response.StatusCode = 201;
            }

            // Methods other than GET, POST and PUT fall through and still return true, with
            // nothing done.
            return true;
        }
    }
}

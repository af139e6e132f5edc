/*
 * Handles the dir/ sub-route of an asset feed: GET lists a directory's items as a JSON array,
 * optionally recursive, and POST or PUT creates the directory, each after its own feed privilege
 * check. Requests with other methods are still claimed and end without any action.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Newtonsoft.Json;
using ProGetFeeds = Privobex.ProGet.Feeds.Assets;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets;

internal sealed class AssetDirectoryHandler : AssetSubHandler
{
    protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ProGetFeeds.AssetFeed feed, string relativeUrl)
    {
        if (!relativeUrl.StartsWith("dir/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "dir", StringComparison.OrdinalIgnoreCase))
            return false;

        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        // Stripped and unescaped like the content route, e.g. "dir/a%2Fb/" becomes "a/b" and bare
        // "dir" gives an empty name.
        string directoryName = Uri.UnescapeDataString(relativeUrl["dir".Length..].Trim('/'));
        if (context.Request.HttpMethod == "GET")
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedList, feed.FeedId);
            context.Response.AddCacheResponseHeaders(HttpCacheability.NoCache);

            // Only the exact value "true", in any case, enables a recursive listing.
            bool recursive = string.Equals(context.Request.QueryString["recursive"], "true", StringComparison.OrdinalIgnoreCase);

            context.Response.ContentType = "application/json";
            using (var stream = context.GetOutputStreamWithCompression())
            using (var writer = new System.IO.StreamWriter(stream, PrivobexLib.UTF8Encoding))
            using (var json = new JsonTextWriter(writer))
            {
                // The array is opened before the items are fetched, and each item's metadata goes
                // out through the compressed stream as it is written.
                json.WriteStartArray();

                var items = await feed.ListItemsAsync(directoryName, recursive);
                foreach (var item in items)
                    WriteItemMetadata(feed, json, item);

                json.WriteEndArray();
            }
        }
        else if (context.Request.HttpMethod == "POST" || context.Request.HttpMethod == "PUT")
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedUpload, feed.FeedId);

            await feed.CreateDirectoryAsync(directoryName);
            context.Response.StatusCode = 201;
        }

        return true;
    }
}

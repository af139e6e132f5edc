/*
 * Reads and updates asset metadata at "metadata/<path>". GET and HEAD write the item's JSON
 * through the shared WriteItemMetadata. POST reads a JSON object and applies any content-type,
 * cache-header and user-metadata changes inside one database transaction. Any other method gets a
 * 405.
 */
using System.Text;
using Privobex.Data;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets;

internal sealed class AssetMetadataHandler : AssetSubHandler
{
    protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Assets.AssetFeed feed, string relativeUrl)
    {
        if (!relativeUrl.StartsWith("metadata/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "metadata", StringComparison.OrdinalIgnoreCase))
            return false;

        // For example, "metadata/img%20s/a.png" becomes the asset path "img s/a.png".
        var path = Uri.UnescapeDataString(relativeUrl.Substring("metadata".Length).Trim('/'));
        await HandleHttpMethod(context, apiContext, feed, path);
        return true;
    }
    private static Task HandleHttpMethod(AhHttpContext context, WebApiContext apiContext, Feeds.Assets.AssetFeed feed, string path)
    {
        return context.Request.HttpMethod switch
        {
            "GET" or "HEAD" => GetMetadataAsync(context, apiContext, feed, path),
            "POST" => UpdateMetadataAsync(context, apiContext, feed, path),
            _ => throw new HttpException(405, "Only GET or POST is supported for this URL.")
        };
    }
    private static async Task GetMetadataAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Assets.AssetFeed feed, string url)
    {
        // Reading needs ViewFeedDetails, while updating needs EditAsset.
        apiContext.ValidatePrivileges(ProGetSecuredTask.ViewFeedDetails, feed.FeedId);

        var item = await feed.GetItemAsync(url);
        if (item == null)
            throw new HttpException(404, "Asset not found.");

        context.Response.ContentType = "application/json";
        // Because of the using declaration, the writer is disposed only when the method ends,
        // after WriteItemMetadata has written the whole object.
        using var json = new JsonTextWriter(new StreamWriter(context.GetOutputStreamWithCompression(), PrivobexLib.UTF8Encoding));
        WriteItemMetadata(feed, json, item);
    }
    private static async Task UpdateMetadataAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Assets.AssetFeed feed, string url)
    {
        apiContext.ValidatePrivileges(ProGetSecuredTask.EditAsset, feed.FeedId);

        var item = await feed.GetItemAsync(url) ?? throw new HttpException(404, "Asset not found.");

        using var reader = new JsonTextReader(new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding));
        // The body must be a JSON object, or JObject.Load throws before any database work starts.
        var user = JObject.Load(reader);

        var contentType = (string?)user.Property("type");

        using var db = new Context();

        // Every update below is committed together. If any step throws, CommitTransaction is not
        // reached.
        db.BeginTransaction();

        // The content type is stored only for files, and only when the body supplies a value that
        // differs from the current one.
        if (!item.IsDirectory && contentType != null && contentType != item.ContentType)
        {
            await db.Assets_CreateOrUpdateItemAsync(
                feedId: feed.FeedId,
                assetId: item.Id,
                contentType: contentType,
                lastUpdated: DateTime.UtcNow
            );
        }

        var cacheHeader = user.Property("cacheHeader")?.Value as JObject;
        if (cacheHeader != null)
        {
            var type = (string?)cacheHeader.Property("type");
            if (!string.IsNullOrWhiteSpace(type))
            {
                // Matching ignores case and surrounding spaces. For example,
                // {"type":"TTL","value":"3600"} stores a max age of 3600, and a value int.Parse
                // rejects throws. Any other type name, such as "Inherit", stores an empty string.
                var cacheConfigXml = type.Trim().ToLower() switch
                {
                    "nocache" => Persistence.SerializeToPersistedObjectXml(new DoNotCacheCacheConfiguration()),
                    "ttl" => Persistence.SerializeToPersistedObjectXml(new MaxAgeCacheConfiguration { MaxAge = int.Parse((string)cacheHeader.Property("value")!) }),
                    "custom" => Persistence.SerializeToPersistedObjectXml(new CustomCacheConfiguration { CacheControl = (string?)cacheHeader.Property("value") }),
                    _ => ""
                };

                await db.Assets_CreateOrUpdateItemAsync(
                    feedId: feed.FeedId,
                    assetId: item.Id,
                    cacheConfigXml: cacheConfigXml,
                    lastUpdated: DateTime.UtcNow
                );
            }
        }

        var metadata = user.Property("userMetadata")?.Value as JObject;
        if (metadata != null)
        {
            // Only the exact string "replace" sets the flag. Any other value, or no value, passes
            // false.
            var replace = (string?)user.Property("userMetadataUpdateMode") == "replace";

            await db.Assets_UpdateUserMetadataAsync(item.Id, ToMetadataTable(metadata), (YNIndicator)replace);
        }


        db.CommitTransaction();

        // Turns each property of the userMetadata object into one table row. The object form
        // {"b":{"value":"2","includeInResponseHeader":true}} gives a row with Key_Name "b",
        // Value_Text "2" and the header flag true. This is the same shape WriteItemMetadata writes
        // for header-flagged entries.
        static IEnumerable<AssetItemMetadataEntry> ToMetadataTable(JObject userDataObj)
        {
            foreach (var item in userDataObj.Properties())
            {
                var override_name_row = new AssetItemMetadataEntry
                {
                    Key_Name = item.Name,
                    Value_Text = ""
                };
                if (item.Value is JObject obj)
                {
                    // A missing value becomes an empty string, and a missing header flag becomes
                    // false.
                    override_name_row.Value_Text = (string?)obj.Property("value") ?? string.Empty;
                    override_name_row.IncludeInResponseHeader_Boolean = (bool?)obj.Property("includeInResponseHeader") ?? false;
                }
                else
                {
                    override_name_row.Value_Text = (string?)item ?? string.Empty;
                }

                yield return override_name_row;
            }
        }
    }
}

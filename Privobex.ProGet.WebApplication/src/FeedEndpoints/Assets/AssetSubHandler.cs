/*
 * Base type for the asset feed's sub-handlers. The public ProcessRequestAsync forwards to the
 * derived TryProcessRequestAsync, whose result tells whether the URL was claimed. It also provides
 * WriteItemMetadata, which writes one asset item as a JSON object; the metadata GET endpoint
 * returns this object.
 */
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Utility;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets;

internal abstract class AssetSubHandler
{
    protected abstract Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Assets.AssetFeed feed, string relativeUrl);

    public Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Assets.AssetFeed feed, string relativeUrl)
    {
        return TryProcessRequestAsync(context, apiContext, feed, relativeUrl);
    }


    /// <summary>
    /// Optional fields are left out when empty. For a file, "type" and a download "content" URL are
    /// written. For a folder, "type" is "dir".
    /// </summary>
    protected static void WriteItemMetadata(Feeds.Assets.AssetFeed feed, JsonTextWriter json, Feeds.Assets.AssetItem item)
    {
        json.WriteStartObject();

        json.WriteProperty("name", item.Name);
        if (!string.IsNullOrEmpty(item.ContainerPath))
            json.WriteProperty("parent", item.ContainerPath!.Trim('/'));
        if (item.Size.HasValue)
            json.WriteProperty("size", item.Size.Value);

        if (item.IsDirectory)
        {
            json.WriteProperty("type", "dir");
        }
        else
        {
            // When no content type is stored, it is derived from the item's file name.
            json.WriteProperty("type", item.ContentType ?? Privobex.Web.MimeMapping.GetMimeMapping(item.Name));
            // For example, FullName "/docs/a b.txt" gives the base URL followed by
            // "content/docs/a%20b.txt".
            json.WriteProperty("content", feed.ProGetBaseUrl + "content/" + Uri.EscapeUriString(item.FullName.Trim('/')));
        }
        if (item.MD5 != null)
            json.WriteProperty("md5", item.MD5.ToString());
        if (item.SHA1 != null)
            json.WriteProperty("sha1", item.SHA1.ToString());
        if (item.SHA256 != null)
            json.WriteProperty("sha256", item.SHA256.ToString());
        if (item.SHA512 != null)
            json.WriteProperty("sha512", item.SHA512.ToString());

        json.WriteProperty("created", item.Created.UtcDateTime);
        // An item never modified reports its creation time as "modified".
        json.WriteProperty("modified", (item.Modified ?? item.Created).UtcDateTime);

        if (item.UserMetadata != null && item.UserMetadata.Count > 0)
        {
            json.WritePropertyName("userMetadata");
            json.WriteStartObject();
            foreach (var mdInfo in item.UserMetadata)
            {
                json.WritePropertyName(mdInfo.Key_Name);
                // Header-flagged entries are written as {"value","includeInResponseHeader"}
                // objects, and the rest as bare strings.
                if (mdInfo.IncludeInResponseHeader_Boolean)
                {
                    json.WriteStartObject();
                    json.WriteProperty("value", mdInfo.Value_Text);
                    json.WriteProperty("includeInResponseHeader", mdInfo.IncludeInResponseHeader_Boolean);
                    json.WriteEndObject();
                }
                else
                {
                    json.WriteValue(mdInfo.Value_Text);
                }
            }
            json.WriteEndObject();
        }

        if (!string.IsNullOrWhiteSpace(item.CacheConfigurationXML))
        {
            var serializeWithEncryption = Persistence.TryDeserializeFromPersistedObjectXml<CacheConfiguration>(item.CacheConfigurationXML, out _, true);
            json.WritePropertyName("cacheHeader");
            json.WriteStartObject();
            // The type names written here match, ignoring case, the "nocache", "ttl" and "custom"
            // names the metadata POST accepts. The null-forgiving operator assumes
            // CacheConfigutration is set whenever the XML is not blank.
            if (item.CacheConfigutration!.Value is DoNotCacheCacheConfiguration)
            {
                json.WriteProperty("type", "NoCache");
            }
            else if (item.CacheConfigutration.Value is MaxAgeCacheConfiguration maxAge)
            {
                json.WriteProperty("type", "TTL");
                json.WriteProperty("value", maxAge.MaxAge);
            }
            else if (item.CacheConfigutration.Value is CustomCacheConfiguration custom)
            {
                json.WriteProperty("type", "Custom");
                json.WriteProperty("value", custom.CacheControl);
            }
            else
            {
                json.WriteProperty("type", "Inherit");
            }
            json.WriteEndObject();
        }
        else
        {

            // With no stored configuration, "Inherit" is reported, so "cacheHeader" is present in
            // every response.
            json.WritePropertyName("cacheHeader");
            json.WriteStartObject();
            json.WriteProperty("type", "Inherit");
            json.WriteEndObject();
        }

        json.WriteEndObject();
    }
}

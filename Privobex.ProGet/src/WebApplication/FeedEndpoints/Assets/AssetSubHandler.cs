/*
 * Base for the asset feed's subhandlers. AssetFeedHandler calls the public ProcessRequestAsync,
 * which forwards to the TryProcessRequestAsync each subclass implements; returning false means the
 * request was not claimed and the next subhandler is tried. The shared WriteItemMetadata writes
 * the JSON shape that AssetMetadataHandler both returns and accepts for updates.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Newtonsoft.Json;
namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets
{
    internal abstract class AssetSubHandler
    {
        protected AssetSubHandler() 
        { 
        }

        public Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string relativeUrl) => TryProcessRequestAsync(context, apiContext, feed, relativeUrl);

        protected abstract Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string relativeUrl);

        /// <summary>
        /// Writes one JSON object. Optional fields such as parent, size and the hashes are left out
        /// when empty or null rather than written as null.
        /// </summary>
        protected static void WriteItemMetadata(AssetFeed feed, JsonTextWriter json, AssetItem item)
        {
            json.WriteStartObject();
            json.WriteProperty("name", item.Name);
            if (!string.IsNullOrEmpty(item.ContainerPath))
                json.WriteProperty("parent", item.ContainerPath.Trim('/'));
            
            if (item.Size != null)
                json.WriteProperty("size", item.Size.Value);
            
            // Directories get type "dir" and no content link. Files get their stored content type,
            // or one derived from the name by MimeMapping, plus a URL under the feed's content
            // path with the full name escaped.
            if (item.IsDirectory)
            {
                json.WriteProperty("type", "dir");
            }
            else
            {
                json.WriteProperty("type", item.ContentType ?? Privobex.Web.MimeMapping.GetMimeMapping(item.Name));
                json.WriteProperty("content", feed.ProGetBaseUrl + "content/" + System.Uri.EscapeUriString(item.FullName.Trim('/')));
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
            // An item that was never modified reports its creation time as modified.
            json.WriteProperty("modified", (item.Modified ?? item.Created).UtcDateTime);

            if (item.UserMetadata != null && item.UserMetadata.Count > 0)
            {
                json.WritePropertyName("userMetadata");
                json.WriteStartObject();
                foreach (var entry in item.UserMetadata)
                {
                    json.WritePropertyName(entry.Key_Name);
                    // An entry uses the object form only when its header flag is set and otherwise
                    // writes just its value, matching the two forms EnumerateUserMetadata reads.
                    if (entry.IncludeInResponseHeader_Boolean)
                    {
                        json.WriteStartObject();
                        json.WriteProperty("value", entry.Value_Text);
                        json.WriteProperty("includeInResponseHeader", entry.IncludeInResponseHeader_Boolean);
                        json.WriteEndObject();
                    }
                    else
                    {
                        json.WriteValue(entry.Value_Text);
                    }
                }
                json.WriteEndObject();
            }

            // cacheHeader is always present: blank XML and an unrecognized configuration both
            // report Inherit. The type names written here match the ones UpdateMetadataAsync
            // accepts after lower-casing.
            if (!string.IsNullOrWhiteSpace(item.CacheConfigurationXML))
            {
                json.WritePropertyName("cacheHeader");
                json.WriteStartObject();

                if (item.CacheConfigutration.Value is DoNotCacheCacheConfiguration)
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
                json.WritePropertyName("cacheHeader");
                json.WriteStartObject();
                json.WriteProperty("type", "Inherit");
                json.WriteEndObject();
            }

            json.WriteEndObject();
        }
    }
}

/*
 * Reads and updates the metadata of a single asset under the metadata path. GET and HEAD return
 * the JSON written by WriteItemMetadata, POST applies a JSON body of the same shape, and any other
 * method gets a 405. An update can change a file's content type, its cache header setting and its
 * user metadata. All of these run inside one database transaction, which is committed only after
 * every requested change has been written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets
{
    internal sealed class AssetMetadataHandler : AssetSubHandler
    {
        protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string relativeUrl)
        {
            if (!relativeUrl.StartsWith("metadata/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "metadata", StringComparison.OrdinalIgnoreCase))
                return false;

            var url = Uri.UnescapeDataString(relativeUrl.Substring("metadata".Length).Trim('/'));

            await HandleHttpMethod(context, apiContext, feed, url);
            // Once the path matches, the request is claimed even for unsupported methods, because
            // the 405 is thrown rather than returned as false.
            return true;
        }

        private static Task HandleHttpMethod(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string path)
        {
            return context.Request.HttpMethod switch
            {
                "GET" or "HEAD" => GetMetadataAsync(context, apiContext, feed, path),
                "POST" => UpdateMetadataAsync(context, apiContext, feed, path),
                _ => throw new HttpException(405, "Only GET or POST is supported for this URL."),
            };
        }

        private static async Task GetMetadataAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string url)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.Backup_Read, feed.FeedId);
            var item = await feed.GetItemAsync(url) ?? throw new HttpException(404, "Asset not found.");

            context.Response.ContentType = "application/json";
            // The using declaration disposes the writer when the method ends, which flushes the
            // buffered JSON into the possibly compressed output stream.
            using var writer = new JsonTextWriter(new StreamWriter(context.GetOutputStreamWithCompression(), PrivobexLib.UTF8Encoding));
            WriteItemMetadata(feed, writer, item);
        }

        private static async Task UpdateMetadataAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string url)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.Backup_Restore, feed.FeedId);

            var item = await feed.GetItemAsync(url);
            if (item == null)
                throw new HttpException(404, "Asset not found.");

            // An example body:
            // {"type":"text/plain","cacheHeader":{"type":"TTL","value":"3600"},"userMetadata":{"owner":"ops"}}.
            // Each of the three parts is optional and is applied only when present.
            using (var reader = new JsonTextReader(new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding)))
            {
                var userDataObj = JObject.Load(reader);
                var expectedType = (string)userDataObj.Property("type");

                using var db = new Context();
                db.BeginTransaction();

                // The content type is rewritten only for files, and only when the requested type
                // differs from the stored one.
                if (!item.IsDirectory && expectedType != null && expectedType != item.ContentType)
                {
                    await db.Assets_CreateOrUpdateItemAsync(
                        feed.FeedId,
                        null,
                        ContentType_Text: expectedType,
                        id: item.Id,
                        LastUpdated_Date: DateTime.UtcNow
                    );
                }

                if (userDataObj.Property("cacheHeader")?.Value is JObject cacheHeaderObj)
                {
                    var type = (string)cacheHeaderObj.Property("type");
                    if (!string.IsNullOrWhiteSpace(type))
                    {
                        // The type is trimmed and lower-cased, so "TTL" as written by
                        // WriteItemMetadata matches "ttl". For ttl, a value of "3600" is parsed as
                        // an int into MaxAge. Inherit and any unknown type store an empty string,
                        // and a blank or missing type skips the update altogether.
                        var cac = type.Trim().ToLower() switch
                        {
                            "nocache" => Persistence.SerializeToPersistedObjectXml(new DoNotCacheCacheConfiguration()),
                            "ttl" => Persistence.SerializeToPersistedObjectXml(new MaxAgeCacheConfiguration { MaxAge = int.Parse((string)cacheHeaderObj.Property("value")) }),
                            "custom" => Persistence.SerializeToPersistedObjectXml(new CustomCacheConfiguration { CacheControl = (string)cacheHeaderObj.Property("value")}),
                            "inherit" => "",
                            _ => "",
                        };

                        await db.Assets_CreateOrUpdateItemAsync(feed.FeedId, null, id: item.Id, LastUpdated_Date: DateTime.UtcNow, CacheConfigurationXML_Text: cac);
                    }
                }

                if (userDataObj.Property("userMetadata")?.Value is JObject userMetadataObj)
                {
                    // The comparison is exact and case-sensitive; any other value, or none, passes
                    // false.
                    var replace = (string)userDataObj.Property("userMetadataUpdateMode") == "replace";
                    await db.Assets_UpdateUserMetadataAsync(item.Id, EnumerateUserMetadata(userMetadataObj), replace);
                }

                // If any step above throws, this commit is skipped.
                db.CommitTransaction();
            }
        }

        /// <summary>
        /// Each property becomes one entry, either from a plain value such as "owner":"ops" or from
        /// an object such as "tag":{"value":"x","includeInResponseHeader":true}. A missing value
        /// becomes an empty string and a missing flag becomes false. Entries are produced lazily,
        /// as the consumer enumerates them.
        /// </summary>
        internal static IEnumerable<AssetItemMetadataEntry> EnumerateUserMetadata(JObject userDataObj)
        {
            foreach (var prop in userDataObj.Properties())
            {
                var entry = new AssetItemMetadataEntry
                {
                    Key_Name = prop.Name,
                    Value_Text = ""
                };

                if (prop.Value is JObject obj)
                {
                    entry.Value_Text = (string)obj.Property("value") ?? "";
                    entry.IncludeInResponseHeader_Boolean = (bool?)obj.Property("includeInResponseHeader") ?? false;
                }
                else
                {
                    entry.Value_Text = (string)prop ?? "";
                }

                yield return entry;
            }
        }
    }
}

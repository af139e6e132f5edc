/*
 * Serves a feed's package-storage settings as JSON and saves them. A GET or HEAD without a feed
 * lists the selectable storage types: a fixed "disk" entry plus each FileSystem extension found
 * through ExtensionsManager, with property metadata read from attributes by reflection. With a
 * feed, it reports which type that feed uses and the type's current values. POST takes the same
 * id/properties shape and writes either a disk path or a serialized FileSystem back to the feed.
 * GetFileSystemId links the two sides, because the id that GET emits is what POST matches a type
 * against.
 */
using System.Buffers.Text;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions.FileSystems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.PageFree;
using DescriptionAttribute = System.ComponentModel.DescriptionAttribute;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement;

[CanonicalUrl("/api/storage")]
/// <summary>
/// API handler for `/api/storage`
/// </summary>
internal sealed class FeedStorageApiHandler : ProGetApiKeySecuredHandler
{
    protected override Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        // GET and HEAD share one branch and write the same body to output.
        switch (context.Request.HttpMethod)
        {
            case "GET":
            case "HEAD":
            {
                context.Response.ContentType = "application/json";

                // Disposing the writer at the end of the block flushes the buffered JSON to
                // output.
                using var json = new Utf8JsonWriter(output);

                // A missing feed argument and an empty one both select the catalogue listing,
                // whose admin privilege is checked without a feed id.
                if (context.Request.QueryString["feed"] is not { Length: > 0 } feedToGet)
                {
                    // no feed was specified. Return a list of the possible storage types.
                    apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Feed_Admin);

                    json.WriteStartArray();

                    // list the default type
                    json.WriteStartObject();
                    // The disk entry is written by hand and exposes only StoragePath. Its id must
                    // stay "disk", because the per-feed GET and the POST branch compare against
                    // that literal.
                    json.WriteString("id", "disk");
                    json.WriteString("name", "Local disk");
                    json.WriteString("description", "Storage path on the local file system or network share.");
                    json.WriteStartObject("properties");
                        json.WriteStartObject("StoragePath");
                        json.WriteString("name", "Storage path");
                        json.WriteString("description", "Local file system path or network share.");
                        json.WriteString("placeholder", "managed by ProGet");
                        json.WriteEndObject();
                    json.WriteEndObject();
                    json.WriteEndObject();

                    // list all other implementations of FileSystem
                    foreach (var t in GetFileSystemTypes())
                    {
                        json.WriteStartObject();
                        // Name and description are written only when the type carries non-empty
                        // attributes, so a client must accept entries without those keys.
                        json.WriteString("id", GetFileSystemId(t));
                        var displayName = t.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
                        if (!string.IsNullOrEmpty(displayName))
                            json.WriteString("name", displayName);
                        var description = t.GetCustomAttribute<DescriptionAttribute>()?.Description;
                        if (!string.IsNullOrEmpty(description))
                            json.WriteString("description", description);
                        
                        json.WriteStartObject("properties");
                        // Each persistent property becomes a key under properties. The required,
                        // type and placeholder keys appear only when an attribute or a bool type
                        // calls for them, so a non-bool property has no type key.
                        foreach (var p in Persistence.GetPersistentProperties(t, false))
                        {
                            json.WriteStartObject(p.Name);

                            if (Attribute.IsDefined(p, typeof(RequiredAttribute)))
                                json.WriteBoolean("required", true);

                            displayName = p.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
                            if (!string.IsNullOrEmpty(displayName))
                                json.WriteString("name", displayName);
                            description = p.GetCustomAttribute<DescriptionAttribute>()?.Description;
                            if (!string.IsNullOrEmpty(description))
                                json.WriteString("description", description);
                            if (p.PropertyType == typeof(bool))
                                json.WriteString("type", "boolean");
                            var placeholder = p.GetCustomAttribute<PlaceholderTextAttribute>()?.Text;
                            if (!string.IsNullOrEmpty(placeholder))
                                json.WriteString("placeholder", placeholder);

                            json.WriteEndObject();
                        }

                        json.WriteEndObject();
                        json.WriteEndObject();
                    }

                    json.WriteEndArray();
                    return Task.CompletedTask;
                }
                else
                {
                    // specific feed: GET current status of a file system
                    var feed = DB.Feeds_GetFeed(null, feedToGet) ?? throw new HttpException(404, $"Feed {feedToGet} not found.");

                    apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Feed_Admin, feed.Feed_Id);

                    json.WriteStartObject();

                    // An empty configuration, or one whose exact type is DirectoryFileSystem, is
                    // reported as disk. The feed's path override is sent as StoragePath and may be
                    // null.
                    if (string.IsNullOrEmpty(feed.PackageStoreConfiguration_Xml) || Persistence.IsExactType<DirectoryFileSystem>(feed.PackageStoreConfiguration_Xml))
                    {
                        json.WriteString("id", "disk");
                        json.WriteStartObject("properties");
                        json.WriteString("StoragePath", feed.FeedPathOverride_Text);
                        json.WriteEndObject();
                    }
                    else
                    {
                        // The deserialized store is disposable, so it is released once its values
                        // are written.
                        using var ps = Persistence.DeserializeFromPersistedObjectXml<FileSystem>(feed.PackageStoreConfiguration_Xml, true);

                        json.WriteString("id", GetFileSystemId(ps.GetType()));
                        json.WriteStartObject("properties");

                        // Values follow persistent-property order. Bools are written as JSON
                        // booleans, encrypted properties as the fixed mask "*****" instead of
                        // their value, and anything else as its ToString text or null.
                        foreach (var p in Persistence.GetPersistentProperties(ps.GetType(), false))
                        {
                            json.WritePropertyName(p.Name);
                            if (p.PropertyType == typeof(bool))
                                json.WriteBooleanValue((bool)p.GetValue(ps));
                            else if (p.GetCustomAttribute<PersistentAttribute>().Encrypted)
                                json.WriteStringValue("*****");
                            else
                                json.WriteStringValue(p.GetValue(ps)?.ToString());
                        }

                        json.WriteEndObject();
                    }

                    json.WriteEndObject();
                }
            }
            break;
            case "POST":
            {
                // POST is an upsert; it works for creating a new store OR updating an existing one.
                using var doc = JsonDocument.Parse(context.Request.InputStream);

                if (context.Request.QueryString["feed"] is not { Length: > 0 } feedName)
                    throw new HttpException(400, "Missing required query argument: feed");

                var feed = DB.Feeds_GetFeed(null, feedName) ?? throw new HttpException(404, $"Feed {feedName} not found.");

                // Saving needs the feed security privilege for this feed, not the admin privilege
                // that the GET branches check.
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Feed_Security, feed.Feed_Id);

                // The root must be an object whose id is a string. The properties key is optional;
                // when it is absent, propertiesProp stays default with ValueKind Undefined, which
                // is why later reads test for Object first.
                if (doc.RootElement is not { ValueKind: JsonValueKind.Object } body || !body.TryGetProperty("id", out var idProp) || idProp.ValueKind != JsonValueKind.String)
                    throw new HttpException(400, "Expected JSON object with id (string) property.");

                if (body.TryGetProperty("properties", out var propertiesProp) && propertiesProp.ValueKind != JsonValueKind.Object)
                    throw new HttpException(400, "properties property must be an object");

                var id = idProp.GetString();

                // Ids compare case-insensitively, so "Disk" also selects the local-disk branch.
                if (string.Equals(id, "disk", StringComparison.OrdinalIgnoreCase))
                {
                    // this is set to the old type, or it is changed to the old type. Save the path (which could be "" meaning reset)
                    string? path = null;
                    if (propertiesProp.ValueKind == JsonValueKind.Object && propertiesProp.TryGetProperty("StoragePath", out var storagePathProp))
                    {
                        switch (storagePathProp.ValueKind)
                        {
                            case JsonValueKind.String: break;
                            case JsonValueKind.Null: break;
                            default: throw new HttpException(400, "StoragePath property must be a string.");
                        }

                        // GetString returns null for a JSON null. A null StoragePath and an
                        // omitted one therefore both end up as an empty path, as does "" itself.
                        path = storagePathProp.GetString();
                    }

                    // Clearing the configuration XML is what makes the per-feed GET report this
                    // feed as disk again.
                    DB.Feeds_SetFeedProperty(
                        feedId: feed.Feed_Id,
                        storagePath: path ?? string.Empty,
                        packageStoreConfiguration_Xml: string.Empty
                    );
                }
                else
                {
                    // The id is matched against the same derived ids that GET lists. If two types
                    // reduce to one id, the first one enumerated wins; an unlisted id is a 400.
                    var type = GetFileSystemTypes().FirstOrDefault(c => string.Equals(GetFileSystemId(c), id, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(400, "Unknown storage type id: " + id);

                    // A fresh instance is built, so any persistent property left out of
                    // "properties" keeps the type's default rather than its previously saved
                    // value, including encrypted ones.
                    using var ps = (FileSystem)Activator.CreateInstance(type)!;
                    // The feed's stored store, whose encrypted values the GET branch sends as "*****".
                    using var stored = Persistence.DeserializeFromPersistedObjectXml<FileSystem>(feed.PackageStoreConfiguration_Xml);

                    // Only keys named exactly like a persistent property are read. Unknown keys in
                    // properties are ignored, and a JSON null leaves the type's default in place.
                    foreach (var p in Persistence.GetPersistentProperties(ps.GetType(), false))
                    {
                        if (propertiesProp.ValueKind == JsonValueKind.Object && propertiesProp.TryGetProperty(p.Name, out var property))
                        {
                            switch (property.ValueKind)
                            {
                                case JsonValueKind.True:
                                case JsonValueKind.False:
                                    p.SetValue(ps, property.GetBoolean());
                                    break;
                                case JsonValueKind.Undefined:
                                case JsonValueKind.Null:
                                    break;
                                // The mask posted back for an encrypted value keeps the stored secret.
                                case JsonValueKind.String when property.GetString() == "*****" && p.GetCustomAttribute<PersistentAttribute>().Encrypted && stored?.GetType() == type:
                                    p.SetValue(ps, p.GetValue(stored));
                                    break;
                                // Strings arrive here as their value, and other kinds, such as
                                // numbers, as their raw JSON text. A mask that failed the guard
                                // above, for example after switching to another type, is saved as
                                // the literal text "*****".
                                default:
                                    p.SetValue(ps, property.ToString());
                                    break;
                            }
                        }
                    }

                    // The path override is cleared, so the feed keeps only the serialized store.
                    DB.Feeds_SetFeedProperty(
                        feedId: feed.Feed_Id,
                        storagePath: string.Empty,
                        packageStoreConfiguration_Xml: Persistence.SerializeToPersistedObjectXml(ps)
                    );
                }
            }
            break;
            default:
                throw new HttpException(405, "Only GET, HEAD, or POST are valid for this API.");   
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Get a single word, lower case id from the type name, i.e. MongoDBFileSystem -> mongodb
    /// </summary>
    private static string GetFileSystemId(Type type)
    {
        // Example: a type named AzureBlobFileSystem yields "azureblob", and a type without the
        // suffix, such as Archive, only changes case to "archive".
        const string Suffix = "FileSystem";
        var id = type.Name;
        if (id.EndsWith(Suffix))
            id = id[..^Suffix.Length];

        return id.ToLowerInvariant();
    }

    private static IEnumerable<Type> GetFileSystemTypes()
    {
        // Types from the assembly named proget are filtered out. The catalogue listing and the
        // POST type lookup both use this list, so the two stay in step.
        return ExtensionsManager.GetComponentsByBaseClass<FileSystem>().Where(t => t.ComponentType.Assembly.GetName().Name != "proget").Select(c => c.ComponentType);
    }
}

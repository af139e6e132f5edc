/*
 * Serves the feed storage API. GET or HEAD without a feed query describes every selectable storage
 * type as JSON. GET or HEAD with a feed reports that feed's current storage choice and values, and
 * POST replaces it. Storage types come from extension components derived from FileSystem. Their
 * editable fields are found by reflection over persistent properties and the display name,
 * description, required and placeholder attributes on them. Reading and writing both map the
 * built-in "disk" choice to the feed's path override text and any other choice to serialized store
 * XML, so the two feed columns are set as a pair.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.FileSystems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement;

[CanonicalUrl("/api/storage")]
internal sealed class FeedStorageApiHandler : ProGetApiKeySecuredHandler
{
    /// <summary>
    /// Runs synchronously: each branch either writes its JSON or throws before the completed task
    /// is returned.
    /// </summary>
    protected override Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        if (context.Request.HttpMethod is "GET" or "HEAD")
        {
            context.Response.ContentType = "application/json";
            // The writer is disposed when this branch ends, which flushes the buffered JSON into
            // the output stream.
            using var jsonWriter = new Utf8JsonWriter(output);

            // An absent or empty feed query selects the type listing; any other value must name an
            // existing feed.
            var feedName = context.Request.QueryString["feed"];
            if (string.IsNullOrEmpty(feedName))
            {
                // The listing is not tied to a feed, so ManageFeed is checked without a feed id
                // here.
                apiContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed);

                jsonWriter.WriteStartArray();

                // The disk entry is written by hand rather than from a component type, with
                // StoragePath as its only property, and it always comes first in the array.
                jsonWriter.WriteStartObject();
                jsonWriter.WriteString("id", "disk");
                jsonWriter.WriteString("name", "Local disk");
                jsonWriter.WriteString("description", "Storage path on the local file system or network share.");
                jsonWriter.WriteStartObject("properties");
                jsonWriter.WriteStartObject("StoragePath");
                jsonWriter.WriteString("name", "Storage path");
                jsonWriter.WriteString("description", "Local file system path or network share.");
                jsonWriter.WriteString("placeholder", "managed by ProGet");
                jsonWriter.WriteEndObject();
                jsonWriter.WriteEndObject();
                jsonWriter.WriteEndObject();

                foreach (var fsType in GetFileSystemTypes())
                {
                    jsonWriter.WriteStartObject();
                    // Ids come from GetFileSystemId, and POST matches its id against the same
                    // derived names.
                    jsonWriter.WriteString("id", GetFileSystemId(fsType));
                    var fsName = fsType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
                    if (!string.IsNullOrEmpty(fsName))
                        jsonWriter.WriteString("name", fsName);
                    var fsDescription = fsType.GetCustomAttribute<DescriptionAttribute>()?.Description;
                    if (!string.IsNullOrEmpty(fsDescription))
                        jsonWriter.WriteString("description", fsDescription);

                    // Each persistent property becomes a key named after the property. It holds
                    // only the metadata present: required, name, description, placeholder, and a
                    // type key set to boolean only for bool properties.
                    jsonWriter.WriteStartObject("properties");
                    foreach (var property in Serialization.Persistence.GetPersistentProperties(fsType, false))
                    {
                        jsonWriter.WriteStartObject(property.Name);
                        if (property.IsDefined(typeof(Privobex.Documentation.RequiredAttribute)))
                            jsonWriter.WriteBoolean("required", true);
                        var propertyName = property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
                        if (!string.IsNullOrEmpty(propertyName))
                            jsonWriter.WriteString("name", propertyName);
                        var propertyDescription = property.GetCustomAttribute<DescriptionAttribute>()?.Description;
                        if (!string.IsNullOrEmpty(propertyDescription))
                            jsonWriter.WriteString("description", propertyDescription);
                        if (property.PropertyType == typeof(bool))
                            jsonWriter.WriteString("type", "boolean");
                        var propertyPlaceholder = property.GetCustomAttribute<Privobex.Documentation.PlaceholderTextAttribute>()?.Text;
                        if (!string.IsNullOrEmpty(propertyPlaceholder))
                            jsonWriter.WriteString("placeholder", propertyPlaceholder);
                        jsonWriter.WriteEndObject();
                    }

                    jsonWriter.WriteEndObject();
                    jsonWriter.WriteEndObject();
                }

                jsonWriter.WriteEndArray();
            }
            else
            {
                // A missing feed becomes a 404 before any privilege check, so the feed must exist
                // before rights on it are tested.
                var feed = DB.Feeds_GetFeed(null, feedName) ?? throw new HttpException(404, $"Feed {feedName} not found.");
                apiContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feed.Feed_Id);

                jsonWriter.WriteStartObject();

                // An empty configuration and a stored DirectoryFileSystem are both reported as
                // disk, with StoragePath taken from the path override column and not from the XML.
                if (string.IsNullOrEmpty(feed.PackageStoreConfiguration_Xml) || Serialization.Persistence.IsExactType<DirectoryFileSystem>(feed.PackageStoreConfiguration_Xml))
                {
                    jsonWriter.WriteString("id", "disk");
                    jsonWriter.WriteStartObject("properties");
                    jsonWriter.WriteString("StoragePath", feed.FeedPathOverride_Text);
                    jsonWriter.WriteEndObject();
                }
                else
                {
                    // Other stores are rebuilt from their XML to read current values, and the
                    // instance is disposed at the end of this block.
                    using var fs = Serialization.Persistence.DeserializeFromPersistedObjectXml<FileSystem>(feed.PackageStoreConfiguration_Xml, true);
                    jsonWriter.WriteString("id", GetFileSystemId(fs.GetType()));
                    jsonWriter.WriteStartObject("properties");

                    foreach (var property in Serialization.Persistence.GetPersistentProperties(fs.GetType(), false))
                    {
                        jsonWriter.WritePropertyName(property.Name);
                        // Booleans are written as JSON booleans and other values as their ToString
                        // text, or null when unset. This matches the value kinds POST accepts
                        // back.
                        if (property.PropertyType == typeof(bool))
                            jsonWriter.WriteBooleanValue((bool)property.GetValue(fs));
                        else if (property.GetCustomAttribute<Serialization.PersistentAttribute>().Encrypted)
                            jsonWriter.WriteStringValue("*****"); // identifies there is a value but don't make it editable
                        else
                            jsonWriter.WriteStringValue(property.GetValue(fs)?.ToString());
                    }

                    jsonWriter.WriteEndObject();
                }

                jsonWriter.WriteEndObject();
            }
        }
        else if (context.Request.HttpMethod is "POST")
        {
            // The body is parsed before the query or the feed are checked, so malformed JSON fails
            // first.
            using var requestInput = JsonDocument.Parse(context.Request.InputStream);
            var feedName = context.Request.QueryString["feed"];
            if (string.IsNullOrEmpty(feedName))
                throw new HttpException(400, "Missing required query argument: feed");

            var feed = DB.Feeds_GetFeed(null, feedName) ?? throw new HttpException(404, $"Feed {feedName} not found.");
            // Changing storage needs ManageFeedStorage on this feed, a different task from the
            // ManageFeed that the GET branch checks.
            apiContext.ValidatePrivileges(ProGetSecuredTask.ManageFeedStorage, feed.Feed_Id);

            if (requestInput.RootElement is not { ValueKind: JsonValueKind.Object } || !requestInput.RootElement.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String)
                throw new HttpException(400, "Expected JSON object with id (string) property.");

            // A missing properties member is allowed and leaves properties at its default, whose
            // ValueKind is Undefined. The later ValueKind checks rely on that.
            if (requestInput.RootElement.TryGetProperty("properties", out var properties) && properties.ValueKind != JsonValueKind.Object)
                throw new HttpException(400, "properties property must be an object");

            var fsId = id.GetString();
            // The disk id matches case-insensitively, so "Disk" also selects it.
            if (string.Equals(fsId, "disk", StringComparison.OrdinalIgnoreCase))
            {
                string? storagePath = null;
                if (properties.ValueKind == JsonValueKind.Object && properties.TryGetProperty("StoragePath", out var element))
                {
                    // A null StoragePath is accepted and, like an absent one, ends up stored as an
                    // empty override.
                    if (element.ValueKind != JsonValueKind.String && element.ValueKind != JsonValueKind.Null)
                        throw new HttpException(400, "StoragePath property must be a string.");

                    storagePath = element.GetString();
                }

                // Clearing the XML is what makes the GET branch report this feed as disk again.
                DB.Feeds_SetFeedProperty(feed.Feed_Id, PackageStoreConfiguration_Xml: string.Empty, FeedPathOverride_Text: storagePath ?? string.Empty);
            }
            else
            {
                // Example: types named DirectoryFileSystem and Directory would both map to
                // "directory", and the first one enumerated wins.
                var fsType = GetFileSystemTypes()
                    .FirstOrDefault(c => string.Equals(GetFileSystemId(c), fsId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new HttpException(400, "Unknown storage type id: " + fsId);
                // The new store starts from a fresh instance, so its own defaults remain for every
                // property the request leaves out.
                using var fs = (FileSystem)Activator.CreateInstance(fsType);
                // The feed's stored store, whose encrypted values the GET branch sends as "*****".
                using var storedFs = Serialization.Persistence.DeserializeFromPersistedObjectXml<FileSystem>(feed.PackageStoreConfiguration_Xml);
                foreach (var property in Serialization.Persistence.GetPersistentProperties(fs.GetType(), false))
                {
                    // Properties the request omits, or sends as null, keep the default from the
                    // new instance. Only an encrypted value posted back as the mask carries over
                    // from the feed's previous storage.
                    if (properties.ValueKind == JsonValueKind.Object && properties.TryGetProperty(property.Name, out var propertyValue))
                    {
                        // A value that is neither boolean nor null is passed as its JSON text. A
                        // string gives its content, and a number such as 30 gives "30".
                        if (propertyValue.ValueKind is JsonValueKind.True or JsonValueKind.False)
                            property.SetValue(fs, propertyValue.GetBoolean());
                        else if (propertyValue.ValueKind == JsonValueKind.String && propertyValue.GetString() == "*****" && property.GetCustomAttribute<Serialization.PersistentAttribute>().Encrypted && storedFs?.GetType() == fsType)
                            property.SetValue(fs, property.GetValue(storedFs));
                        else if (propertyValue.ValueKind != JsonValueKind.Null)
                            property.SetValue(fs, propertyValue.ToString());
                    }
                }

                // Storing the XML and clearing the override keeps the pair consistent with what
                // the GET branch reads.
                var packageStoreXml = Serialization.Persistence.SerializeToPersistedObjectXml(fs);
                DB.Feeds_SetFeedProperty(feed.Feed_Id, PackageStoreConfiguration_Xml: packageStoreXml, FeedPathOverride_Text: string.Empty);
            }
        }
        else
        {
            // Any method other than GET, HEAD or POST is rejected with 405 before anything is
            // written.
            throw new HttpException(405, "Only GET, HEAD, or POST are valid for this API.");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Derives the public id from the type name. DirectoryFileSystem gives "directory", and a name
    /// lacking the suffix is only lowercased, so Foo gives "foo".
    /// </summary>
    private static string GetFileSystemId(Type type)
    {
        var id = type.Name;
        if (id.EndsWith("FileSystem"))
            id = id[..^"FileSystem".Length];

        return id.ToLowerInvariant();
    }

    /// <summary>
    /// Lists FileSystem components known to the extensions manager, excluding those whose assembly
    /// is named ProGetCoreEx. Order follows the manager's enumeration, and both the listing and the
    /// POST lookup use it.
    /// </summary>
    private IEnumerable<Type> GetFileSystemTypes()
    {
        return ExtensionsManager.GetComponentsByBaseClass<FileSystem>()
            .Where(t => t.ComponentType.Assembly.GetName().Name != "ProGetCoreEx")
            .Select(c => c.ComponentType);
    }
}

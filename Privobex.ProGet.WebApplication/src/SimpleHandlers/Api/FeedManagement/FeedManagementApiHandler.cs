/*
 * Routes JSON management requests under /api/management to list, get, create, update and delete
 * operations on feeds and connectors. ProcessRequestAsync splits the path into entry type, action
 * type and optional name, checks the HTTP method for that action and sets the status code. It then
 * hands one JsonTextWriter over the response stream to a method of the nested Service class.
 * Service methods validate request models, check the API key's permissions, write through the
 * default Context and serialize the result to that writer. The create operations reuse the update
 * or get path to build the response body, and then signal the scheduled job dispatcher.
 */
using System.Text.RegularExpressions;
using System.Web;
using Privobex.Data;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement.Models;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement;

/// <summary>
/// The route accepts /api/management followed by any path or none; UrlRegex in ParseUrl does the
/// finer splitting.
/// </summary>
[RegexUrl("/api/management", "(/.*)?")]
internal sealed class FeedManagementApiHandler : ProGetApiKeySecuredHandler
{
    /// <summary>
    /// Groups 1 and 2 are required segments and group 3 is optional, so
    /// "/api/management/feeds/get/my-feed" yields feeds, get, my-feed, and
    /// "/api/management/feeds/list" leaves group 3 empty. ExplicitCapture keeps the unnamed wrapper
    /// around group 3 from capturing. There is no end anchor, so segments after the third are
    /// ignored.
    /// </summary>
    private static readonly LazyRegex UrlRegex = new(@"^/api/management/(?<1>[^/]+)/(?<2>[^/]+)(/(?<3>[^/]+))?", RegexOptions.ExplicitCapture | RegexOptions.Compiled);
    protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        var (entryType, actionType, name) = ParseUrl(context.Request.Url.AbsolutePath, apiContext);
        // Only the value "true", in any letter case, turns on indented output; a missing or other
        // value gives compact JSON.
        var indent = string.Equals(context.Request.QueryString["indent"], "true", StringComparison.OrdinalIgnoreCase);

        // Rewinds the request body so a model built from the request reads it from the start, even
        // if the stream was read before.
        context.Request.InputStream.Position = 0;
        context.Response.ContentType = "application/json";
        // leaveOpen is true, so disposing this writer at the end of the method flushes the JSON
        // but leaves the output stream open for the caller.
        using var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, true);
        using var jsonWriter = new JsonTextWriter(writer)
        {
            Formatting = indent ? Formatting.Indented : Formatting.None
        };

        var db = Context.Default;
        // Feed actions check permissions per feed inside Service, while connector actions are
        // checked once below for every action.
        switch (entryType)
        {
            case "feeds":
                switch (actionType)
                {
                    case "list":
                        EnsureMethod(context, "GET", "HEAD");
                        // The status code is set before the service call writes any body; a thrown
                        // HttpException carries its own code instead.
                        context.Response.StatusCode = 200;
                        await Service.ListFeedsAsync(db, jsonWriter, apiContext);
                        break;
                    case "get":
                        EnsureMethod(context, "GET", "HEAD");
                        context.Response.StatusCode = 200;
                        await Service.GetFeedAsync(db, jsonWriter, name, apiContext);
                        break;
                    case "create":
                        EnsureMethod(context, "POST", "PUT");
                        context.Response.StatusCode = 201;
                        // The FeedModel is built from the rewound request body.
                        await Service.CreateFeedAsync(db, jsonWriter, FeedModel.FromRequest(context.Request), apiContext);
                        break;
                    case "update":
                        EnsureMethod(context, "POST", "PATCH");
                        context.Response.StatusCode = 201;
                        // The feed named in the URL is the one changed; a new name, if any, comes
                        // from the body.
                        await Service.UpdateFeedAsync(db, jsonWriter, FeedModel.FromRequest(context.Request), name, apiContext);
                        break;
                    case "delete":
                        EnsureMethod(context, "POST", "DELETE");
                        context.Response.StatusCode = 200;
                        // DeleteFeedAsync writes nothing, so this response has an empty body.
                        await Service.DeleteFeedAsync(db, jsonWriter, name, apiContext);
                        break;
                    default:
                        throw new HttpException(400, "Invalid action-type.");
                }
                break;

            case "connectors":
                // This check covers list and get as well, and it runs before EnsureMethod, so a
                // key without rights gets 403 even for a wrong HTTP method.
                if (!apiContext.CanManageFeedConfiguration())
                    throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");

                switch (actionType)
                {
                    case "list":
                        EnsureMethod(context, "GET", "HEAD");
                        context.Response.StatusCode = 200;
                        await Service.ListConnectorsAsync(db, jsonWriter);
                        break;
                    case "get":
                        EnsureMethod(context, "GET", "HEAD");
                        context.Response.StatusCode = 200;
                        await Service.GetConnectorAsync(db, jsonWriter, name);
                        break;
                    case "create":
                        EnsureMethod(context, "POST", "PUT");
                        context.Response.StatusCode = 201;
                        await Service.CreateConnectorAsync(db, jsonWriter, ConnectorModel.FromRequest(context.Request));
                        break;
                    case "update":
                        EnsureMethod(context, "POST", "PATCH");
                        context.Response.StatusCode = 201;
                        await Service.UpdateConnectorAsync(db, jsonWriter, ConnectorModel.FromRequest(context.Request), name);
                        break;
                    case "delete":
                        EnsureMethod(context, "POST", "DELETE");
                        context.Response.StatusCode = 200;
                        // No writer is passed, so a successful delete returns an empty body.
                        await Service.DeleteConnectorAsync(db, name);
                        break;
                    default:
                        throw new HttpException(400, "Invalid action-type.");
                }
                break;
        }
    }

    /// <summary>
    /// Entry and action types are lowercased, so "/api/management/FEEDS/List" matches the same
    /// cases as the lowercase form. The name keeps its case, and when the URL has no third segment
    /// it is an empty string, because an unmatched group's Value is empty.
    /// </summary>
    private static (string EntryType, string ActionType, string Name) ParseUrl(string url, WebApiContext apiContext)
    {
        var match = UrlRegex.Match(url);
        if (!match.Success)
            throw new HttpException(400, "URL was not well-formed; expected /api/management/<entry-type>/<action-type>/[entry-name]");

        var entryType = match.Groups[1].Value.ToLowerInvariant();
        var actionType = match.Groups[2].Value.ToLowerInvariant();
        // HttpUtility.UrlDecode turns "my%20feed" into "my feed" and also decodes '+' as a space.
        var name = HttpUtility.UrlDecode(match.Groups[3].Value);

        return (entryType, actionType, name);
    }

    private static class Service
    {
        /// <summary>
        /// Lists every feed, auto-created ones included, that the key may view.
        /// </summary>
        public static async Task ListFeedsAsync(Context db, JsonWriter jsonWriter, WebApiContext apiContext)
        {
            var feeds = await db.Feeds_GetFeedsAsync(skipAutocreated: false);

            var res = new List<Data.Tables.Feeds>();

            var filteredFeeds = feeds.Where(f => apiContext.CanViewFeed(f.Feed_Id));
            res.AddRange(filteredFeeds);

            // Licenses are loaded once here and shared by every FeedModel built below.
            var licenses = (await db.Licenses_GetLicensesAsync()).Licenses_Extended;

            WriteJsonOutput(jsonWriter, res.Select(x => new FeedModel(x, db, licenses, apiContext)));
        }

        public static async Task GetFeedAsync(Context db, JsonWriter jsonWriter, string feedName, WebApiContext apiContext)
        {
            // The lookup runs before the permission check, so a missing feed gives 404 and an
            // existing feed the key cannot view gives 403.
            var feed = await db.Feeds_GetFeedAsync(feedName: feedName) ?? throw new HttpException(404, $"Feed \"{feedName}\" not found.");

            if (apiContext.CanViewFeed(feed.Feed_Id) == false)
                throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");

            WriteJsonOutput(jsonWriter, new FeedModel(feed, db, apiContext));
        }

        /// <summary>
        /// Validation runs before the permission check, so an invalid model gets 400 even for a key
        /// without management rights.
        /// </summary>
        public static async Task CreateFeedAsync(Context db, JsonWriter jsonWriter, FeedModel model, WebApiContext apiContext)
        {
            ValidateFeedModel(model, db, originalName: null);

            if (apiContext.CanManageFeedConfiguration() == false)
                throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");

            // Creates the feed with only its name, type and configuration; the other model fields
            // are applied by the update call below.
            Feed.CreateNewFeed(
                model.Name,
                FeedModel.ToDbFeedType(model.FeedType),
                model.GetFeedConfigurationXml(),
                userId: null,
                context: null
            );

            // Applies the remaining model fields and writes the response. The lookup uses
            // model.Name, so the inner validation sees an unchanged name and skips the
            // duplicate-name check that this method already passed.
            await UpdateFeedAsync(db, jsonWriter, model, model.Name, apiContext);

            // Runs only after the feed has been created and updated.
            TriggerScheduledJobRunner();
        }
        /// <summary>
        /// Replaces all of a feed's connector links with the given names, matched
        /// case-insensitively. An empty array removes every link.
        /// </summary>
        public static async Task UpdateFeedConnectorsAsync(Context db, string[] newConnectors, int feedId)
        {
            var currentConnectors = await db.Feeds_GetFeedConnectorsAsync(feedId: feedId);

            var allConnectors = (await db.Connectors_GetConnectorsAsync())
                .ToDictionary(c => c.Connector_Name, c => (int?)c.Connector_Id, StringComparer.OrdinalIgnoreCase);

            // Every new name is checked before any current connector link is removed, so a 422
            // for an unknown name leaves the feed's connector links as they were.
            foreach (var newConnector in newConnectors)
            {
                if (allConnectors.GetValueOrDefault(newConnector) == null)
                    throw new HttpException(422, $"Connector \"{newConnector}\" does not exist.");
            }

            // Each existing link is removed one at a time before the new set is added.
            foreach (var connector in currentConnectors)
                await db.Feeds_DeleteFeedConnectorAsync(feedId, connector.Connector_Id);

            foreach (var newConnector in newConnectors)
            {
                var connectorId = allConnectors.GetValueOrDefault(newConnector);

                // connectorId is an int?, and this check keeps it non-null for the add; the first
                // loop has already confirmed every name.
                if (connectorId == null)
                    throw new HttpException(422, $"Connector \"{newConnector}\" does not exist.");

                await db.Feeds_AddFeedConnectorAsync(feedId, connectorId);
            }
        }

        /// <summary>
        /// Replaces all retention rules of a feed. Existing rules are deleted from the highest
        /// sequence number down, then the new rules are created in list order. An empty list clears
        /// all rules.
        /// </summary>
        public static async Task UpdateFeedRetentionRulesAsync(Context db, IList<FeedRetentionJsonModel> newFeedRetentionRules, int feedId)
        {
            var existingFeedRetentionRules = await db.FeedRetentionRules_GetRulesAsync(feedId);
            foreach (var rule in existingFeedRetentionRules.OrderByDescending(r => r.Sequence_Number))
            {
                await db.FeedRetentionRules_DeleteRuleAsync(feedId, rule.Sequence_Number);
            }

            foreach (var rule in newFeedRetentionRules)
            {
                // Each JSON rule is turned into its config object and stored as persisted-object
                // XML.
                await db.FeedRetentionRules_CreateOrUpdateRuleAsync(feedId, Persistence.SerializeToPersistedObjectXml(rule.ToConfig()));
            }
        }

        /// <summary>
        /// Applies a partial update. Fields left null in the model are passed on as null or
        /// skipped, and alternate names, connectors and retention rules change only when the
        /// request supplies them.
        /// </summary>
        public static async Task UpdateFeedAsync(Context db, JsonWriter jsonWriter, FeedModel model, string feedName, WebApiContext apiContext)
        {                
            var feed = await db.Feeds_GetFeedAsync(feedName: feedName);

            if (feed == null)
                throw new HttpException(404, $"Feed \"{feedName}\" not found.");

            // When the request omits the type, the feed's current type, mapped to its API name,
            // fills it in, so validation and ToDbFeedType below always have a value.
            model.FeedType ??= FeedModel.ToApiFeedName(feed.FeedType_Name);

            ValidateFeedModel(model, db, originalName: feedName);

            // Permission is checked against this feed's ID, after validation.
            if (apiContext.CanManageFeedConfiguration(feed.Feed_Id) == false)
                throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");

            // Active and CacheConnectors map true to Yes, false to No, and null to null. Feed keys
            // and the high-security flag are passed as null. The current replication XML is passed
            // back unchanged, and Debian2 feeds get null in place of serialized feed
            // configuration.
            await db.Feeds_SetFeedPropertyAsync(
                feed.Feed_Id,
                model.Name,
                model.Description,
                model.Active is bool active ? active ? YNIndicator.Yes : YNIndicator.No : null,
                model.CacheConnectors is bool cacheConnectors ? cacheConnectors ? YNIndicator.Yes : YNIndicator.No : null,
                FeedModel.ToDbFeedType(model.FeedType),
                model.DropPath,
                model.FeedPathOverride,
                model.PackageStoreConfigurationXML,
                readFeedKey: null,
                writeFeedKey: null,
                feed.FeedType_Name != "Debian2"
                    ? Persistence.SerializeToPersistedObjectXml(model.GetFeedConfigurationXml())
                    : null,
                feed.ReplicationConfiguration_Xml,
                isHighSecurity: null
            );

            // Names are stored comma-joined, so ["a","b"] becomes "a,b"; an empty array stores an
            // empty string.
            if (model.AlternateNames != null)
                await db.Feeds_SetAlternateNamesAsync(feed.Feed_Id, string.Join(",", model.AlternateNames));

            if (model.Connectors != null)
                await UpdateFeedConnectorsAsync(db, model.Connectors, feed.Feed_Id);

            if (model.RetentionRules != null)
                await UpdateFeedRetentionRulesAsync(db, model.RetentionRules, feed.Feed_Id);

            // Re-reads the feed by ID rather than by name, because the update may have renamed it.
            var updatedFeed = await db.Feeds_GetFeedAsync(feed.Feed_Id);
            WriteJsonOutput(jsonWriter, new FeedModel(updatedFeed, db, apiContext));
        }

        /// <summary>
        /// Deletion checks existence first (404), then management rights on that feed (403).
        /// </summary>
        public static async Task DeleteFeedAsync(Context db, JsonWriter jsonWriter, string feedName, WebApiContext apiContext)
        {
            var feed = await db.Feeds_GetFeedAsync(feedName: feedName) ?? throw new HttpException(404, $"Feed \"{feedName}\" not found.");

            if (apiContext.CanManageFeedConfiguration(feed.Feed_Id) == false)
                throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");

            await db.Feeds_DeleteFeedAsync(feed.Feed_Id);
        }

        /// <summary>
        /// No per-connector permission is checked here; the caller already required
        /// feed-configuration rights for all connector actions.
        /// </summary>
        public static async Task GetConnectorAsync(Context db, JsonWriter jsonWriter, string connectorName)
        {
            var connector = await db.Connectors_GetConnectorAsync(connectorName: connectorName)
                ?? throw new HttpException(404, $"Connector \"{connectorName}\" not found.");

            WriteJsonOutput(jsonWriter, new ConnectorModel(connector));
        }

        public static async Task ListConnectorsAsync(Context db, JsonWriter jsonWriter)
        {
            var connectors = await db.Connectors_GetConnectorsAsync();

            WriteJsonOutput(jsonWriter, connectors.Select(x => new ConnectorModel(x)));
        }

        /// <summary>
        /// Starts from a default ConnectorConfig and copies only the fields present in the model.
        /// Validation guarantees a name and a valid feed type for a new connector.
        /// </summary>
        public static async Task CreateConnectorAsync(Context db, JsonWriter jsonWriter, ConnectorModel model)
        {
            ValidateConnectorModel(model, db, originalName: null);

            var config = new ConnectorConfig();

            if (model.Timeout != null)
                config.Timeout = model.Timeout.Value;

            if (model.UserName != null)
                config.UserName = model.UserName;

            if (model.Password != null)
                config.Password = model.Password;

            if (model.MetadataCached != null)
                config.MetadataCacheEnabled = model.MetadataCached.Value;

            if (model.MetadataCacheMinutes != null)
                config.MetadataCacheMinutes = model.MetadataCacheMinutes.Value;

            if (model.MetadataCacheCount != null)
                config.MetadataCacheEntryCount = model.MetadataCacheCount.Value;

            if (model.Filters != null)
                config.SetRawFilters(model.Filters);

            await db.Connectors_CreateOrUpdateConnectorAsync(
                FeedModel.ToDbFeedType(model.FeedType),
                model.Name,
                model.Url,
                config.ToXml(),
                connectorId: null
            );

            // Re-reads the stored connector by name to write the response, so the body shows what
            // was saved.
            await GetConnectorAsync(db, jsonWriter, model.Name);

            TriggerScheduledJobRunner();
        }

        /// <summary>
        /// Loads the stored connector's configuration XML and overlays only the fields the model
        /// supplies. A null type, name or URL falls back to the stored value; for example, an
        /// update with only Timeout set keeps the name, URL and type.
        /// </summary>
        public static async Task UpdateConnectorAsync(Context db, JsonWriter jsonWriter, ConnectorModel model, string connectorName)
        {
            var connector = await db.Connectors_GetConnectorAsync(connectorName: connectorName)
                ?? throw new HttpException(404, $"Connector \"{connectorName}\" not found.");

            ValidateConnectorModel(model, db, originalName: connectorName);

            var config = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);

            if (model.Timeout != null)
                config.Timeout = model.Timeout.Value;

            if (model.UserName != null)
                config.UserName = model.UserName;

            if (model.Password != null)
                config.Password = model.Password;

            if (model.MetadataCached != null)
                config.MetadataCacheEnabled = model.MetadataCached.Value;

            if (model.MetadataCacheMinutes != null)
                config.MetadataCacheMinutes = model.MetadataCacheMinutes.Value;

            if (model.MetadataCacheCount != null)
                config.MetadataCacheEntryCount = model.MetadataCacheCount.Value;

            if (model.Filters != null)
                config.SetRawFilters(model.Filters);

            await db.Connectors_CreateOrUpdateConnectorAsync(
                FeedModel.ToDbFeedType(model.FeedType) ?? connector.FeedType_Name,
                model.Name ?? connector.Connector_Name,
                model.Url ?? connector.Connector_Url,
                config.ToXml(),
                connectorId: connector.Connector_Id
            );

            // Uses the new name if one was given, since the connector may have been renamed.
            await GetConnectorAsync(db, jsonWriter, model.Name ?? connector.Connector_Name);
        }

        public static async Task DeleteConnectorAsync(Context db, string connectorName)
        {
            var connector = await db.Connectors_GetConnectorAsync(connectorName: connectorName) ?? throw new HttpException(404, $"Connector \"{connectorName}\" not found.");
            await db.Connectors_DeleteConnectorAsync(connector.Connector_Id);
        }

        /// <summary>
        /// A null originalName marks a create. On update, omitted fields are allowed, but any
        /// supplied feed type must map to a known type.
        /// </summary>
        private static void ValidateFeedModel(FeedModel model, Context db, string originalName)
        {
            bool isNewFeed = originalName == null;

            if (isNewFeed && string.IsNullOrWhiteSpace(model.Name))
                throw new HttpException(400, "A feed name is required.");

            var modelFeedType = FeedModel.ToDbFeedType(model.FeedType);
            // An unknown type such as "xyz" fails on both create and update, and the message lists
            // every accepted API name.
            if ((isNewFeed && modelFeedType == null) || (model.FeedType != null && modelFeedType == null))
                throw new HttpException(400, "A valid feed type is required. Valid values: " +
                    string.Join(", ", FeedModel.feedTypeMaps.Select(v => v.ApiName)) + ".");

            // The name, or the original name when none is given, must survive URL escaping
            // unchanged: "my-feed" passes, while "my feed" escapes to "my%20feed" and is rejected.
            if (Uri.EscapeDataString(model.Name ?? originalName) != (model.Name ?? originalName))
                throw new HttpException(400, "The name must not include characters that must be escaped in a URL.");

            // A rename that changes only letter case skips the lookup, so a feed is not reported
            // as a duplicate of itself.
            if (isNewFeed || !string.Equals(originalName, model.Name, StringComparison.OrdinalIgnoreCase))
            {
                var existingFeed = db.Feeds_GetFeed(feedName: model.Name);
                if (existingFeed != null)
                    throw new HttpException(400, $"A {FeedTypes.GetName(existingFeed.FeedType_Name)} feed (ID={existingFeed.Feed_Id}) already exists with the same feed name ({model.Name}).");
            }

            if (!string.IsNullOrWhiteSpace(model.PackageStoreConfigurationXML))
            {
                try
                {
                    // The XML is deserialized only to prove it is valid, and the result is
                    // discarded; any exception becomes a 400 carrying its message.
                    Persistence.DeserializeFromPersistedObjectXml<FileSystem>(model.PackageStoreConfigurationXML, plugins: true);
                }
                catch (Exception ex)
                {
                    throw new HttpException(400, "Invalid package store configuration: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Applies the same create, type and duplicate-name rules as ValidateFeedModel, without the
        /// URL-escaping or package-store checks.
        /// </summary>
        private static void ValidateConnectorModel(ConnectorModel model, Context db, string originalName)
        {
            bool isNewConnector = originalName == null;

            if (isNewConnector && string.IsNullOrWhiteSpace(model.Name))
                throw new HttpException(400, "A connector name is required.");

            var modelFeedType = FeedModel.ToDbFeedType(model.FeedType);
            if ((isNewConnector && modelFeedType == null) || (model.FeedType != null && modelFeedType == null))
                throw new HttpException(400, "A valid feed type is required. Valid values: " +
                    string.Join(", ", FeedModel.feedTypeMaps.Select(v => v.ApiName)) + ".");

            if (isNewConnector || !string.Equals(originalName, model.Name, StringComparison.OrdinalIgnoreCase))
            {
                var existingConnector = db.Connectors_GetConnector(connectorName: model.Name);
                if (existingConnector != null)
                    throw new HttpException(400, $"A {FeedTypes.GetName(existingConnector.FeedType_Name)} connector (ID={existingConnector.Connector_Id}) already exists with the same connector name ({model.Name}).");
            }
        }

        private static void WriteJsonOutput(JsonWriter jsonWriter, object obj)
        {
            // A fresh default JsonSerializer is used for each call, so indentation comes only from
            // the writer's Formatting setting.
            var serializer = new JsonSerializer();
            serializer.Serialize(jsonWriter, obj);
        }

        /// <summary>
        /// Asks the service messenger to run the executer named "Scheduled Job Dispatcher"; in this
        /// class it is called only after creating a feed or a connector.
        /// </summary>
        private static void TriggerScheduledJobRunner() => ProGetServiceMessenger.RunExecuter("Scheduled Job Dispatcher");
    }
}

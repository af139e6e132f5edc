/*
 * Serves a JSON management API under /api/management for listing, reading, creating, updating and
 * deleting feeds and connectors. ProcessRequestAsync splits the path into entry type, action type
 * and optional entry name, checks the HTTP method allowed for the action, sets the status code,
 * and hands one JSON writer and one database context to the nested Service class. Service methods
 * validate the posted model, check the API key's rights, write through the database context and
 * serialize the resulting model as the response body. Feed updates and deletes invalidate
 * FeedCache, and both creates end by asking the service messenger to run scheduled job dispatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement.Models;
using Privobex.ProGet.WebApplication.Security;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using System.Linq;
using Privobex.ProGet.Data.Domains;
using Privobex.Extensibility.FileSystems;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement
{
    /// <summary>
    /// The route takes /api/management plus any trailing path; UrlRegex does the finer split into
    /// segments.
    /// </summary>
    [RegexUrl(@"/api/management", @"(/.*)?")]
    sealed class FeedManagementApiHandler : ProGetApiKeySecuredHandler
    {
        /// <summary>
        /// Group 1 is the entry type, group 2 the action type and optional group 3 the entry name,
        /// each a run of non-slash characters. The pattern has no end anchor, so
        /// "/api/management/feeds/get/my-feed/extra" still matches with entry name "my-feed" and
        /// the rest ignored.
        /// </summary>
        private static readonly LazyRegex UrlRegex = new LazyRegex(@"^/api/management/(?<1>[^/]+)/(?<2>[^/]+)(/(?<3>[^/]+))?", RegexOptions.ExplicitCapture | RegexOptions.Compiled);

        /// <summary>
        /// Each branch checks the method, sets the success status before awaiting its Service call,
        /// and returns right after it. Any HttpException thrown by a Service method leaves the
        /// branch before the return.
        /// </summary>
        protected override async Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
        {
            var (entryType, actionType, entryName) = ParseUrl(context.Request.Url.AbsolutePath, apiContext);

            // Only the word "true", in any letter case, turns on indented output; values such as
            // "1" or "yes" keep the JSON compact.
            bool indent = string.Equals(context.Request.QueryString["indent"], "true", StringComparison.OrdinalIgnoreCase);

            // Rewinds the request body so a later read of it by FromRequest starts at the first
            // byte, even if the body was read before this handler ran.
            context.Request.InputStream.Position = 0;

            context.Response.ContentType = "application/json";
            // The true argument leaves output open for the caller. Both using declarations are
            // disposed at method end in reverse order, which flushes buffered JSON into output.
            using var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, true);
            using var jsonWriter = new JsonTextWriter(writer) { Formatting = indent ? Formatting.Indented : Formatting.None };
            // One default context is shared by every Service call in this request.
            var db = ProGet.Data.DB.Context.Default;
            // Feed rights are checked per feed inside Service, while connector requests are
            // checked once for the whole branch below.
            if (entryType == "feeds")
            {
                switch (actionType)
                {
                    case "list":
                        EnsureMethod(context, "GET", "HEAD");

                        context.Response.StatusCode = 200;
                        await Service.ListFeedsAsync(db, jsonWriter, apiContext);

                        return;

                    case "get":
                        EnsureMethod(context, "GET", "HEAD");

                        context.Response.StatusCode = 200;
                        await Service.GetFeedAsync(db, jsonWriter, entryName, apiContext);
                        return;

                    // Create accepts POST or PUT and answers 201 Created.
                    case "create":
                        EnsureMethod(context, "POST", "PUT");

                        context.Response.StatusCode = 201;
                        await Service.CreateFeedAsync(db, jsonWriter, FeedModel.FromRequest(context.Request), apiContext);
                        return;

                    // Update answers 201 as well, not 200.
                    case "update":
                        EnsureMethod(context, "POST", "PATCH");

                        context.Response.StatusCode = 201;
                        await Service.UpdateFeedAsync(db, jsonWriter, FeedModel.FromRequest(context.Request), entryName, apiContext);
                        return;

                    // DeleteFeedAsync writes nothing to jsonWriter, so a successful delete returns
                    // 200 with an empty body.
                    case "delete":
                        EnsureMethod(context, "POST", "DELETE");

                        context.Response.StatusCode = 200;
                        await Service.DeleteFeedAsync(db, jsonWriter, entryName, apiContext);
                        return;

                    default:
                        throw new HttpException(400, "Invalid action-type.");
                }
            }
            else if (entryType == "connectors")
            {
                // Every connector action, reads included, needs feed-configuration rights checked
                // with no feed id.
                if (!apiContext.CanManageFeedConfiguration(null))
                {
                    throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");
                }
                switch (actionType)
                {
                    case "list":
                        EnsureMethod(context, "GET", "HEAD");

                        context.Response.StatusCode = 200;
                        await Service.ListConnectorsAsync(db, jsonWriter);
                        return;

                    case "get":
                        EnsureMethod(context, "GET", "HEAD");

                        context.Response.StatusCode = 200;
                        await Service.GetConnectorAsync(db, jsonWriter, entryName);
                        return;

                    case "create":
                        EnsureMethod(context, "POST", "PUT");

                        context.Response.StatusCode = 201;
                        await Service.CreateConnectorAsync(db, jsonWriter, ConnectorModel.FromRequest(context.Request));
                        return;

                    case "update":
                        EnsureMethod(context, "POST", "PATCH");

                        context.Response.StatusCode = 201;
                        await Service.UpdateConnectorAsync(db, jsonWriter, ConnectorModel.FromRequest(context.Request), entryName);
                        return;

                    case "delete":
                        EnsureMethod(context, "POST", "DELETE");

                        context.Response.StatusCode = 200;
                        // No writer is passed, so the 200 response has an empty body.
                        await Service.DeleteConnectorAsync(db, entryName);
                        return;

                    default:
                        throw new HttpException(400, "Invalid action-type.");
                }
            }
            else
            {
                throw new HttpException(400, "Invalid entry-type.");
            }
        }

        /// <summary>
        /// Entry and action types are lowercased, so "/api/management/Feeds/LIST" matches "feeds"
        /// and "list". The entry name is URL-decoded but keeps its case; when group 3 did not
        /// match, its Value is an empty string, so entryName is "" rather than null.
        /// </summary>
        private static (string entryType, string actionType, string entryName) ParseUrl(string url, WebApiContext apiContext)
        {
            var match = UrlRegex.Match(url);

            // For example "/api/management/feeds" fails here, because the action segment is
            // required.
            if (!match.Success)
                throw new HttpException(400, "URL was not well-formed; expected /api/management/<entry-type>/<action-type>/[entry-name]");

            var entryType = match.Groups[1].Value.ToLowerInvariant();
            var actionType = match.Groups[2].Value.ToLowerInvariant();
            var entryName = System.Web.HttpUtility.UrlDecode(match.Groups[3].Value);

            return (entryType, actionType, entryName);
        }

        /// <summary>
        /// Holds the operations behind each route. Each one writes at most one JSON value to the
        /// shared writer.
        /// </summary>
        private static class Service
        {
            /// <summary>
            /// Feeds the key cannot view are left out of the list rather than causing a 403.
            /// Licenses are loaded once and passed to every FeedModel instead of each model loading
            /// them.
            /// </summary>
            public static async Task ListFeedsAsync(ProGet.Data.DB.Context db, JsonWriter jsonWriter, WebApiContext apiContext)
            {
                var feeds = await db.Feeds_GetFeedsAsync(false);

                var res = feeds.Where(f => apiContext.CanViewFeed(f.Feed_Id)).ToList();

                var licenses = await db.Licenses_GetLicensesAsync();

                WriteJsonOutput(jsonWriter, res.Select(x => new FeedModel(x, db, licenses.Licenses_Extended, apiContext)));
            }

            /// <summary>
            /// The 404 check runs before the permission check, so a missing feed reports not found
            /// even to a key without rights.
            /// </summary>
            public static async Task GetFeedAsync(ProGet.Data.DB.Context db, JsonWriter jsonWriter, string feedName, WebApiContext apiContext)
            {
                var feed = await db.Feeds_GetFeedAsync(null, feedName) ?? throw new HttpException(404, $"Feed \"{feedName}\" not found.");
                if (!apiContext.CanViewFeed(feed.Feed_Id))
                {
                    throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");
                }
                WriteJsonOutput(jsonWriter, new FeedModel(feed, db, apiContext));
            }

            /// <summary>
            /// Validation runs before the permission check, and the duplicate-name check inside it
            /// is what rejects an existing name. After the feed row exists, UpdateFeedAsync applies
            /// every other property under model.Name and writes the JSON result; its own validation
            /// skips the name check because the original and new names are equal.
            /// </summary>
            public static async Task CreateFeedAsync(ProGet.Data.DB.Context db, JsonWriter jsonWriter, FeedModel model, WebApiContext apiContext)
            {
                ValidateFeedModel(model, db, null);

                if (!apiContext.CanManageFeedConfiguration(null))
                {
                    throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");
                }

                // Must run before UpdateFeedAsync, which looks the feed up by name and would
                // answer 404 otherwise.
                Feed.CreateNewFeed(
                    model.Name,
                    FeedModel.ToDbFeedType(model.FeedType),
                    model.GetFeedConfigurationXml(null)
                );

                await Service.UpdateFeedAsync(db, jsonWriter, model, model.Name, apiContext);

                TriggerScheduledJobRunner();
            }

            /// <summary>
            /// Replaces all of a feed's connector links with the named list, matching names
            /// case-insensitively. For example links {A, B} with new names ["b", "C"] end as {B,
            /// C}; an empty array removes every link.
            /// </summary>
            public static async Task UpdateFeedConnectorsAsync(ProGet.Data.DB.Context db, string[] newConnectors, int feedId)
            {
                IList<FeedConnectors_Extended> currentConnectors = await db.Feeds_GetFeedConnectorsAsync(feedId, null);
                IList<Connectors> connectors = await db.Connectors_GetConnectorsAsync(null);
                // ToDictionary throws if two stored connectors have names that differ only in
                // letter case.
                Dictionary<string, int?> allConnectors = connectors
                    .ToDictionary(c => c.Connector_Name, c => (int?)c.Connector_Id, StringComparer.OrdinalIgnoreCase);
                // Every existing link is removed before any new one is added. All names are
                // checked first, so an unknown name leaves the existing links in place.
                foreach (var newConnector in newConnectors)
                {
                    if (allConnectors.GetValueOrDefault(newConnector) == null)
                        throw new HttpException(422, $"Connector \"{newConnector}\" does not exist.");
                }
                foreach (var currentConnector in currentConnectors)
                {
                    await db.Feeds_DeleteFeedConnectorAsync(feedId, currentConnector.Connector_Id);
                }

                foreach (var newConnector in newConnectors)
                {
                    var connectorId = allConnectors.GetValueOrDefault(newConnector);
                    if (connectorId == null)
                        throw new HttpException(422, $"Connector \"{newConnector}\" does not exist.");
                    await db.Feeds_AddFeedConnectorAsync(feedId, connectorId);
                }
            }

            /// <summary>
            /// Deletes every current rule, from the highest sequence number down, then creates each
            /// new rule in list order. An empty list leaves the feed with no retention rules; the
            /// caller skips this method when the list is null.
            /// </summary>
            public static async Task UpdateFeedRetentionRulesAsync(ProGet.Data.DB.Context db, IList<FeedRetentionJsonModel> newFeedRetentionRules, int feedId)
            {
                IList<FeedRetentionRules_Extended> currentRules = await db.FeedRetentionRules_GetRulesAsync(feedId);
                foreach (FeedRetentionRules_Extended rule in currentRules.OrderByDescending(r => r.Sequence_Number))
                {
                    await db.FeedRetentionRules_DeleteRuleAsync(feedId, rule.Sequence_Number);
                }

                foreach (FeedRetentionJsonModel rule in newFeedRetentionRules)
                {
                    // Each rule is turned into its config object and stored as persisted-object
                    // XML.
                    await db.FeedRetentionRules_CreateOrUpdateRuleAsync(feedId, rule.ToConfig().SerializeToPersistedObjectXml());
                }
            }

            /// <summary>
            /// Missing type and initial config are filled from the stored feed, the model is
            /// validated against the current name, and rights are checked on that feed. Scalar
            /// properties are saved in one call; alternate names, connectors, retention rules and
            /// group are changed only when the model carries them, so null means leave as is. The
            /// feed is then re-read and written as JSON.
            /// </summary>
            public static async Task UpdateFeedAsync(ProGet.Data.DB.Context db, JsonWriter jsonWriter, FeedModel model, string feedName, WebApiContext apiContext)
            {
                // set FeedType if it hasn't been set
                var existing = await db.Feeds_GetFeedAsync(null, feedName) ?? throw new HttpException(404, $"Feed \"{feedName}\" not found.");
                // For example a PATCH body with only a description keeps the feed's stored type.
                model.FeedType ??= FeedModel.ToApiFeedName(existing.FeedType_Name);
                // set FeedGroup if it hasn't been set
                model.EnsureInitialConfig(existing);

                // Runs after the type is filled in, so a partial update without "feedType" passes
                // the type check.
                ValidateFeedModel(model, db, feedName);


                if (!apiContext.CanManageFeedConfiguration(existing.Feed_Id))
                {
                    throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");
                }

                // Active and CacheConnectors are cast to YNIndicator only when given; a null stays
                // null.
                await db.Feeds_SetFeedPropertyAsync(
                    existing.Feed_Id,
                    model.Name,
                    model.Description,
                    model.Active == null ? null : (YNIndicator)model.Active,
                    model.CacheConnectors == null ? null : (YNIndicator)model.CacheConnectors,
                    FeedModel.ToDbFeedType(model.FeedType),
                    model.DropPath,
                    model.FeedPathOverride,
                    model.PackageStoreConfigurationXML,
                    null,
                    null,
                    existing.FeedType_Name == "Debian2"
                        ? null // do NOT set this because it will override any deb-specific settings when editing the raw config
                        : model.GetFeedConfigurationXml(existing).SerializeToPersistedObjectXml(),
                    existing.ReplicationConfiguration_Xml // we're not exposing this yet, but we don't want to set it to null
                );

                // Stored as one comma-joined string, so ["a", "b"] becomes "a,b" and an empty
                // array becomes "".
                if (model.AlternateNames != null)
                {
                    await db.Feeds_SetAlternateNamesAsync(existing.Feed_Id, string.Join(",", model.AlternateNames));
                }

                // Null leaves the links untouched; an empty array clears them.
                if (model.Connectors != null)
                {
                    await UpdateFeedConnectorsAsync(db, model.Connectors, existing.Feed_Id);
                }
                // Null keeps the current rules; an empty list deletes them all.
                if (model.RetentionRules != null)
                {
                    await UpdateFeedRetentionRulesAsync(db, model.RetentionRules, existing.Feed_Id);
                }

                if (model.FeedGroup != null)
                {
                    // empty string instead of null indicates that we should remove this.
                    if (model.FeedGroup == string.Empty)
                    {
                        db.Feeds_SetFeedGroup(existing.Feed_Id, null);
                    }
                    else
                    {
                        // Group names are compared with case-sensitive ordinal equality, so "Team"
                        // and "team" are different groups. A name with no match is created and
                        // then assigned. These group calls are synchronous.
                        var existingFeedGroup = db.FeedGroups_GetGroups().FirstOrDefault(g => g.FeedGroup_Name == model.FeedGroup);
                        int groupId;
                        if (existingFeedGroup == null)
                        {
                            // Throws InvalidOperationException when the create call returns no id.
                            groupId = db.FeedGroups_CreateOrUpdateGroup(model.FeedGroup, null) ?? throw new InvalidOperationException();
                        }
                        else
                        {
                            groupId = existingFeedGroup.FeedGroup_Id;
                        }

                        db.Feeds_SetFeedGroup(existing.Feed_Id, groupId);
                    }
                }

                // The feed endpoints and APIs read feeds from the cache, so they see the new or
                // changed feed at once.
                FeedCache.Invalidate();

                // Re-reads by id rather than name because this update may have renamed the feed.
                var updatedFeed = await db.Feeds_GetFeedAsync(existing.Feed_Id, null)
                    ?? throw new InvalidOperationException($"Feed {feedName} does not exist.");
                WriteJsonOutput(jsonWriter, new FeedModel(updatedFeed, db, apiContext));
            }

            /// <summary>
            /// Checks for the feed before checking rights, then deletes it and invalidates the
            /// cache so feed lookups stop finding it.
            /// </summary>
            public static async Task DeleteFeedAsync(ProGet.Data.DB.Context db, JsonWriter jsonWriter, string feedName, WebApiContext apiContext)
            {
                var existing = await db.Feeds_GetFeedAsync(null, feedName) ?? throw new HttpException(404, $"Feed \"{feedName}\" not found.");
                if (!apiContext.CanManageFeedConfiguration(existing.Feed_Id))
                {
                    throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");
                }
                await db.Feeds_DeleteFeedAsync(existing.Feed_Id);
                FeedCache.Invalidate();
            }

            /// <summary>
            /// Has no permission check of its own; the connectors branch checks before any call.
            /// Create and update also call it to write their JSON result.
            /// </summary>
            public static async Task GetConnectorAsync(ProGet.Data.DB.Context db, JsonWriter jsonWriter, string connectorName)
            {
                var connectors = await db.Connectors_GetConnectorAsync(null, connectorName) ?? throw new HttpException(404, $"Connector \"{connectorName}\" not found.");

                WriteJsonOutput(jsonWriter, new ConnectorModel(connectors));
            }

            public static async Task ListConnectorsAsync(ProGet.Data.DB.Context db, JsonWriter jsonWriter)
            {
                var connectors = await db.Connectors_GetConnectorsAsync(null);
                WriteJsonOutput(jsonWriter, connectors.Select(x => new ConnectorModel(x)));
            }

            /// <summary>
            /// Starts from a default ConnectorConfig and copies only the fields present in the
            /// model, so omitted fields keep their defaults. After saving, the connector is read
            /// back by name to produce the response.
            /// </summary>
            public static async Task CreateConnectorAsync(ProGet.Data.DB.Context db, JsonWriter jsonWriter, ConnectorModel model)
            {
                ValidateConnectorModel(model, db, null);

                ConnectorConfig connector = new ConnectorConfig();

                if (model.Timeout != null)
                {
                    connector.Timeout = model.Timeout.GetValueOrDefault();
                }

                if (model.UserName != null)
                {
                    connector.UserName = model.UserName;
                }

                if (model.Password != null)
                {
                    connector.Password = model.Password;
                }

                if (model.MetadataCached != null)
                {
                    connector.MetadataCacheEnabled = model.MetadataCached.GetValueOrDefault();
                }

                if (model.MetadataCacheMinutes != null)
                {
                    connector.MetadataCacheMinutes = model.MetadataCacheMinutes.GetValueOrDefault();
                }

                if (model.MetadataCacheCount != null)
                {
                    connector.MetadataCacheEntryCount = model.MetadataCacheCount.GetValueOrDefault();
                }

                if (model.Filters != null)
                {
                    connector.SetRawFilters(model.Filters);
                }
                // The null id makes this a new connector row.
                await db.Connectors_CreateOrUpdateConnectorAsync(
                    FeedModel.ToDbFeedType(model.FeedType),
                    model.Name,
                    model.Url,
                    connector.ToXml(),
                    null
                );

                await GetConnectorAsync(db, jsonWriter, model.Name);

                TriggerScheduledJobRunner();
            }

            /// <summary>
            /// Checks that the connector exists, validates against its current name, then loads its
            /// stored config and overwrites only the given fields. Type, name and URL fall back to
            /// the stored values, and passing Connector_Id updates that row; a rename to "new" is
            /// saved and then read back as "new".
            /// </summary>
            public static async Task UpdateConnectorAsync(ProGet.Data.DB.Context db, JsonWriter jsonWriter, ConnectorModel model, string connectorName)
            {
                var connector = await db.Connectors_GetConnectorAsync(null, connectorName)
                    ?? throw new HttpException(404, $"Connector \"{connectorName}\" not found.");

                ValidateConnectorModel(model, db, connectorName);

                var q = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);

                if (model.Timeout != null)
                {
                    q.Timeout = model.Timeout.GetValueOrDefault();
                }

                if (model.UserName != null)
                {
                    q.UserName = model.UserName;
                }

                if (model.Password != null)
                {
                    q.Password = model.Password;
                }

                if (model.MetadataCached != null)
                {
                    q.MetadataCacheEnabled = model.MetadataCached.GetValueOrDefault();
                }

                if (model.MetadataCacheMinutes != null)
                {
                    q.MetadataCacheMinutes = model.MetadataCacheMinutes.GetValueOrDefault();
                }

                if (model.MetadataCacheCount != null)
                {
                    q.MetadataCacheEntryCount = model.MetadataCacheCount.GetValueOrDefault();
                }

                if (model.Filters != null)
                {
                    q.SetRawFilters(model.Filters);
                }
                await db.Connectors_CreateOrUpdateConnectorAsync(
                    FeedModel.ToDbFeedType(model.FeedType) ?? connector.FeedType_Name,
                    model.Name ?? connector.Connector_Name,
                    model.Url ?? connector.Connector_Url,
                    q.ToXml(),
                    connector.Connector_Id
                );

                await GetConnectorAsync(db, jsonWriter, model.Name ?? connector.Connector_Name);
            }

            /// <summary>
            /// Looks the connector up by name, answering 404 when it is missing, and deletes it by
            /// id.
            /// </summary>
            public static async Task DeleteConnectorAsync(ProGet.Data.DB.Context db, string connectorName)
            {
                var connector = await db.Connectors_GetConnectorAsync(null, connectorName) ?? throw new HttpException(404, $"Connector \"{connectorName}\" not found.");

                await db.Connectors_DeleteConnectorAsync(connector.Connector_Id);
            }

            /// <summary>
            /// A null originalName means a create. Name and type are required on create, and a
            /// given type must map to a database type. The name must survive Uri.EscapeDataString
            /// unchanged, and it must not belong to another feed. Any package store XML must parse.
            /// </summary>
            private static void ValidateFeedModel(FeedModel model, ProGet.Data.DB.Context db, string? originalName)
            {
                bool isNewFeed = originalName == null;

                if (isNewFeed && string.IsNullOrWhiteSpace(model.Name))
                {
                    throw new HttpException(400, "A feed name is required.");
                }
                var dbFeedType = FeedModel.ToDbFeedType(model.FeedType);
                if (
                    (isNewFeed && dbFeedType == null)
                    || ((model.FeedType != null) && dbFeedType == null)
                )
                {
                    throw new HttpException(400, $"A valid feed type is required. Valid values: {string.Join(", ", FeedModel.feedTypeMaps.Select(v => v.Item2))}.");
                }

                // Checks the new name, or the current one when none is given. For example
                // "my-feed" passes while "my feed" becomes "my%20feed" and is rejected.
                if (Uri.EscapeDataString(model.Name ?? originalName) != (model.Name ?? originalName))
                {
                    throw new HttpException(400, "The name must not include characters that must be escaped in a URL.");
                }

                // The duplicate check is skipped when only the letter case changes, so renaming
                // "Feed" to "feed" does not collide with itself.
                if (isNewFeed || !string.Equals(originalName, model.Name, StringComparison.OrdinalIgnoreCase))
                {
                    var existing = db.Feeds_GetFeed(null, model.Name);
                    if (existing != null)
                    {
                        throw new HttpException(400, $"A {FeedTypes.GetName(existing.FeedType_Name)} feed (ID={existing.Feed_Id}) already exists with the same feed name ({model.Name}).");
                    }
                }


                // The parsed FileSystem is discarded; this only proves the XML can be read, and
                // the parser's message is returned in the 400.
                if (!string.IsNullOrWhiteSpace(model.PackageStoreConfigurationXML))
                {
                    try
                    {
                        _ = Persistence.DeserializeFromPersistedObjectXml<FileSystem>(model.PackageStoreConfigurationXML, true);
                    }
                    catch (Exception ex)
                    {
                        throw new HttpException(400, $"Invalid package store configuration: {ex.Message}");
                    }
                }
            }

            /// <summary>
            /// Uses the same name, type and duplicate rules as ValidateFeedModel, without the
            /// URL-escape and package store checks.
            /// </summary>
            private static void ValidateConnectorModel(ConnectorModel model, ProGet.Data.DB.Context db, string? originalName)
            {
                bool isNewConnector = originalName == null;

                if (isNewConnector && string.IsNullOrWhiteSpace(model.Name))
                {
                    throw new HttpException(400, "A connector name is required.");
                }
                var dbFeedType = FeedModel.ToDbFeedType(model.FeedType);
                if (
                    (isNewConnector && dbFeedType == null)
                    || ((model.FeedType != null) && dbFeedType == null)
                )
                {
                    throw new HttpException(400, $"A valid feed type is required. Valid values: {string.Join(", ", FeedModel.feedTypeMaps.Select(v => v.Item2))}.");
                }

                if (isNewConnector || !string.Equals(originalName, model.Name, StringComparison.OrdinalIgnoreCase))
                {
                    Connectors existing = db.Connectors_GetConnector(null, model.Name);
                    if (existing != null)
                    {
                        throw new HttpException(400, $"A {FeedTypes.GetName(existing.FeedType_Name)} connector (ID={existing.Connector_Id}) already exists with the same connector name ({model.Name}).");
                    }
                }
            }

            /// <summary>
            /// Uses a new serializer with default settings on each call; a sequence argument is
            /// written as one JSON array.
            /// </summary>
            private static void WriteJsonOutput(JsonWriter jsonWriter, object obj)
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(jsonWriter, obj);
            }

            /// <summary>
            /// Called after a feed or connector is created; it sends the messenger a request to run
            /// the "Scheduled Job Dispatch" executer.
            /// </summary>
            private static void TriggerScheduledJobRunner()
            {
                ProGetServiceMessenger.RunExecuter("Scheduled Job Dispatch", null);
            }
        }
    }
}

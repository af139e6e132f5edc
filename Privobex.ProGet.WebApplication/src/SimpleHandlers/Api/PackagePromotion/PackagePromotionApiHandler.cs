/*
 * Serves two API-key-secured endpoints: one lists recorded package promotions as JSON, and one
 * promotes a package from one feed to another, repackages it under a new version, or does both.
 * ProcessRequestAsync checks the key and the license, then picks the endpoint by matching the
 * request path. The promote path runs in order: read arguments from a JSON body or form fields,
 * validate them, look up and verify the source and target feeds, resolve the package id, copy the
 * package (Docker images item by item), then record the promotion and write its id. A
 * repackage-only request uses one feed as both source and target and records nothing.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.PackagePromotion
{
    /// <summary>
    /// Both URL prefixes route here with any suffix; the two regexes below choose the endpoint, and
    /// anything else ends in a 404.
    /// </summary>
    [RegexUrl("/api/promotions/", ".*")]
    [RegexUrl("/api/repackaging/", ".*")]
    internal sealed class PackagePromotionApiHandler : ProGetApiKeySecuredHandler
    {
        /// <summary>
        /// Anchored only at the end and matched against AbsolutePath, so the query string never
        /// affects which endpoint is chosen.
        /// </summary>
        private static readonly LazyRegex ListPromotionsRegex = new LazyRegex("/api/promotions/list$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Both URLs lead to the same method, and the arguments alone decide whether it promotes,
        /// repackages or both. Posting repackage arguments to the promote URL works the same way.
        /// </summary>
        private static readonly LazyRegex PromoteRegex = new LazyRegex("/api/(promotions/promote|repackaging/repackage)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        protected override async Task ProcessRequestAsync(HttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            if (string.IsNullOrEmpty(apiKey.KeyText))
                throw new HttpException(403, "An API key is required to promote packages.");

            // Only keys whose Key object is an ApiKey get past this point; any other key kind is
            // rejected with 403 before any endpoint runs.
            var keyInfo = apiKey?.Key as ApiKey;
            if (keyInfo == null)
                throw new HttpException(403, "The specified API key does not permit access to the Package Promotion API.");

            // Free or invalid licenses are refused with status 500, unless the
            // AllowPre53FreeBehavior flag is set.
            if (LicensingInformation.IsFreeEditionOrInvalid && !LicensingInformation.AllowPre53FreeBehavior)
                throw new HttpException(500, "Package Promotion is not supported in free editions of ProGet.");

            // This runs before either endpoint, so the WebUserContext privilege checks and the
            // user name recorded later both come after it.
            HandleUserImpersonation(context, apiKey.Key);

            // The list URL is tested first. A path matching neither regex falls through to the
            // 404.
            var match = ListPromotionsRegex.Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                ListPromotions(context, output, keyInfo);
                return;
            }

            match = PromoteRegex.Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                await this.PromotePackageAsync(context, output, keyInfo);
                return;
            }

            throw new HttpException(404, "Invalid URL endpoint.");
        }

        /// <summary>
        /// Checks the key's promotion permission and requires GET, then streams a JSON array with
        /// one object per package version, each holding its visible promotions.
        /// </summary>
        private static void ListPromotions(HttpContext context, LoggedResponseStream output, ApiKey key)
        {
            if (!key.AllowPackagePromotionApi)
                throw new HttpException(403, "The specified API key does not permit access to the Package Promotion API.");

            if (!string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
                throw new HttpException(405, "Method not supported.");

            // A query parameter that is absent yields null from the NameValueCollection, and that
            // null is passed on to the query as the filter value.
            var args = new ListPromotionsUrlArguments(context.Request.QueryString);

            context.Response.ContentType = "application/json";
            // leaveOpen is true, so disposing the writers flushes the JSON without closing the
            // logged output stream.
            using (var streamWriter = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, true))
            using (var jsonWriter = new JsonTextWriter(streamWriter))
            {
                jsonWriter.WriteStartArray();

                var dbPromotions = new Context(false).Packages_GetPackagePromotions(args.PackageName, args.Group, args.FromFeedName, args.ToFeedName, args.Version);

                // Rows are kept only when the user may view packages in both the source and target
                // feed. They are then grouped by name, group and version, and the first row
                // supplies the package-level fields. Example: rows Foo 1.0 A→B, Foo 1.0 B→C and
                // Foo 2.0 A→B give two objects, the first holding two promotions.
                var promotions = from p in dbPromotions
                                 where WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewPackages, p.From_Feed_Id) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewPackages, p.To_Feed_Id)
                                 group p by new { p.Package_Name, p.Group_Name, p.Version_Text } into g
                                 select new { PackageInfo = g.First(), Promotions = g };

                foreach (var package in promotions)
                {
                    jsonWriter.WriteStartObject();

                    jsonWriter.WritePropertyName("packageName");
                    jsonWriter.WriteValue(package.PackageInfo.Package_Name);

                    // groupName is left out when null rather than written as JSON null. Comments
                    // are handled the same way below.
                    if (package.PackageInfo.Group_Name != null)
                    {
                        jsonWriter.WritePropertyName("groupName");
                        jsonWriter.WriteValue(package.PackageInfo.Group_Name);
                    }

                    jsonWriter.WritePropertyName("packageType");
                    // The package type comes from the first row's source feed type, lowercased.
                    jsonWriter.WriteValue(package.PackageInfo.From_FeedType_Name.ToLower());

                    jsonWriter.WritePropertyName("version");
                    jsonWriter.WriteValue(package.PackageInfo.Version_Text);

                    jsonWriter.WritePropertyName("promotions");
                    jsonWriter.WriteStartArray();
                    foreach (var promotion in package.Promotions)
                    {
                        jsonWriter.WriteStartObject();

                        jsonWriter.WritePropertyName("fromFeed");
                        jsonWriter.WriteValue(promotion.From_Feed_Name);

                        jsonWriter.WritePropertyName("toFeed");
                        jsonWriter.WriteValue(promotion.To_Feed_Name);

                        jsonWriter.WritePropertyName("date");
                        jsonWriter.WriteValue(promotion.Promoted_Date);

                        jsonWriter.WritePropertyName("user");
                        jsonWriter.WriteValue(promotion.PromotedBy_User_Name);

                        if (promotion.Comments_Text != null)
                        {
                            jsonWriter.WritePropertyName("comments");
                            jsonWriter.WriteValue(promotion.Comments_Text);
                        }

                        jsonWriter.WritePropertyName("id");
                        jsonWriter.WriteValue(promotion.PackagePromotion_Id);

                        jsonWriter.WriteEndObject();
                    }

                    jsonWriter.WriteEndArray();
                    jsonWriter.WriteEndObject();
                }

                jsonWriter.WriteEndArray();
            }
        }
        /// <summary>
        /// Requires POST. It checks permissions per operation, resolves and verifies both feeds,
        /// copies the package, and for promotions records the event and writes its numeric id as
        /// the whole response body.
        /// </summary>
        private async Task PromotePackageAsync(HttpContext context, LoggedResponseStream output, ApiKey key)
        {
            if (!string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                throw new HttpException(405, "Method not supported.");

            var args = this.GetPromotePackageArgs(context);

            // A request that both promotes and repackages needs both key permissions.
            if (args.IsPromotion && !key.AllowPackagePromotionApi)
                throw new HttpException(403, "The specified API key does not permit access to the Package Promotion API.");

            if (args.IsRepackage && !key.AllowRepackagingApi)
                throw new HttpException(403, "The specified API key does not permit access to the Repackaging API.");

            // Without fromFeed or toFeed the request is repackage-only; Validate has ensured Feed
            // is set, so it becomes both source and target.
            bool repackageOnly = !args.IsPromotion;
            if (repackageOnly)
            {
                args.FromFeed = args.Feed;
                args.ToFeed = args.Feed;
            }

            // The source feed is looked up by name, with the first argument left null. The same
            // call with an id and a null name is used below for a configured target.
            var fromFeedData = Feeds_GetFeed(null, args.FromFeed);
            // A missing or blank configuration XML leaves feedConfig null, which later means the
            // feed has no Promote To Feed target.
            var feedConfig = string.IsNullOrWhiteSpace(fromFeedData?.FeedConfiguration_Xml)
                ? null
                : (FeedConfig)Persistence.DeserializeFromPersistedObjectXml(fromFeedData.FeedConfiguration_Xml);

            // This must run before fromFeedData is dereferenced, because it is what throws for an
            // unknown or inactive source feed.
            this.VerifyFromFeed(args, fromFeedData, feedConfig);

            // When promoting from a feed that names a Promote To Feed target, that target wins over
            // args.ToFeed; VerifyFromFeed has already rejected a promotion that sets both.
            var toFeedData = feedConfig?.PromoteToFeedId != null && !repackageOnly
                ? Feeds_GetFeed(feedConfig.PromoteToFeedId, null)
                : Feeds_GetFeed(null, args.ToFeed);
            // The same-feed and matching-type rules are enforced here, so later casts between the
            // two feeds rely on both having one feed type.
            this.VerifyToFeed(args, repackageOnly, fromFeedData, toFeedData);

            // Both feed objects are disposed once the copy and the recording are finished.
            using (var fromFeed = Feed.GetFeed(fromFeedData.Feed_Id))
            using (var toFeed = Feed.GetFeed(toFeedData.Feed_Id))
            {
                var toSyncFeed = toFeed as ISyncFeed;
                // Docker handling is chosen from the source feed alone; VerifyToFeed has already
                // required the target to have the same feed type name.
                bool isDockerFeed = fromFeed is DockerFeed;
                var fromSyncFeed = fromFeed as ISyncFeed;

                if (fromSyncFeed == null)
                    throw new HttpException(400, $"Specified from feed '{args.FromFeed}' is not a sync-able feed type.");

                // For non-Docker feeds this may resolve "latest" or "latest-stable" and write the
                // concrete version back into args.Version, which the promotion record below then
                // uses.
                var packageId = await this.GetPackageId(args, fromFeed, fromSyncFeed, isDockerFeed);

                if (isDockerFeed)
                    await this.SyncDockerImage(fromSyncFeed, toSyncFeed, packageId);
                else
                    await this.SyncPackage(fromSyncFeed, toSyncFeed, packageId, args);

                // Only promotions are recorded. A repackage-only request returns an empty body.
                if (!repackageOnly)
                {
                    using (var db = new Context(false))
                    {
                        // The recorded user is the current WebUserContext principal. Both the
                        // source version and NewVersion are stored, so a combined
                        // promote-and-repackage keeps both versions.
                        int promotionId = (await db.Packages_RecordPackagePromotionAsync(args.PackageName, AH.CoalesceString(args.Version, args.OldVersion), args.GroupName, fromFeedData.Feed_Name, toFeedData.Feed_Name, ((IUserDirectoryPrincipal)WebUserContext.UserInfo).Name, args.Comments, args.NewVersion)).Value;

                        // The small buffer is enough because only the integer id is written.
                        // leaveOpen keeps the output stream usable for the base handler.
                        using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 16, true))
                        {
                            writer.Write(promotionId);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A Content-Type containing application/json means the body is parsed as JSON; anything
        /// else is read as form fields. Both paths end in Validate, which may rewrite Version and
        /// OldVersion.
        /// </summary>
        private PromotePackageUrlArguments GetPromotePackageArgs(HttpContext context)
        {
            PromotePackageUrlArguments args;

            if (context.Request.ContentType.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) > -1)
            {
                try
                {
                    // Rewinding lets the body be read in full even if something earlier already
                    // consumed the input stream.
                    context.Request.InputStream.Position = 0;
                    using (var reader = new RequestInputStreamReader(context.Request.InputStream))
                    {
                        string inputText = reader.ReadToEnd();
                        // JSON names map through the JsonProperty attributes. If a body holds both
                        // group and groupName, whichever comes later in the body sets GroupName.
                        args = JsonConvert.DeserializeObject<PromotePackageUrlArguments>(inputText);

                        if (args == null)
                            throw new HttpException(400, "Invalid JSON arguments in request body.");
                    }
                }
                catch
                {
                    // Every failure in this block, including a null result and malformed JSON,
                    // becomes the same 400 response.
                    throw new HttpException(400, "Invalid JSON arguments in request body.");
                }
            }
            else
            {
                args = new PromotePackageUrlArguments(context.Request.Form);
            }

            args.Validate();
            return args;
        }
        /// <summary>
        /// Rejects a missing or inactive target feed. It allows source and target to match only for
        /// repackage-only requests and requires identical feed type names. It then demands
        /// PromoteToFeed rights for a promotion and ManageUpstream rights for a repackage, both on
        /// the target feed.
        /// </summary>
        private void VerifyToFeed(PromotePackageUrlArguments args, bool repackageOnly, Data.Tables.Feeds fromFeedData, Data.Tables.Feeds toFeedData)
        {
            if (toFeedData == null)
                throw new HttpException(400, $"Specified to feed '{args.ToFeed}' does not exist.");
            if (!toFeedData.Active_Indicator)
                throw new HttpException(400, $"Specified to feed '{args.ToFeed}' is inactive.");

            // In repackage-only mode both feeds come from args.Feed, so equality is expected there
            // and not an error.
            if ((fromFeedData.Feed_Id == toFeedData.Feed_Id) && !repackageOnly)
                throw new HttpException(400, "The specified from and to feeds must be different.");
            if (fromFeedData.FeedType_Name != toFeedData.FeedType_Name)
                throw new HttpException(400, "The specified feeds must have matching feed types (" + fromFeedData.FeedType_Name + " != " + toFeedData.FeedType_Name + ").");

            if (!repackageOnly)
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.PromoteToFeed, toFeedData.Feed_Id);
            if (args.IsRepackage)
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageUpstream, toFeedData.Feed_Id);
        }
        /// <summary>
        /// Rejects a missing or inactive source feed and settles how the target is chosen:
        /// args.ToFeed is required unless the source feed configures a Promote To Feed target, and
        /// the two may not be given together.
        /// </summary>
        private void VerifyFromFeed(PromotePackageUrlArguments args, Data.Tables.Feeds fromFeedData, FeedConfig feedConfig)
        {
            if (fromFeedData == null)
                throw new HttpException(400, $"Specified from feed '{args.FromFeed}' does not exist.");
            if (!fromFeedData.Active_Indicator)
                throw new HttpException(400, $"Specified from feed '{args.FromFeed}' is inactive.");

            // In repackage-only mode args.ToFeed was already set to args.Feed, so this check
            // passes there.
            if (feedConfig?.PromoteToFeedId == null && string.IsNullOrEmpty(args.ToFeed))
                throw new HttpException(400, "toFeed must be set if fromFeed is set.");

            // An empty args.Feed here means the request is a promotion, since Validate forbids
            // feed alongside fromFeed or toFeed.
            if (feedConfig != null && string.IsNullOrEmpty(args.Feed))
            {
                if (feedConfig.PromoteToFeedId != null && !string.IsNullOrEmpty(args.ToFeed))
                    throw new HttpException(400, "toFeed cannot be used when the fromFeed has configured a target feed in the Promote To Feed setting.");
            }
        }
        /// <summary>
        /// Builds the id from group, name and version. The version falls back to OldVersion when
        /// Version is empty, which is the case after Validate moves a repackage's version into
        /// OldVersion.
        /// </summary>
        private async Task<ReplicationPackageId> GetPackageId(PromotePackageUrlArguments args, Feed fromFeed, ISyncFeed fromSyncFeed, bool isDockerFeed)
        {
            if (!isDockerFeed)
            {
                // The keywords are compared case-sensitively, and only for non-Docker feeds; for
                // Docker the version is used as a literal tag name. The flag passed is true only
                // for "latest".
                if (args.Version == "latest" || args.Version == "latest-stable")
                {
                    args.Version = await fromSyncFeed.GetLatestSyncPackageVersionAsync(args.GroupName, args.PackageName, args.Version == "latest");
                    if (args.Version == null)
                        throw new HttpException(400, $"Specified package '{args.PackageName}' (group '{args.GroupName ?? "<null>"}') was not found in feed '{fromFeed.FeedName}'.");
                }
            }

            return new ReplicationPackageId(args.GroupName, args.PackageName, AH.CoalesceString(args.Version, args.OldVersion));
        }
        /// <summary>
        /// Copies a Docker image item by item between the two Docker feeds. The repository entry
        /// goes first, then the config and layer blobs when storage is not shared, then the image
        /// keyed by digest, and last the tag.
        /// </summary>
        private async Task SyncDockerImage(ISyncFeed fromSyncFeed, ISyncFeed toSyncFeed, ReplicationPackageId packageId)
        {
            var fromDockerFeed = fromSyncFeed as DockerFeed;
            var toDockerFeed = toSyncFeed as DockerFeed;

            // The requested version is matched as a tag name, ignoring case. The tag's own
            // spelling and digest are used from here on.
            var srcTag = (await fromDockerFeed.GetRepositoryTagsAsync(packageId.Name, false)).FirstOrDefault(t => string.Equals(t.Tag_Name, packageId.Version, StringComparison.OrdinalIgnoreCase));
            if (srcTag == null)
                throw new InvalidOperationException($"Specified image ({packageId.Name}:{packageId.Version}) was not found in {fromDockerFeed.FeedName} feed.");

            // The database context is opened here and disposed in the finally block, whether the
            // copy succeeds or throws.
            var db = new Context(true);
            try
            {
                await SyncItemAsync(new ReplicationPackageId(null, packageId.Name, packageId.Version, "repo"));

                // Blobs are copied only when at least one of the two feeds does not use common
                // blob storage.
                if (!fromDockerFeed.UseCommonBlobStorage || !toDockerFeed.UseCommonBlobStorage)
                {
                    var manifestData = await db.DockerImages_GetImageAsync(fromDockerFeed.FeedId, packageId.Name, srcTag.Tag_Name);

                    var manifest = new DockerManifest(manifestData.ManifestJson_Bytes);

                    // A manifest listing sub-images is refused, because only config and layer
                    // blobs of a single manifest are copied.
                    if (manifest.SubImages != null && manifest.SubImages.Count > 0)
                        throw new InvalidOperationException($"Specified image ({packageId.Name}:{srcTag.Tag_Name}) includes a fat manifest and cannot be promoted.  Please tag and push this image via the docker command line");

                    // A blob is identified by its digest as the name, with placeholder version
                    // "(blob)" and file type "blob". A blob the source lacks is skipped silently
                    // by SyncItemAsync.
                    if (manifest.Config != null)
                        await SyncItemAsync(new ReplicationPackageId(null, manifest.Config.Digest.ToString(), "(blob)", "blob"));

                    foreach (var layer in manifest.Layers)
                        await SyncItemAsync(new ReplicationPackageId(null, layer.Digest.ToString(), "(blob)", "blob"));
                }

                // The image entry uses the repository as group, the image digest as name and the
                // tag as version. The tag entry uses the tag name with the placeholder version
                // "(tag)".
                await SyncItemAsync(new ReplicationPackageId(packageId.Name, srcTag.Image_Digest, srcTag.Tag_Name, "image"));
                await SyncItemAsync(new ReplicationPackageId(packageId.Name, srcTag.Tag_Name, "(tag)", "tag"));
            }
            finally
            {
                if (db != null)
                    db.Dispose();
            }

            // Fetches one item from the source, stamps its publish date with the current UTC time
            // and installs it into the target. A missing blob is skipped, and any other missing
            // item throws.
            async Task SyncItemAsync(ReplicationPackageId itemId)
            {
                using (var from = await fromSyncFeed.GetSyncPackageAsync(itemId))
                {
                    if (from == null && itemId.FileType == "blob")
                        return;

                    if (from == null)
                        throw new InvalidOperationException($"Specified image ({itemId.Name}:{itemId.Version}) was not found in {fromDockerFeed.FeedName} feed.");

                    from.PublishDate = DateTime.UtcNow;
                    await toSyncFeed.InstallSyncPackageAsync(from, true);
                }
            }
        }
        /// <summary>
        /// Copies a regular package. It repackages first when asked, then either hands off to the
        /// PyPI promotion path or installs the package into the target.
        /// </summary>
        private async Task SyncPackage(ISyncFeed fromSyncFeed, ISyncFeed toSyncFeed, ReplicationPackageId packageId, PromotePackageUrlArguments args)
        {
            var fromFeed = fromSyncFeed as Feed;
            var fromRepackageFeed = fromFeed as IRepackageFeed;
            // Repackaging requires the source feed to implement IRepackageFeed.
            if (args.IsRepackage && fromRepackageFeed == null)
                throw new HttpException(400, $"Specified feed '{args.FromFeed}' does not support repackaging.");

            // The cache call runs only when the feed does not already return the package.
            using (var from = await fromSyncFeed.GetSyncPackageAsync(packageId) ?? await fromSyncFeed.CacheSyncPackageAsync(packageId))
            {

                if (from == null)
                    throw new HttpException(400, $"Specified package '{packageId.Name}' (group '{packageId.Group ?? "<null>"}') was not found in feed '{fromFeed.FeedName}'.");

                if (args.IsRepackage)
                {
                    // The stream is reset before RepackageAsync reads it and rewound afterwards,
                    // so the later install reads the package from its first byte.
                    from.ResetStream();
                    await fromRepackageFeed.RepackageAsync(from.PackageStream, packageId.Group, packageId.Name, args.OldVersion, args.NewVersion, args.Comments);
                    from.PackageStream.Position = 0;
                }

                // A PyPI target promotes through its own method and returns early, so the
                // publish-date stamp and InstallSyncPackageAsync below are skipped. The cast of
                // the source is sound because the feed types were required to match.
                if (toSyncFeed is PypiFeed pypi)
                {
                    await pypi.PromotePackageAsync((PypiFeed)fromFeed, packageId);
                    return;
                }

                //note: set publish date to now for promoted package
                from.PublishDate = DateTime.UtcNow;

                await toSyncFeed.InstallSyncPackageAsync(from, true);
            }
        }

        /// <summary>
        /// Holds the list filters read from the query string. The parameterless constructor leaves
        /// every filter null.
        /// </summary>
        private sealed class ListPromotionsUrlArguments
        {
            public ListPromotionsUrlArguments()
            {
            }

            public ListPromotionsUrlArguments(NameValueCollection queryString)
            {
                this.Group = queryString["groupName"];
                this.PackageName = queryString["packageName"];
                this.Version = queryString["version"];
                this.FromFeedName = queryString["fromFeed"];
                this.ToFeedName = queryString["toFeed"];
            }

            public string FromFeedName { get; }
            public string ToFeedName { get; }
            public string Group { get; }
            public string PackageName { get; }
            public string Version { get; set; }
        }

        /// <summary>
        /// Filled either by JSON deserialization through the parameterless constructor or from form
        /// fields. IsPromotion and IsRepackage are derived from which fields are non-empty, and
        /// Validate enforces the allowed combinations.
        /// </summary>
        private sealed class PromotePackageUrlArguments
        {
            public PromotePackageUrlArguments()
            {
            }

            public PromotePackageUrlArguments(NameValueCollection form)
            {
                this.Feed = form["feed"];
                this.FromFeed = form["fromFeed"];
                this.ToFeed = form["toFeed"];
                // For form posts, the groupName and group fields are combined into GroupName.
                this.GroupName = AH.CoalesceString(form["groupName"], form["group"]);
                this.PackageName = form["packageName"];
                this.Version = form["version"];
                this.OldVersion = form["oldVersion"];
                this.NewVersion = form["newVersion"];
                this.Comments = form["comments"];
            }

            /// <summary>
            /// Example: feed "F", version "1.0" and newVersion "1.0-x" makes IsRepackage true while
            /// oldVersion is empty. Version moves into OldVersion and becomes null, and the checks
            /// below then pass as a repackage-only request.
            /// </summary>
            public void Validate()
            {
                if (this.IsRepackage && string.IsNullOrEmpty(this.OldVersion) && !string.IsNullOrEmpty(this.Version))
                {
                    this.OldVersion = this.Version;
                    this.Version = null;
                }

                if (!this.IsPromotion && !this.IsRepackage)
                    throw new HttpException(400, "Cannot use this API without promoting or repackaging a package.");

                if (this.IsPromotion)
                {
                    // This fires when feed is given together with either fromFeed or toFeed, since
                    // either one makes IsPromotion true.
                    if (!string.IsNullOrEmpty(this.Feed))
                        throw new HttpException(400, "feed cannot be set if fromFeed and toFeed are set.");
                    // A request with only fromFeed passes here; VerifyFromFeed then still needs
                    // toFeed unless the source configures a target.
                    if (string.IsNullOrEmpty(this.FromFeed))
                        throw new HttpException(400, "fromFeed must be set if toFeed is set.");
                }
                else
                {
                    if (string.IsNullOrEmpty(this.Feed))
                        throw new HttpException(400, "Either feed or fromFeed and toFeed must be set.");
                }

                if (this.IsRepackage)
                {
                    // Reached only when version and oldVersion were both supplied, because a lone
                    // version was already moved into OldVersion above.
                    if (!string.IsNullOrEmpty(this.Version))
                        throw new HttpException(400, "version cannot be set if oldVersion and newVersion are set.");

                    if (string.IsNullOrEmpty(this.OldVersion))
                        throw new HttpException(400, "oldVersion must be set if newVersion is set.");
                    if (string.IsNullOrEmpty(this.NewVersion))
                        throw new HttpException(400, "newVersion must be set if oldVersion is set.");
                }
                else
                {
                    if (string.IsNullOrEmpty(this.Version))
                        throw new HttpException(400, "Either version or oldVersion and newVersion must be set.");
                }
            }

            /// <summary>
            /// Both flags are excluded from JSON by JsonIgnore. They are recomputed on every read,
            /// so the Feed, FromFeed and ToFeed assignments in PromotePackageAsync change their
            /// results afterwards.
            /// </summary>
            [JsonIgnore]
            public bool IsPromotion => !string.IsNullOrEmpty(this.FromFeed) || !string.IsNullOrEmpty(this.ToFeed);
            [JsonIgnore]
            public bool IsRepackage => !string.IsNullOrEmpty(this.OldVersion) || !string.IsNullOrEmpty(this.NewVersion);

            [JsonProperty("feed", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Feed { get; set; }

            [JsonProperty("fromFeed", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string FromFeed { get; set; }

            [JsonProperty("toFeed", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string ToFeed { get; set; }

            /// <summary>
            /// A write-only alias, so the JSON name "group" also sets GroupName.
            /// </summary>
            [JsonProperty("group", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Group
            {
                set => this.GroupName = value;
            }

            [JsonProperty("groupName", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string GroupName { get; set; }

            /// <summary>
            /// packageName carries no DefaultValueHandling setting, unlike the other properties,
            /// and Validate does not check it.
            /// </summary>
            [JsonProperty("packageName")]
            public string PackageName { get; set; }

            [JsonProperty("version", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Version { get; set; }

            [JsonProperty("oldVersion", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string OldVersion { get; set; }

            [JsonProperty("newVersion", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string NewVersion { get; set; }

            [JsonProperty("comments", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Comments { get; set; }
        }
    }
}

/*
 * Carries a ProGet feed's settings to and from JSON for the feed management API. One constructor
 * fills the model from a feed row, the database context and the feed's live configuration.
 * Requests take the other path: FromRequest deserializes the body, and GetFeedConfigurationXml
 * turns the result into a FeedConfig. Feed type names differ between the database and the API, so
 * a static table built once from FeedTypes translates them both ways. FeedRetentionJsonModel does
 * the same round trip for retention rules, turning comma-separated lists in the stored
 * configuration into JSON arrays and back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Privobex.IO;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement.Models
{
    /// <summary>
    /// Provides a JSON model for ProGet feeds.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal sealed class FeedModel
    {
        /// <summary>
        /// Used by JsonSerializer in FromRequest; models built this way keep Exists false and every
        /// nullable setting null until the body supplies it.
        /// </summary>
        public FeedModel()
        {
        }

        /// <summary>
        /// Loads the license list from the database and passes it to the main constructor, so
        /// callers with only a context can still build the model.
        /// </summary>
        public FeedModel(Privobex.ProGet.Data.Tables.Feeds f, Context db, WebApiContext apiContext)
            : this(f, db, db.Licenses_GetLicenses().Licenses_Extended, apiContext)
        {
        }
        /// <summary>
        /// Builds the model for an existing feed from the row, several database queries and the
        /// feed's live configuration; it is the only path that sets Exists to true.
        /// </summary>
        public FeedModel(Privobex.ProGet.Data.Tables.Feeds f, Context db, IList<Licenses_Extended> licenses, WebApiContext apiContext)
        {
            this.Exists = true;
            this.Name = f.Feed_Name;
            // Fetches every alternate name in the system and filters by Feed_Id in memory, so a
            // feed with none gets an empty array rather than null.
            this.AlternateNames = db.Feeds_GetAlternateNames().Where(n => n.Feed_Id == f.Feed_Id).Select(n => n.Alternate_Feed_Name).ToArray();
            this.FeedType = ToApiFeedName(f.FeedType_Name);
            this.Description = f.Feed_Description;
            this.Active = f.Active_Indicator;
            this.CacheConnectors = f.Cache_Connectors_Indicator;
            this.Connectors = db.Feeds_GetFeedConnectors(f.Feed_Id).Select(s => s.Connector_Name).ToArray();
            // Global variables (null Feed_Id) are included together with the feed's own.
            // When a feed variable has the same name as a global one, the feed's value is used.
            this.VariableDictionary = db.Variables_GetVariables().Where(v => v.Feed_Id == f.Feed_Id || v.Feed_Id == null).GroupBy(mc => mc.Variable_Name.ToString()).ToDictionary(g => g.Key, g => PrivobexLib.UTF8Encoding.GetString(g.OrderBy(mc => mc.Feed_Id == null).First().Variable_Value));
            this.DropPath = f.DropPath_Text;
            this.PackageStoreConfigurationXML = f.PackageStoreConfiguration_Xml;
            this.FeedPathOverride = f.FeedPathOverride_Text;

            // The feed object is disposed when the constructor ends, so every value needed from it
            // or its FeedConfig must be copied out before then.
            using var feed = Feed.GetFeed(f, db);
            var config = feed.FeedConfig;
            this.PackageStatisticsEnabled = config.PackageStatisticsEnabled;
            this.RestrictPackageStatistics = config.RestrictPackageStatistics;
            this.DeploymentRecordsEnabled = config.DeploymentRecordsEnabled;
            this.UsageRecordsEnabled = config.UsageRecordsEnabled;
            this.VulnerabilitiesEnabled = config.VulnerabilitiesEnabled;
            this.LicensesEnabled = config.LicensesEnabled;
            this.UseWithProjects = config.UseWithProjects;

            // Feeds that do not implement IBrowsablePackageFeed leave EndpointUrl null, and the
            // JsonObject setting then drops it from the output.
            if (feed is IBrowsablePackageFeed b)
                this.EndpointUrl = b.ApiEndpointUrl;

            // These six settings exist only on NuGet configurations; for other feed types they
            // stay null and are dropped from the JSON.
            if (config is NuGetFeedConfig nuGetConfig)
            {
                this.SymbolServerEnabled = nuGetConfig.SymbolServerEnabled;
                this.StripSymbols = nuGetConfig.StripSymbolFiles;
                this.StripSource = nuGetConfig.StripSourceCode;
                this.StripSignature = nuGetConfig.StripSignature;
                this.UseApiV3 = nuGetConfig.UseApiV3;
                this.DisableApiV2 = nuGetConfig.DisableApiV2;
            }

            // Each stored rule is persisted XML, so it is deserialized into a
            // FeedRetentionRuleConfiguration before being reshaped into the JSON form.
            this.RetentionRules = db.FeedRetentionRules_GetRules(f.Feed_Id)
                .Select(s => new FeedRetentionJsonModel(Serialization.Persistence.DeserializeFromPersistedObjectXml<FeedRetentionRuleConfiguration>(s.FeedRetention_Configuration, true))).ToArray();

            // Depends on the calling API context, so two callers can get different CanPublish
            // values for the same feed.
            this.CanPublish = apiContext.CanAddPackage(f.Feed_Id);
        }

        /// <summary>
        /// Not serialized; it only tells code holding a model whether it came from a stored feed or
        /// from a request body.
        /// </summary>
        [JsonIgnore]
        public bool Exists { get; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("alternateNames")]
        public string[] AlternateNames { get; set; }
        [JsonProperty("feedType")]
        public string FeedType { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("active")]
        public bool? Active { get; set; }
        [JsonProperty("cacheConnectors")]
        public bool? CacheConnectors { get; set; }
        [JsonProperty("dropPath")]
        public string DropPath { get; set; }
        /// <summary>
        /// The JSON key "packagesPath" differs from the property name, so clients must use the key
        /// and not the C# name.
        /// </summary>
        [JsonProperty("packagesPath")]
        public string FeedPathOverride { get; set; }
        [JsonProperty("packageStore")]
        public string PackageStoreConfigurationXML { get; set; }
        [JsonProperty("symbolServerEnabled")]
        public bool? SymbolServerEnabled { get; set; }
        [JsonProperty("stripSymbols")]
        public bool? StripSymbols { get; set; }
        [JsonProperty("stripSource")]
        public bool? StripSource { get; set; }
        [JsonProperty("stripSignature")]
        public bool? StripSignature { get; set; }
        [JsonProperty("useApiV3")]
        public bool? UseApiV3 { get; set; }
        [JsonProperty("disableApiV2")]
        public bool? DisableApiV2 { get; set; }
        /// <summary>
        /// There is no setter, so only the feed constructor assigns it.
        /// </summary>
        [JsonProperty("endpointUrl")]
        public string EndpointUrl { get; }
        [JsonProperty("connectors")]
        public string[] Connectors { get; set; }
        [JsonProperty("retentionRules")]
        public FeedRetentionJsonModel[] RetentionRules { get; set; }
        [JsonProperty("variables")]
        public Dictionary<string, string> VariableDictionary { get; set; }
        /// <summary>
        /// Non-nullable, so it is always written; a model read from a request has false here unless
        /// the body sets it.
        /// </summary>
        [JsonProperty("canPublish")]
        public bool CanPublish { get; set; }

        [JsonProperty("packageStatisticsEnabled")]
        public bool? PackageStatisticsEnabled { get; set; }
        [JsonProperty("restrictPackageStatistics")]
        public bool? RestrictPackageStatistics { get; set; }
        [JsonProperty("deploymentRecordsEnabled")]
        public bool? DeploymentRecordsEnabled { get; set; }
        [JsonProperty("usageRecordsEnabled")]
        public bool? UsageRecordsEnabled { get; set; }
        [JsonProperty("vulnerabilitiesEnabled")]
        public bool? VulnerabilitiesEnabled { get; set; }
        [JsonProperty("licensesEnabled")]
        public bool? LicensesEnabled { get; set; }
        [JsonProperty("useWithProjects")]
        public bool? UseWithProjects { get; set; }
        /// <summary>
        /// Never set by the feed constructor, so it is null in responses; it matters only as input
        /// to GetFeedConfigurationXml.
        /// </summary>
        [JsonProperty("retentionRulesEnabled")]
        public bool? RetentionRulesEnabled { get; set; }

        /// <summary>
        /// Reads the request body as UTF-8 JSON into a new model. UndisposableStream stops the
        /// reader's disposal from closing the request stream, and a seekable stream is rewound
        /// afterwards so later code can read the body again.
        /// </summary>
        public static FeedModel FromRequest(AhHttpRequest request)
        {
            FeedModel model;

            using (var reader = new JsonTextReader(new StreamReader(new UndisposableStream(request.InputStream), PrivobexLib.UTF8Encoding)))
            {
                var serializer = new JsonSerializer();
                model = serializer.Deserialize<FeedModel>(reader);
            }
            if (request.InputStream.CanSeek)
                request.InputStream.Position = 0;
            return model;
        }
        /// <summary>
        /// Case-insensitive lookup in feedTypeMaps. An unknown name matches nothing, so
        /// FirstOrDefault returns the default tuple and the result is null, not an exception. For
        /// example, "Debian2" becomes "debian".
        /// </summary>
        internal static string ToApiFeedName(string dbName)
        {
            return feedTypeMaps.FirstOrDefault(v => string.Equals(v.Db, dbName, StringComparison.OrdinalIgnoreCase)).Api;
        }
        /// <summary>
        /// Reverse of ToApiFeedName. For example, "debianlegacy" becomes "Debian" and "DEBIAN"
        /// becomes "Debian2"; an unknown name returns null.
        /// </summary>
        internal static string ToDbFeedType(string apiName)
        {
            return feedTypeMaps.FirstOrDefault(v => string.Equals(v.Api, apiName, StringComparison.OrdinalIgnoreCase)).Db;
        }
        /// <summary>
        /// Built once when the type is first used; both lookups scan it in order and take the first
        /// match.
        /// </summary>
        internal static readonly (string Db, string Api)[] feedTypeMaps = BuildRubbishFeedTypeMap().ToArray();
        private static IEnumerable<(string Db, string Api)> BuildRubbishFeedTypeMap()
        {
            foreach (var n in FeedTypes.GetValues())
            {
                // Only the two Debian types get different API names; every other database name is
                // lowercased, so "NuGet" becomes "nuget".
                yield return (n, n switch
                {
                    "Debian" => "debianlegacy",
                    "Debian2" => "debian",
                    _ => n.ToLower(),
                });
            }
        }

        /// <summary>
        /// Gets the feed configuration represented by this model.
        /// </summary>
        /// <returns>Feed configuration.</returns>
        public FeedConfig GetFeedConfigurationXml()
        {
            // A missing or unknown FeedType gives null here, which matches none of the named
            // branches below.
            var feedType = ToDbFeedType(this.FeedType);

            FeedConfig config;

            // Each NuGet setting left out of the request takes the default of a fresh
            // NuGetFeedConfig. StripSource is stored inverted, and !null stays null: false gives
            // true, true gives false, and null gives the default. UseApiV3 defaults to true only
            // for NuGet and Chocolatey, and DisableApiV2 is true only when the request says true.
            if (FeedTypes.IsNuGetType(feedType))
                config = new NuGetFeedConfig
                {
                    StripSourceCodeInvert = !this.StripSource ?? new NuGetFeedConfig().StripSourceCodeInvert,
                    SymbolServerEnabled = this.SymbolServerEnabled ?? new NuGetFeedConfig().SymbolServerEnabled,
                    StripSignature = this.StripSignature ?? new NuGetFeedConfig().StripSignature,
                    StripSymbolFiles = this.StripSymbols ?? new NuGetFeedConfig().StripSymbolFiles,
                    UseApiV3 = this.UseApiV3 ?? (ToDbFeedType(this.FeedType) is "NuGet" or "Chocolatey"),
                    DisableApiV2 = this.DisableApiV2 == true
                };
            else if ("Docker" == feedType)
                config = new DockerFeedConfig();
            else if ("npm" == feedType)
                config = new NpmFeedConfig();
            else if ("Debian" == feedType)
                config = new DebianFeedConfig();
            else
                config = new FeedConfig();

            // Shared settings work the same way: null keeps the default the new config was created
            // with. The result starts from defaults, not from any stored feed's configuration.
            config.PackageStatisticsEnabled = this.PackageStatisticsEnabled ?? config.PackageStatisticsEnabled;
            config.RestrictPackageStatistics = this.RestrictPackageStatistics ?? config.RestrictPackageStatistics;
            config.DeploymentRecordsEnabled = this.DeploymentRecordsEnabled ?? config.DeploymentRecordsEnabled;
            config.UsageRecordsEnabled = this.UsageRecordsEnabled ?? config.UsageRecordsEnabled;
            config.VulnerabilitiesEnabled = this.VulnerabilitiesEnabled ?? config.VulnerabilitiesEnabled;
            config.LicensesEnabled = this.LicensesEnabled ?? config.LicensesEnabled;
            config.UseWithProjects = this.UseWithProjects ?? config.UseWithProjects;
            config.RetentionRulesEnabled = this.RetentionRulesEnabled ?? config.RetentionRulesEnabled;

            return config;
        }
    }

    /// <summary>
    /// JSON form of one retention rule; the list settings are arrays here but comma-separated
    /// strings in FeedRetentionRuleConfiguration.
    /// </summary>
    internal sealed class FeedRetentionJsonModel
    {
        /// <summary>
        /// Used by the JSON deserializer when a request carries retention rules.
        /// </summary>
        public FeedRetentionJsonModel() { }

        /// <summary>
        /// Copies each setting unchanged except the four list fields, which are split by FromCsv;
        /// SizeTrigger is copied into SizeTriggerKb as it is.
        /// </summary>
        public FeedRetentionJsonModel(FeedRetentionRuleConfiguration s)
        {
            this.DeleteCached = s.DeleteCached;
            this.DeletePrereleaseVersions = s.DeletePrereleaseVersions;
            this.DeletePackageIds = FromCsv(s.DeletePackageIds);
            this.KeepPackageIds = FromCsv(s.KeepPackageIds);
            this.DeleteVersions = FromCsv(s.DeleteVersions);
            this.KeepVersions = FromCsv(s.KeepVersions);
            this.KeepUsedWithinDays = s.KeepUsedWithinDays;
            this.KeepVersionsCount = s.KeepVersionCount;
            this.SizeExclusive = s.SizeExclusive;
            this.SizeTriggerKb = s.SizeTrigger;
            this.TriggerDownloadCount = s.TriggerDownloadCount;
            this.KeepConsumedWithinDays = s.KeepConsumedWithinDays;
            this.KeepIfActivelyConsumed = s.KeepIfActivelyConsumed;
            this.KeepPackageUsageRemovedDays = s.KeepPackageUsageRemovedDays;
        }

        [JsonProperty("deletePrereleaseVersions")]
        public bool DeletePrereleaseVersions { get; set; }
        [JsonProperty("keepVersionsCount")]
        public int? KeepVersionsCount { get; set; }
        [JsonProperty("keepUsedWithinDays")]
        public int? KeepUsedWithinDays { get; set; }
        [JsonProperty("deletePackageIds")]
        public string[] DeletePackageIds { get; set; }
        [JsonProperty("keepPackageIds")]
        public string[] KeepPackageIds { get; set; }
        [JsonProperty("keepVersions")]
        public string[] KeepVersions { get; set; }
        [JsonProperty("deleteVersions")]
        public string[] DeleteVersions { get; set; }
        [JsonProperty("deleteCached")]
        public bool DeleteCached { get; set; }
        [JsonProperty("sizeTriggerKb")]
        public long? SizeTriggerKb { get; set; }
        [JsonProperty("sizeExclusive")]
        public bool SizeExclusive { get; set; }
        [JsonProperty("triggerDownloadCount")]
        public int? TriggerDownloadCount { get; set; }
        [JsonProperty("keepConsumedWithinDays")]
        public int? KeepConsumedWithinDays { get; set; }
        [JsonProperty("keepIfActivelyConsumed")]
        public bool KeepIfActivelyConsumed { get; set; }
        [JsonProperty("keepPackageUsageRemovedDays")]
        public int? KeepPackageUsageRemovedDays { get; set; }

        /// <summary>
        /// Reverse of the constructor. Lists are rejoined without spaces, so a stored " a, b "
        /// comes back from a round trip as "a,b".
        /// </summary>
        public FeedRetentionRuleConfiguration ToConfig()
        {
            return new FeedRetentionRuleConfiguration
            {
                DeleteCached = this.DeleteCached,
                DeletePackageIds = ToCsv(this.DeletePackageIds),
                DeletePrereleaseVersions = this.DeletePrereleaseVersions,
                DeleteVersions = ToCsv(this.DeleteVersions),
                KeepConsumedWithinDays = this.KeepConsumedWithinDays,
                KeepIfActivelyConsumed = this.KeepIfActivelyConsumed,
                KeepPackageIds = ToCsv(this.KeepPackageIds),
                KeepPackageUsageRemovedDays = this.KeepPackageUsageRemovedDays,
                KeepUsedWithinDays = this.KeepUsedWithinDays,
                KeepVersionCount = this.KeepVersionsCount,
                KeepVersions = ToCsv(this.KeepVersions),
                SizeExclusive = this.SizeExclusive,
                SizeTrigger = this.SizeTriggerKb,
                TriggerDownloadCount = this.TriggerDownloadCount
            };
        }

        /// <summary>
        /// Null, empty or whitespace-only input returns null, not an empty array. Entries are
        /// trimmed and blank ones dropped, so "a, ,b" gives ["a","b"].
        /// </summary>
        private static string[] FromCsv(string csv)
        {
            if (string.IsNullOrWhiteSpace(csv))
                return null;

            return csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// A null array stays null, so a missing list remains unset in the configuration. An empty
        /// array gives an empty string, and ["a","b"] gives "a,b".
        /// </summary>
        private static string ToCsv(string[] values)
        {
            if (values is null)
                return null;

            return string.Join(',', values);
        }
    }
}

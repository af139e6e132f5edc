/*
 * Converts between a stored feed and the JSON body of the feed management API. The database
 * constructor fills the model from the feed row, several lookups in db and the feed's live
 * configuration, and keeps that configuration in initialFeedConfig. FromRequest builds a model
 * from a request body instead, which leaves initialFeedConfig null until EnsureInitialConfig loads
 * it from an existing row. GetFeedConfigurationXml then applies only the settings the caller
 * supplied, on top of that saved configuration or on per-type defaults. Feed type names are
 * translated both ways through feedTypeMaps.
 */
using System.Text;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement.Models;

/// <summary>
/// Null-valued properties are left out of the serialized JSON, so settings that don't apply to a
/// feed's type, such as the NuGet or Docker ones, are absent rather than null.
/// </summary>
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
internal sealed class FeedModel
{
    /// <summary>
    /// Used when deserializing a request body; Exists stays false and every nullable setting stays
    /// null unless the JSON supplies it.
    /// </summary>
    public FeedModel()
    {
    }
    /// <summary>
    /// Reads the license list from db and passes it to the full constructor.
    /// </summary>
    public FeedModel(Privobex.ProGet.Data.Tables.Feeds f, Context db, WebApiContext apiContext) : this(f, db, db.Licenses_GetLicenses().Licenses_Extended, apiContext)
    {
    }
    /// <summary>
    /// Each call runs its own queries for alternate names, groups, connectors, variables and
    /// retention rules, and opens the concrete feed once.
    /// </summary>
    public FeedModel(Privobex.ProGet.Data.Tables.Feeds f, Context db, IList<Licenses_Extended> licenses, WebApiContext apiContext)
    {
        this.Exists = true;
        this.Name = f.Feed_Name;
        // Alternate names for all feeds are read and then filtered in memory to this feed's id.
        this.AlternateNames = [.. db.Feeds_GetAlternateNames().Where(n => n.Feed_Id == f.Feed_Id).Select(n => n.Alternate_Feed_Name)];
        this.FeedType = ToApiFeedName(f.FeedType_Name);
        // A null group id gives a null group, and so does an id that matches no group.
        this.FeedGroup = f.FeedGroup_Id == null ? null : db.FeedGroups_GetGroups().FirstOrDefault(g => g.FeedGroup_Id == f.FeedGroup_Id)?.FeedGroup_Name;
        this.Description = f.Feed_Description;
        this.Active = f.Active_Indicator;
        this.CacheConnectors = f.Cache_Connectors_Indicator;
        this.Connectors = db.Feeds_GetFeedConnectors(Feed_Id: f.Feed_Id).Select(s => s.Connector_Name).ToArray();
        // Global variables (null Feed_Id) are included with the feed's own; when a global and a
        // feed variable share a name, the feed variable's value is used.
        this.VariableDictionary = db.Variables_GetVariables().Where(v => v.Feed_Id == f.Feed_Id || (v.Feed_Id == null)).GroupBy(mc => mc.Variable_Name.ToString()).ToDictionary(g => g.Key, g => PrivobexLib.UTF8Encoding.GetString(g.OrderBy(mc => mc.Feed_Id == null).First().Variable_Value));
        this.DropPath = f.DropPath_Text;
        this.PackageStoreConfigurationXML = f.PackageStoreConfiguration_Xml;
        this.FeedPathOverride = f.FeedPathOverride_Text;

        // The concrete feed is disposed when the constructor returns. Only its FeedConfig is kept
        // in initialFeedConfig, so a later GetFeedConfigurationXml on this instance starts from
        // the stored settings.
        using var concreteFeed = Feed.GetFeed(f);
        var config = concreteFeed.FeedConfig;
        this.initialFeedConfig = config;
        // Each feature is read as a plain true or false, never null. Sending this model back
        // therefore sets every feature flag explicitly.
        this.PackageStatisticsEnabled = config.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics);
        this.RestrictPackageStatistics = config.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatisticsRestricted);
        this.DeploymentRecordsEnabled = config.FeedFeatures.HasFlag(FeedFeatures.DeploymentRecords);
        this.UsageRecordsEnabled = config.FeedFeatures.HasFlag(FeedFeatures.UsageRecords);
        this.VulnerabilitiesEnabled = config.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning);
        this.LicensesEnabled = config.FeedFeatures.HasFlag(FeedFeatures.LicenseDetection);
        this.UseWithProjects = config.FeedFeatures.HasFlag(FeedFeatures.ProjectsAndBuilds);
        this.EndpointUrl = concreteFeed.ApiEndpointUrl;

        // Only NuGet and Docker configurations fill type-specific settings; for any other type
        // they stay null and are omitted from the JSON.
        if (config is NuGetFeedConfig nugetConfig)
        {
            this.SymbolServerEnabled = nugetConfig.SymbolServerEnabled;
            this.StripSymbols = nugetConfig.StripSymbolFiles;
            this.StripSource = nugetConfig.StripSourceCode;
            this.StripSignature = nugetConfig.StripSignature;
            this.UseApiV3 = nugetConfig.UseApiV3;
            this.DisableApiV2 = nugetConfig.DisableApiV2;
        }
        else if (config is DockerFeedConfig dockerConfig)
        {
            this.UseCommonBlobStorage = dockerConfig.UseCommonBlobStorage;
            this.EnableStrictVersioning = dockerConfig.EnableStrictVersioning;
            this.BlockExternalLayers = dockerConfig.BlockExternalLayers;
            this.EnableLayerScanning = dockerConfig.EnableLayerScanning;
            this.DisableLatestTagGeneration = dockerConfig.DisableLatestTagGeneration;
        }

        // With throwOnError true, one stored rule whose XML cannot be deserialized makes the whole
        // constructor throw.
        this.RetentionRules = [.. db.FeedRetentionRules_GetRules(Feed_Id: f.Feed_Id).Select(s => new FeedRetentionJsonModel(Persistence.DeserializeFromPersistedObjectXml<FeedRetentionRuleConfiguration>(s.FeedRetention_Configuration, throwOnError: true)))];
        // Depends on the calling API context, not on the feed row.
        this.CanPublish = apiContext.CanAddPackage(f.Feed_Id);
    }

    /// <summary>
    /// True only for models built by the database constructors; false after FromRequest.
    /// </summary>
    [JsonIgnore]
    public bool Exists { get; }

    [JsonProperty("name")]
    public string Name { get; set; }
    [JsonProperty("alternateNames")]
    public string[] AlternateNames { get; set; }
    [JsonProperty("feedType")]
    public string FeedType { get; set; }
    [JsonProperty("feedGroup")]
    public string FeedGroup { get; set; }
    [JsonProperty("description")]
    public string Description { get; set; }
    [JsonProperty("active")]
    public bool? Active { get; set; }
    [JsonProperty("cacheConnectors")]
    public bool? CacheConnectors { get; set; }
    [JsonProperty("dropPath")]
    public string DropPath { get; set; }
    [JsonProperty("packagesPath")]
    public string FeedPathOverride { get; set; }
    [JsonProperty("packageStore")]
    public string PackageStoreConfigurationXML { get; set; }
    /// <summary>
    /// Here and in the following settings, null means not supplied, and GetFeedConfigurationXml
    /// leaves the matching configuration value unchanged.
    /// </summary>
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
    /// Has no setter, so it is output only; a value in a request body is not applied.
    /// </summary>
    [JsonProperty("endpointUrl")]
    public string EndpointUrl { get; }
    [JsonProperty("connectors")]
    public string[] Connectors { get; set; }
    [JsonProperty("retentionRules")]
    public FeedRetentionJsonModel[] RetentionRules { get; set; }
    [JsonProperty("variables")]
    public Dictionary<string, string> VariableDictionary { get; set; }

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
    /// The database constructor never fills this, so it is omitted on output. On input a non-null
    /// value replaces the configuration's RetentionRulesEnabled.
    /// </summary>
    [JsonProperty("retentionRulesEnabled")]
    public bool? RetentionRulesEnabled { get; set; }
    [JsonProperty("useCommonBlobStorage")]
    public bool? UseCommonBlobStorage { get; set; }
    [JsonProperty("enableStrictVersioning")]
    public bool? EnableStrictVersioning { get; set; }
    [JsonProperty("blockExternalLayers")]
    public bool? BlockExternalLayers { get; set; }
    [JsonProperty("enableLayerScanning")]
    public bool? EnableLayerScanning { get; set; }
    [JsonProperty("disableLatestTagGeneration")]
    public bool? DisableLatestTagGeneration { get; set; }

    /// <summary>
    /// Built once for the type from FeedTypes.GetValues, pairing each database type name with its
    /// API name.
    /// </summary>
    internal static readonly (string dbName, string apiName)[] feedTypeMaps = [.. BuildRubbishFeedTypeMap()];
    public static FeedModel FromRequest(AhHttpRequest request)
    {
        using var reader = new JsonTextReader(new StreamReader(new IO.UndisposableStream(request.InputStream), PrivobexLib.UTF8Encoding));
        var serializer = new JsonSerializer();
        var model = serializer.Deserialize<FeedModel>(reader);

        // Rewind stream so other handlers can read it.
        if (request.InputStream.CanSeek)
        {
            request.InputStream.Position = 0;
        }

        // A body holding only JSON null deserializes to null, so the caller can receive null
        // despite the ! operator.
        return model!;
    }
    /// <summary>
    /// Matching ignores case. An unknown name hits the default tuple and returns null; for example
    /// "NuGet" gives "nuget" and "Maven2" gives "maven".
    /// </summary>
    internal static string ToApiFeedName(string dbName) => feedTypeMaps.FirstOrDefault(v => string.Equals(v.dbName, dbName, StringComparison.OrdinalIgnoreCase)).apiName;
    /// <summary>
    /// Reverse of ToApiFeedName: "maven" gives "Maven2", "mavenlegacy" gives "Maven", and an
    /// unknown name gives null.
    /// </summary>
    internal static string ToDbFeedType(string apiName) => feedTypeMaps.FirstOrDefault(v => string.Equals(v.apiName, apiName, StringComparison.OrdinalIgnoreCase)).dbName;
    /// <summary>
    /// The types Debian2 and Maven2 take the plain API names debian and maven, while Debian and
    /// Maven get a legacy suffix. Every other type is just lowercased.
    /// </summary>
    private static IEnumerable<(string, string)> BuildRubbishFeedTypeMap()
    {
        foreach (var type in FeedTypes.GetValues())
        {
            yield return (type, type switch
            {
                "Debian" => "debianlegacy",
                "Debian2" => "debian",
                "Maven" => "mavenlegacy",
                "Maven2" => "maven",
                _ => type.ToLower()
            });
        }
    }

    /// <summary>
    /// On a model from FromRequest, call this before GetFeedConfigurationXml so that changes are
    /// applied over the feed's stored configuration. A null row, as for a new feed, leaves
    /// initialFeedConfig as it was.
    /// </summary>
    public void EnsureInitialConfig(Privobex.ProGet.Data.Tables.Feeds? row)
    {
        if (row != null)
        {
            using var concreteFeed = Feed.GetFeed(row);
            this.initialFeedConfig = concreteFeed.FeedConfig;
        }
    }
    /// <summary>
    /// The result is built in order: start from the saved or default configuration, round-trip it,
    /// apply type-specific settings, then apply feature flags and the retention switch.
    /// </summary>
    public FeedConfig GetFeedConfigurationXml(Privobex.ProGet.Data.Tables.Feeds feed)
    {
        var type = ToDbFeedType(this.FeedType);

        // Defaults are used only when no initial configuration exists. NuGet and Chocolatey turn
        // on UseApiV3, and Docker turns on common blob storage and layer scanning.
        var feedConfig = (this.initialFeedConfig ?? FeedTypes.ToFeedType(type) switch
        {
            Feeds.FeedType.NuGet => new NuGetFeedConfig() { UseApiV3 = true },
            Feeds.FeedType.Chocolatey => new NuGetFeedConfig() { UseApiV3 = true },
            Feeds.FeedType.PowerShell => new NuGetFeedConfig(),
            Feeds.FeedType.Docker => new DockerFeedConfig() { UseCommonBlobStorage = true, EnableLayerScanning = true },
            Feeds.FeedType.Npm => new Feeds.Npm.NpmFeedConfig(),
            Feeds.FeedType.Debian => new Feeds.Debian.DebianFeedConfig(),
            _ => new FeedConfig()
        });

        // Null leaves the flag alone, true sets it and false clears only that bit. For example,
        // with DeploymentRecords set, passing false leaves every other feature bit unchanged. The
        // local function captures the feedConfig variable, so it acts on the round-tripped object
        // assigned below.
        void setFlag(FeedFeatures flag, bool? value)
        {
            if (value == true)
            {
                feedConfig.FeedFeatures |= flag;
            }
            else if (value == false)
            {
                feedConfig.FeedFeatures &= ~flag;
            }
        }

        // roundtrip the attribute XML, so any items that were removed are no longer here
        feedConfig = Persistence.DeserializeFromPersistedObjectXml<FeedConfig>(Persistence.SerializeToPersistedObjectXml(feedConfig), throwOnError: true)!;

        if (feedConfig is NuGetFeedConfig nugetConfig)
        {
            // The value is stored inverted: stripSource true writes StripSourceCodeInvert false.
            if (this.StripSource.HasValue) nugetConfig.StripSourceCodeInvert = !this.StripSource.Value;
            if (this.SymbolServerEnabled.HasValue) nugetConfig.SymbolServerEnabled = this.SymbolServerEnabled.Value;
            if (this.StripSignature.HasValue) nugetConfig.StripSignature = this.StripSignature.Value;
            if (this.StripSymbols.HasValue) nugetConfig.StripSymbolFiles = this.StripSymbols.Value;
            if (this.UseApiV3.HasValue) nugetConfig.UseApiV3 = this.UseApiV3.Value;
            if (this.DisableApiV2.HasValue) nugetConfig.DisableApiV2 = this.DisableApiV2.Value;
        }
        else if (feedConfig is DockerFeedConfig dockerConfig)
        {
            // A change is checked only when the Docker feed already exists and the value differs.
            // It is refused if the feed has any images, and enabling it is refused when the feed's
            // file system is not a DirectoryFileSystem. Disabling it on such storage is allowed.
            if (this.UseCommonBlobStorage.HasValue)
            {
                using (var concreteFeed = DockerFeed.GetDockerFeed(feed.Feed_Id)) // create concreteFeed in scope statement
                {
                    if (concreteFeed != null)
                    {
                        if (dockerConfig.UseCommonBlobStorage != this.UseCommonBlobStorage.Value)
                        {
                            var hasImages = Context.Default.DockerImages_GetImages(feed.Feed_Id).Any();
                            if (hasImages)
                            {
                                throw new HttpException(400, "Cannot change common blob storage setting unless feed is empty.");
                            }
                            if (concreteFeed.RawFileSystem is not ProGet.Extensions.FileSystems.DirectoryFileSystem)
                            {
                                if (this.UseCommonBlobStorage.Value)
                                {
                                    throw new HttpException(400, "Common blob storage is not supported when using cloud storage.");
                                }
                            }
                        }
                    }
                    // Reached whenever a value was supplied and no check threw, including for a
                    // feed that GetDockerFeed did not find.
                    dockerConfig.UseCommonBlobStorage = this.UseCommonBlobStorage.Value;
                }
            }
            if (this.EnableStrictVersioning.HasValue) dockerConfig.EnableStrictVersioning = this.EnableStrictVersioning.Value;
            if (this.BlockExternalLayers.HasValue) dockerConfig.BlockExternalLayers = this.BlockExternalLayers.Value;
            if (this.EnableLayerScanning.HasValue) dockerConfig.EnableLayerScanning = this.EnableLayerScanning.Value;
            if (this.DisableLatestTagGeneration.HasValue) dockerConfig.DisableLatestTagGeneration = this.DisableLatestTagGeneration.Value;
        }

        // Each call touches one bit, so the order of these calls does not change the result.
        setFlag(FeedFeatures.PackageDownloadStatistics, this.PackageStatisticsEnabled);
        setFlag(FeedFeatures.PackageDownloadStatisticsRestricted, this.RestrictPackageStatistics);
        setFlag(FeedFeatures.DeploymentRecords, this.DeploymentRecordsEnabled);
        setFlag(FeedFeatures.UsageRecords, this.UsageRecordsEnabled);
        setFlag(FeedFeatures.VulnerabilityScanning, this.VulnerabilitiesEnabled);
        setFlag(FeedFeatures.LicenseDetection, this.LicensesEnabled);
        setFlag(FeedFeatures.ProjectsAndBuilds, this.UseWithProjects);

        feedConfig.RetentionRulesEnabled = this.RetentionRulesEnabled ?? feedConfig.RetentionRulesEnabled;

        return feedConfig;
    }
    /// <summary>
    /// Set by the database constructor or by EnsureInitialConfig; null otherwise, which makes
    /// GetFeedConfigurationXml fall back to type defaults.
    /// </summary>
    private FeedConfig? initialFeedConfig;
}

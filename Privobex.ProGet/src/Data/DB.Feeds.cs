using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Connector links are added and removed by the pair Feed_Id and Connector_Id, in that order in
    /// both calls.
    /// </summary>
    public static void Feeds_AddFeedConnector(int? Feed_Id, int? Connector_Id)
        => Context.Default.Feeds_AddFeedConnector(Feed_Id, Connector_Id);

    public static Task Feeds_AddFeedConnectorAsync(int? Feed_Id, int? Connector_Id)
        => Context.Default.Feeds_AddFeedConnectorAsync(Feed_Id, Connector_Id);

    /// <summary>
    /// Value0 comes before Feed_Id here, while Feeds_DeletePackageContainerScanner takes Feed_Id
    /// first. Both are ints, so transposed arguments compile.
    /// </summary>
    public static void Feeds_AddPackageContainerScanner(int? Value0, int? Feed_Id)
        => Context.Default.Feeds_AddPackageContainerScanner(Value0, Feed_Id);

    public static Task Feeds_AddPackageContainerScannerAsync(int? Value0, int? Feed_Id)
        => Context.Default.Feeds_AddPackageContainerScannerAsync(Value0, Feed_Id);

    /// <summary>
    /// Feed_Id defaults to null and travels as an InputOutput parameter, so the database can write
    /// a value back into it. The wrappers return it typed as int?.
    /// </summary>
    public static int? Feeds_CreateFeed(string Feed_Name, string FeedType_Name, string FeedConfiguration_Xml, int? Feed_Id = null)
        => Context.Default.Feeds_CreateFeed(Feed_Name, FeedType_Name, FeedConfiguration_Xml, Feed_Id);

    public static Task<int?> Feeds_CreateFeedAsync(string Feed_Name, string FeedType_Name, string FeedConfiguration_Xml, int? Feed_Id = null)
        => Context.Default.Feeds_CreateFeedAsync(Feed_Name, FeedType_Name, FeedConfiguration_Xml, Feed_Id);

    public static void Feeds_DeleteFeedConnector(int? Feed_Id, int? Connector_Id)
        => Context.Default.Feeds_DeleteFeedConnector(Feed_Id, Connector_Id);

    public static Task Feeds_DeleteFeedConnectorAsync(int? Feed_Id, int? Connector_Id)
        => Context.Default.Feeds_DeleteFeedConnectorAsync(Feed_Id, Connector_Id);

    public static void Feeds_DeletePackageContainerScanner(int? Feed_Id, int? Scanner_Id)
        => Context.Default.Feeds_DeletePackageContainerScanner(Feed_Id, Scanner_Id);

    public static Task Feeds_DeletePackageContainerScannerAsync(int? Feed_Id, int? Scanner_Id)
        => Context.Default.Feeds_DeletePackageContainerScannerAsync(Feed_Id, Scanner_Id);

    /// <summary>
    /// The second id is named Source_Id here, but VulnerabilitySource_Id in
    /// Feeds_AddVulnerabilitySource. Only position links the call to the parameter.
    /// </summary>
    public static void Feeds_DeleteVulnerabilitySource(int? Feed_Id, int? Source_Id)
        => Context.Default.Feeds_DeleteVulnerabilitySource(Feed_Id, Source_Id);

    public static Task Feeds_DeleteVulnerabilitySourceAsync(int? Feed_Id, int? Source_Id)
        => Context.Default.Feeds_DeleteVulnerabilitySourceAsync(Feed_Id, Source_Id);

    public static IList<Tables.FeedAlternateNames> Feeds_GetAlternateNames()
        => Context.Default.Feeds_GetAlternateNames().ToList();

    public static Task<IList<Tables.FeedAlternateNames>> Feeds_GetAlternateNamesAsync()
        => Context.Default.Feeds_GetAlternateNamesAsync();

    /// <summary>
    /// Both lookups are optional and both are always sent, with null for an omitted one. How the
    /// database combines an id and a name is not decided here.
    /// </summary>
    public static Tables.Feeds Feeds_GetFeed(int? feedId = null, string feedName = null)
        => Context.Default.Feeds_GetFeed(feedId, feedName);

    public static Task<Tables.Feeds> Feeds_GetFeedAsync(int? feedId = null, string feedName = null)
        => Context.Default.Feeds_GetFeedAsync(feedId, feedName);

    /// <summary>
    /// Feed_Id and Feed_Name are both sent, null when omitted. ToList reads all rows before
    /// returning.
    /// </summary>
    public static IList<Tables.FeedConnectors_Extended> Feeds_GetFeedConnectors(int? Feed_Id = null, string Feed_Name = null)
        => Context.Default.Feeds_GetFeedConnectors(Feed_Id, Feed_Name).ToList();

    public static Task<IList<Tables.FeedConnectors_Extended>> Feeds_GetFeedConnectorsAsync(int? Feed_Id = null, string Feed_Name = null)
        => Context.Default.Feeds_GetFeedConnectorsAsync(Feed_Id, Feed_Name);

    public static IList<Tables.FeedStorageStats> Feeds_GetFeedSizes()
        => Context.Default.Feeds_GetFeedSizes().ToList();

    public static Task<IList<Tables.FeedStorageStats>> Feeds_GetFeedSizesAsync()
        => Context.Default.Feeds_GetFeedSizesAsync();

    public static IList<Tables.Feeds> Feeds_GetFeeds(YNIndicator? IncludeInactive_Indicator = null)
        => Context.Default.Feeds_GetFeeds(IncludeInactive_Indicator).ToList();

    public static Task<IList<Tables.Feeds>> Feeds_GetFeedsAsync(YNIndicator? IncludeInactive_Indicator = null)
        => Context.Default.Feeds_GetFeedsAsync(IncludeInactive_Indicator);

    public static IList<Tables.FeedHealthReports> Feeds_GetHealth(int? Feed_Id = null)
        => Context.Default.Feeds_GetHealth(Feed_Id).ToList();

    public static Task<IList<Tables.FeedHealthReports>> Feeds_GetHealthAsync(int? Feed_Id = null)
        => Context.Default.Feeds_GetHealthAsync(Feed_Id);

    /// <summary>
    /// Only Feed_Id is required. Value2 and Value3 and the two detection flags are five nullable
    /// indicators in a row, so positional calls can shift them unnoticed. Named arguments keep them
    /// apart.
    /// </summary>
    public static void Feeds_RecordHealth(int? Feed_Id, string Value1 = null, YNIndicator? Value2 = null, YNIndicator? Value3 = null, string LastFeedHealthCheck_Data = null, YNIndicator? LastFeedHealthCheck_ErrorsDetected_Indicator = null, YNIndicator? LastFeedHealthCheck_WarningsDetected_Indicator = null)
        => Context.Default.Feeds_RecordHealth(Feed_Id, Value1, Value2, Value3, LastFeedHealthCheck_Data, LastFeedHealthCheck_ErrorsDetected_Indicator, LastFeedHealthCheck_WarningsDetected_Indicator);

    public static Task Feeds_RecordHealthAsync(int? Feed_Id, string Value1 = null, YNIndicator? Value2 = null, YNIndicator? Value3 = null, string LastFeedHealthCheck_Data = null, YNIndicator? LastFeedHealthCheck_ErrorsDetected_Indicator = null, YNIndicator? LastFeedHealthCheck_WarningsDetected_Indicator = null)
        => Context.Default.Feeds_RecordHealthAsync(Feed_Id, Value1, Value2, Value3, LastFeedHealthCheck_Data, LastFeedHealthCheck_ErrorsDetected_Indicator, LastFeedHealthCheck_WarningsDetected_Indicator);

    /// <summary>
    /// Value1 is a single string for all alternate names. It is passed through unchanged.
    /// </summary>
    public static void Feeds_SetAlternateNames(int? Feed_Id, string Value1)
        => Context.Default.Feeds_SetAlternateNames(Feed_Id, Value1);

    public static Task Feeds_SetAlternateNamesAsync(int? Feed_Id, string Value1)
        => Context.Default.Feeds_SetAlternateNamesAsync(Feed_Id, Value1);

    public static void Feeds_SetFeedGroup(int? Feed_Id, int? Group_Id)
        => Context.Default.Feeds_SetFeedGroup(Feed_Id, Group_Id);

    public static Task Feeds_SetFeedGroupAsync(int? Feed_Id, int? Group_Id)
        => Context.Default.Feeds_SetFeedGroupAsync(Feed_Id, Group_Id);

    public static void Feeds_SetFeedProperty(int? feedId = null, string feedName = null, string feedDescription = null, YNIndicator? feed_Active = null, YNIndicator? cache_Connectors_Indicator = null, string feedType_Name = null, string dropPath = null, string FeedPathOverride_Text = null, string packageStoreConfiguration_Xml = null, string AllowUnknownLicenses_Indicator = null, YNIndicator? enabled_Indicator = null, string feedConfig = null, string ReplicationConfiguration = null, string storagePath = null, YNIndicator? allowNoncompliant = null)
        => Context.Default.Feeds_SetFeedProperty(feedId, feedName, feedDescription, feed_Active, cache_Connectors_Indicator, feedType_Name, dropPath, FeedPathOverride_Text, packageStoreConfiguration_Xml, AllowUnknownLicenses_Indicator, enabled_Indicator, feedConfig, ReplicationConfiguration, storagePath, allowNoncompliant);

    public static Task Feeds_SetFeedPropertyAsync(int? feedId = null, string feedName = null, string feedDescription = null, YNIndicator? feed_Active = null, YNIndicator? cache_Connectors_Indicator = null, string feedType_Name = null, string dropPath = null, string FeedPathOverride_Text = null, string packageStoreConfiguration_Xml = null, string AllowUnknownLicenses_Indicator = null, YNIndicator? enabled_Indicator = null, string feedConfig = null, string ReplicationConfiguration = null, string storagePath = null, YNIndicator? allowNoncompliant = null)
        => Context.Default.Feeds_SetFeedPropertyAsync(feedId, feedName, feedDescription, feed_Active, cache_Connectors_Indicator, feedType_Name, dropPath, FeedPathOverride_Text, packageStoreConfiguration_Xml, AllowUnknownLicenses_Indicator, enabled_Indicator, feedConfig, ReplicationConfiguration, storagePath, allowNoncompliant);

    /// <summary>
    /// StartTime is supplied by the caller rather than taken from the clock here. DbType.DateTime
    /// carries no offset.
    /// </summary>
    public static void Feeds_SetLastSyncDate(int? Feed_Id, DateTime? StartTime)
        => Context.Default.Feeds_SetLastSyncDate(Feed_Id, StartTime);

    public static Task Feeds_SetLastSyncDateAsync(int? Feed_Id, DateTime? StartTime)
        => Context.Default.Feeds_SetLastSyncDateAsync(Feed_Id, StartTime);

    partial class Context
    {
        /// <summary>
        /// Arguments keep the Value0, Feed_Id order of the static wrapper.
        /// </summary>
        public void Feeds_AddPackageContainerScanner(int? Value0, int? Feed_Id)
        {
            this.ExecuteNonQuery("Feeds_AddPackageContainerScanner", ArgFactory.Feeds_AddPackageContainerScanner(Value0, Feed_Id));
        }
        public Task Feeds_AddPackageContainerScannerAsync(int? Value0, int? Feed_Id)
        {
            return this.ExecuteNonQueryAsync("Feeds_AddPackageContainerScanner", ArgFactory.Feeds_AddPackageContainerScanner(Value0, Feed_Id));
        }
        public void Feeds_AddVulnerabilitySource(int? Feed_Id, int? VulnerabilitySource_Id)
        {
            this.ExecuteNonQuery("Feeds_AddVulnerabilitySource", ArgFactory.Feeds_AddVulnerabilitySource(Feed_Id, VulnerabilitySource_Id));
        }
        public Task Feeds_AddVulnerabilitySourceAsync(int? Feed_Id, int? VulnerabilitySource_Id)
        {
            return this.ExecuteNonQueryAsync("Feeds_AddVulnerabilitySource", ArgFactory.Feeds_AddVulnerabilitySource(Feed_Id, VulnerabilitySource_Id));
        }
        public void Feeds_DeletePackageContainerScanner(int? Feed_Id, int? Scanner_Id)
        {
            this.ExecuteNonQuery("Feeds_DeletePackageContainerScanner", ArgFactory.Feeds_DeletePackageContainerScanner(Feed_Id, Scanner_Id));
        }
        public Task Feeds_DeletePackageContainerScannerAsync(int? Feed_Id, int? Scanner_Id)
        {
            return this.ExecuteNonQueryAsync("Feeds_DeletePackageContainerScanner", ArgFactory.Feeds_DeletePackageContainerScanner(Feed_Id, Scanner_Id));
        }
        public void Feeds_DeleteVulnerabilitySource(int? Feed_Id, int? Source_Id)
        {
            this.ExecuteNonQuery("Feeds_DeleteVulnerabilitySource", ArgFactory.Feeds_DeleteVulnerabilitySource(Feed_Id, Source_Id));
        }
        public Task Feeds_DeleteVulnerabilitySourceAsync(int? Feed_Id, int? Source_Id)
        {
            return this.ExecuteNonQueryAsync("Feeds_DeleteVulnerabilitySource", ArgFactory.Feeds_DeleteVulnerabilitySource(Feed_Id, Source_Id));
        }
        public IEnumerable<Tables.VulnerabilitySources> Feeds_GetVulnerabilitySources(int? Feed_Id)
        {
            return this.EnumerateTable<Tables.VulnerabilitySources>("Feeds_GetVulnerabilitySources", ArgFactory.Feeds_GetVulnerabilitySources(Feed_Id));
        }
        public Task<IList<Tables.VulnerabilitySources>> Feeds_GetVulnerabilitySourcesAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.VulnerabilitySources>("Feeds_GetVulnerabilitySources", ArgFactory.Feeds_GetVulnerabilitySources(Feed_Id));
        }
        /// <summary>
        /// No arguments are sent, so the scope of the recalculation is fixed on the database side.
        /// </summary>
        public void Feeds_RecalculateSizes()
        {
            this.ExecuteNonQuery("Feeds_RecalculateSizes", ArgFactory.Feeds_RecalculateSizes());
        }
        public Task Feeds_RecalculateSizesAsync()
        {
            return this.ExecuteNonQueryAsync("Feeds_RecalculateSizes", ArgFactory.Feeds_RecalculateSizes());
        }
        /// <summary>
        /// Every optional argument is sent, with null for omitted ones. Nothing is filtered out
        /// before the call.
        /// </summary>
        public void Feeds_RecordHealth(int? Feed_Id, string Value1 = null, YNIndicator? Value2 = null, YNIndicator? Value3 = null, string LastFeedHealthCheck_Data = null, YNIndicator? LastFeedHealthCheck_ErrorsDetected_Indicator = null, YNIndicator? LastFeedHealthCheck_WarningsDetected_Indicator = null)
        {
            this.ExecuteNonQuery("Feeds_RecordHealth", ArgFactory.Feeds_RecordHealth(Feed_Id, Value1, Value2, Value3, LastFeedHealthCheck_Data, LastFeedHealthCheck_ErrorsDetected_Indicator, LastFeedHealthCheck_WarningsDetected_Indicator));
        }
        public Task Feeds_RecordHealthAsync(int? Feed_Id, string Value1 = null, YNIndicator? Value2 = null, YNIndicator? Value3 = null, string LastFeedHealthCheck_Data = null, YNIndicator? LastFeedHealthCheck_ErrorsDetected_Indicator = null, YNIndicator? LastFeedHealthCheck_WarningsDetected_Indicator = null)
        {
            return this.ExecuteNonQueryAsync("Feeds_RecordHealth", ArgFactory.Feeds_RecordHealth(Feed_Id, Value1, Value2, Value3, LastFeedHealthCheck_Data, LastFeedHealthCheck_ErrorsDetected_Indicator, LastFeedHealthCheck_WarningsDetected_Indicator));
        }
        public void Feeds_SetAlternateNames(int? Feed_Id, string Value1)
        {
            this.ExecuteNonQuery("Feeds_SetAlternateNames", ArgFactory.Feeds_SetAlternateNames(Feed_Id, Value1));
        }
        public Task Feeds_SetAlternateNamesAsync(int? Feed_Id, string Value1)
        {
            return this.ExecuteNonQueryAsync("Feeds_SetAlternateNames", ArgFactory.Feeds_SetAlternateNames(Feed_Id, Value1));
        }
        public void Feeds_SetFeedGroup(int? Feed_Id, int? Group_Id)
        {
            this.ExecuteNonQuery("Feeds_SetFeedGroup", ArgFactory.Feeds_SetFeedGroup(Feed_Id, Group_Id));
        }
        public Task Feeds_SetFeedGroupAsync(int? Feed_Id, int? Group_Id)
        {
            return this.ExecuteNonQueryAsync("Feeds_SetFeedGroup", ArgFactory.Feeds_SetFeedGroup(Feed_Id, Group_Id));
        }
        /// <summary>
        /// This is a positional pass-through to ArgFactory.Feeds_SetFeedProperty. Its fifteen
        /// parameters must stay in the same order as there.
        /// </summary>
        public void Feeds_SetFeedProperty(int? feedId = null, string feedName = null, string feedDescription = null, YNIndicator? feed_Active = null, YNIndicator? cache_Connectors_Indicator = null, string feedType_Name = null, string dropPath = null, string FeedPathOverride_Text = null, string packageStoreConfiguration_Xml = null, string AllowUnknownLicenses_Indicator = null, YNIndicator? enabled_Indicator = null, string feedConfig = null, string ReplicationConfiguration = null, string storagePath = null, YNIndicator? allowNoncompliant = null)
        {
            this.ExecuteNonQuery("Feeds_SetFeedProperty", ArgFactory.Feeds_SetFeedProperty(feedId, feedName, feedDescription, feed_Active, cache_Connectors_Indicator, feedType_Name, dropPath, FeedPathOverride_Text, packageStoreConfiguration_Xml, AllowUnknownLicenses_Indicator, enabled_Indicator, feedConfig, ReplicationConfiguration, storagePath, allowNoncompliant));
        }
        public Task Feeds_SetFeedPropertyAsync(int? feedId = null, string feedName = null, string feedDescription = null, YNIndicator? feed_Active = null, YNIndicator? cache_Connectors_Indicator = null, string feedType_Name = null, string dropPath = null, string FeedPathOverride_Text = null, string packageStoreConfiguration_Xml = null, string AllowUnknownLicenses_Indicator = null, YNIndicator? enabled_Indicator = null, string feedConfig = null, string ReplicationConfiguration = null, string storagePath = null, YNIndicator? allowNoncompliant = null)
        {
            return this.ExecuteNonQueryAsync("Feeds_SetFeedProperty", ArgFactory.Feeds_SetFeedProperty(feedId, feedName, feedDescription, feed_Active, cache_Connectors_Indicator, feedType_Name, dropPath, FeedPathOverride_Text, packageStoreConfiguration_Xml, AllowUnknownLicenses_Indicator, enabled_Indicator, feedConfig, ReplicationConfiguration, storagePath, allowNoncompliant));
        }
        public void Feeds_SetLastSyncDate(int? Feed_Id, DateTime? StartTime)
        {
            this.ExecuteNonQuery("Feeds_SetLastSyncDate", ArgFactory.Feeds_SetLastSyncDate(Feed_Id, StartTime));
        }
        public Task Feeds_SetLastSyncDateAsync(int? Feed_Id, DateTime? StartTime)
        {
            return this.ExecuteNonQueryAsync("Feeds_SetLastSyncDate", ArgFactory.Feeds_SetLastSyncDate(Feed_Id, StartTime));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Feeds_AddFeedConnector(
                int? Feed_Id,
                int? Connector_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                };
            }
            public static GenericDbParameter[] Feeds_AddPackageContainerScanner(
                int? Value0,
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Value0", DbType.Int32, -1, ParameterDirection.Input, Value0),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Feeds_AddVulnerabilitySource(
                int? Feed_Id,
                int? VulnerabilitySource_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@VulnerabilitySource_Id", DbType.Int32, -1, ParameterDirection.Input, VulnerabilitySource_Id),
                };
            }
            /// <summary>
            /// The three strings are all DbType.String and adjacent, so the name, type name and
            /// configuration can be swapped without a compile error.
            /// </summary>
            public static GenericDbParameter[] Feeds_CreateFeed(
                string Feed_Name,
                string FeedType_Name,
                string FeedConfiguration_Xml,
                int? Feed_Id = null)
            {
                // Input parameters come first and the InputOutput @Feed_Id comes last. The array
                // is created per call, so a value written back stays with that call.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Name", DbType.String, -1, ParameterDirection.Input, Feed_Name),
                    new GenericDbParameter("@FeedType_Name", DbType.String, -1, ParameterDirection.Input, FeedType_Name),
                    new GenericDbParameter("@FeedConfiguration_Xml", DbType.String, -1, ParameterDirection.Input, FeedConfiguration_Xml),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Feed_Id),
                };
            }
            public static GenericDbParameter[] Feeds_DeleteFeed(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Feeds_DeleteFeedConnector(
                int? Feed_Id,
                int? Connector_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                };
            }
            public static GenericDbParameter[] Feeds_DeletePackageContainerScanner(
                int? Feed_Id,
                int? Scanner_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Scanner_Id", DbType.Int32, -1, ParameterDirection.Input, Scanner_Id),
                };
            }
            public static GenericDbParameter[] Feeds_DeleteVulnerabilitySource(
                int? Feed_Id,
                int? Source_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Source_Id", DbType.Int32, -1, ParameterDirection.Input, Source_Id),
                };
            }
            /// <summary>
            /// The shared empty array from Array.Empty is used, so nothing is allocated per call.
            /// </summary>
            public static GenericDbParameter[] Feeds_GetAlternateNames()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Feeds_GetExtendedConfiguration(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            /// <summary>
            /// Defaults here mirror the wrappers. An omitted id or name goes out as null.
            /// </summary>
            public static GenericDbParameter[] Feeds_GetFeed(
                int? Feed_Id = null,
                string Feed_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Feed_Name", DbType.String, -1, ParameterDirection.Input, Feed_Name),
                };
            }
            public static GenericDbParameter[] Feeds_GetFeedConnectors(
                int? Feed_Id = null,
                string Feed_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Feed_Name", DbType.String, -1, ParameterDirection.Input, Feed_Name),
                };
            }
            public static GenericDbParameter[] Feeds_GetFeedSizes()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Feeds_GetFeedVulnerabilitySources(
                int? VulnerabilitySource_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@VulnerabilitySource_Id", DbType.Int32, -1, ParameterDirection.Input, VulnerabilitySource_Id),
                };
            }
            /// <summary>
            /// The indicator travels as a fixed-length ANSI string, like the other YNIndicator
            /// values in this file.
            /// </summary>
            public static GenericDbParameter[] Feeds_GetFeeds(
                YNIndicator? IncludeInactive_Indicator = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@IncludeInactive_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeInactive_Indicator),
                };
            }
            public static GenericDbParameter[] Feeds_GetHealth(
                int? Feed_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            /// <summary>
            /// Value0 and Feed_Name are both strings, passed in that order.
            /// </summary>
            public static GenericDbParameter[] Feeds_GetNuGetFeed(
                string Value0,
                string Feed_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Value0", DbType.String, -1, ParameterDirection.Input, Value0),
                    new GenericDbParameter("@Feed_Name", DbType.String, -1, ParameterDirection.Input, Feed_Name),
                };
            }
            public static GenericDbParameter[] Feeds_GetVulnerabilitySources(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            /// <summary>
            /// Delta_Size is a long sent as Int64. Totals above 2,147,483,647 would not fit an
            /// Int32.
            /// </summary>
            public static GenericDbParameter[] Feeds_IncrementSize(
                int? Feed_Id,
                long? Delta_Size,
                YNIndicator? Cached_Indicator)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Delta_Size", DbType.Int64, -1, ParameterDirection.Input, Delta_Size),
                    new GenericDbParameter("@Cached_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Cached_Indicator),
                };
            }
            public static GenericDbParameter[] Feeds_RecalculateSizes()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Feeds_RecordHealth(
                int? Feed_Id,
                string Value1 = null,
                YNIndicator? Value2 = null,
                YNIndicator? Value3 = null,
                string LastFeedHealthCheck_Data = null,
                YNIndicator? LastFeedHealthCheck_ErrorsDetected_Indicator = null,
                YNIndicator? LastFeedHealthCheck_WarningsDetected_Indicator = null)
            {
                // Value2, Value3 and the two LastFeedHealthCheck flags go as fixed-length ANSI
                // strings. Value1 and the check data go as DbType.String.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@Value2", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@Value3", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@LastFeedHealthCheck_Data", DbType.String, -1, ParameterDirection.Input, LastFeedHealthCheck_Data),
                    new GenericDbParameter("@LastFeedHealthCheck_ErrorsDetected_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, LastFeedHealthCheck_ErrorsDetected_Indicator),
                    new GenericDbParameter("@LastFeedHealthCheck_WarningsDetected_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, LastFeedHealthCheck_WarningsDetected_Indicator),
                };
            }
            public static GenericDbParameter[] Feeds_SetAlternateNames(
                int? Feed_Id,
                string Value1)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                };
            }
            public static GenericDbParameter[] Feeds_SetFeedGroup(
                int? Feed_Id,
                int? Group_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Group_Id", DbType.Int32, -1, ParameterDirection.Input, Group_Id),
                };
            }
            public static GenericDbParameter[] Feeds_SetFeedProperty(
                int? Feed_Id = null,
                string Feed_Name = null,
                string Feed_Description = null,
                YNIndicator? Active_Indicator = null,
                YNIndicator? CacheConnectors_Indicator = null,
                string FeedType_Name = null,
                string DropPath_Text = null,
                string FeedPathOverride_Text = null,
                string PackageStoreConfiguration_Xml = null,
                string AllowUnknownLicenses_Indicator = null,
                YNIndicator? Enabled_Indicator = null,
                string FeedConfiguration_Xml = null,
                string ReplicationConfiguration_Xml = null,
                string StoragePath_Text = null,
                YNIndicator? AllowNoncompliant_Indicator = null)
            {
                // AllowUnknownLicenses_Indicator is a string sent as DbType.String, unlike the
                // YNIndicator parameters. Whatever text the caller passes goes through with no
                // conversion. The array order follows the signature, one entry per argument.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Feed_Name", DbType.String, -1, ParameterDirection.Input, Feed_Name),
                    new GenericDbParameter("@Feed_Description", DbType.String, -1, ParameterDirection.Input, Feed_Description),
                    new GenericDbParameter("@Active_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Active_Indicator),
                    new GenericDbParameter("@CacheConnectors_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, CacheConnectors_Indicator),
                    new GenericDbParameter("@FeedType_Name", DbType.String, -1, ParameterDirection.Input, FeedType_Name),
                    new GenericDbParameter("@DropPath_Text", DbType.String, -1, ParameterDirection.Input, DropPath_Text),
                    new GenericDbParameter("@FeedPathOverride_Text", DbType.String, -1, ParameterDirection.Input, FeedPathOverride_Text),
                    new GenericDbParameter("@PackageStoreConfiguration_Xml", DbType.String, -1, ParameterDirection.Input, PackageStoreConfiguration_Xml),
                    new GenericDbParameter("@AllowUnknownLicenses_Indicator", DbType.String, -1, ParameterDirection.Input, AllowUnknownLicenses_Indicator),
                    new GenericDbParameter("@Enabled_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Enabled_Indicator),
                    new GenericDbParameter("@FeedConfiguration_Xml", DbType.String, -1, ParameterDirection.Input, FeedConfiguration_Xml),
                    new GenericDbParameter("@ReplicationConfiguration_Xml", DbType.String, -1, ParameterDirection.Input, ReplicationConfiguration_Xml),
                    new GenericDbParameter("@StoragePath_Text", DbType.String, -1, ParameterDirection.Input, StoragePath_Text),
                    new GenericDbParameter("@AllowNoncompliant_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, AllowNoncompliant_Indicator),
                };
            }
            public static GenericDbParameter[] Feeds_SetLastSyncDate(
                int? Feed_Id,
                DateTime? StartTime)
            {
                // StartTime goes out as DbType.DateTime with no offset. Local time or UTC must be
                // agreed between caller and database.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@StartTime", DbType.DateTime, -1, ParameterDirection.Input, StartTime),
                };
            }
        }
    }
}

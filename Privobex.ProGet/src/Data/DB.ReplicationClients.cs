using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Every argument after feedId defaults to null, so callers name only the fields they set.
    /// These names are not the procedure's names; the Context method shows the mapping.
    /// </summary>
    public static void ReplicationClients_CreateOrUpdateEntry(int? feedId, string clientAddress = null, string instanceName = null, string clientUserAgent = null, YNIndicator? edgeNode_ind = null, string instanceCategoryName = null, string instanceSubcategoryName = null, YNIndicator? isError = null, string lastError = null, string eventText = null, string executionLogUrl = null, YNIndicator? Complete = null, string lastReplicationExecutionInfo = null)
        => Context.Default.ReplicationClients_CreateOrUpdateEntry(feedId, clientAddress, instanceName, clientUserAgent, edgeNode_ind, instanceCategoryName, instanceSubcategoryName, isError, lastError, eventText, executionLogUrl, Complete, lastReplicationExecutionInfo);

    public static Task ReplicationClients_CreateOrUpdateEntryAsync(int? feedId, string clientAddress = null, string instanceName = null, string clientUserAgent = null, YNIndicator? edgeNode_ind = null, string instanceCategoryName = null, string instanceSubcategoryName = null, YNIndicator? isError = null, string lastError = null, string eventText = null, string executionLogUrl = null, YNIndicator? Complete = null, string lastReplicationExecutionInfo = null)
        => Context.Default.ReplicationClients_CreateOrUpdateEntryAsync(feedId, clientAddress, instanceName, clientUserAgent, edgeNode_ind, instanceCategoryName, instanceSubcategoryName, isError, lastError, eventText, executionLogUrl, Complete, lastReplicationExecutionInfo);

    /// <summary>
    /// ReplicationClient_Id is nullable, so nothing here keeps a null from reaching the delete
    /// procedure.
    /// </summary>
    public static void ReplicationClients_DeleteClient(int? ReplicationClient_Id)
        => Context.Default.ReplicationClients_DeleteClient(ReplicationClient_Id);

    public static Task ReplicationClients_DeleteClientAsync(int? ReplicationClient_Id)
        => Context.Default.ReplicationClients_DeleteClientAsync(ReplicationClient_Id);

    /// <summary>
    /// ToList copies the rows into a list, so the sync wrapper returns an IList like the async one.
    /// </summary>
    public static IList<Tables.ReplicationClients> ReplicationClients_GetClients()
        => Context.Default.ReplicationClients_GetClients().ToList();

    public static Task<IList<Tables.ReplicationClients>> ReplicationClients_GetClientsAsync()
        => Context.Default.ReplicationClients_GetClientsAsync();

    /// <summary>
    /// The edge node is found by instance name, IP address and feed name as plain strings, not by
    /// ReplicationClient_Id. With three strings in a row, argument order matters.
    /// </summary>
    public static Tables.ReplicationClients ReplicationClients_GetEdgeNode(string Instance_Name, string IpAddress, string Feed_Name)
        => Context.Default.ReplicationClients_GetEdgeNode(Instance_Name, IpAddress, Feed_Name);

    public static Task<Tables.ReplicationClients> ReplicationClients_GetEdgeNodeAsync(string Instance_Name, string IpAddress, string Feed_Name)
        => Context.Default.ReplicationClients_GetEdgeNodeAsync(Instance_Name, IpAddress, Feed_Name);

    public static IList<Tables.EdgeNodePackageVersionStats_Extended> ReplicationClients_GetEdgeNodePackageData(int? Feed_Id, string PUrlPackage_Type, string PackageGroup_Name, string Package_Name, string Package_Version)
        => Context.Default.ReplicationClients_GetEdgeNodePackageData(Feed_Id, PUrlPackage_Type, PackageGroup_Name, Package_Name, Package_Version).ToList();

    public static Task<IList<Tables.EdgeNodePackageVersionStats_Extended>> ReplicationClients_GetEdgeNodePackageDataAsync(int? Feed_Id, string PUrlPackage_Type, string PackageGroup_Name, string Package_Name, string Package_Version)
        => Context.Default.ReplicationClients_GetEdgeNodePackageDataAsync(Feed_Id, PUrlPackage_Type, PackageGroup_Name, Package_Name, Package_Version);

    /// <summary>
    /// Docker stats are recorded against both a feed and a client, while package stats take a
    /// client and a PUrlPackage_Type but no feed.
    /// </summary>
    public static void ReplicationClients_RecordEdgeNodeDockerStats(int? Feed_Id, int? ReplicationClient_Id, System.Collections.IEnumerable Stats_Table)
        => Context.Default.ReplicationClients_RecordEdgeNodeDockerStats(Feed_Id, ReplicationClient_Id, Stats_Table);

    public static Task ReplicationClients_RecordEdgeNodeDockerStatsAsync(int? Feed_Id, int? ReplicationClient_Id, System.Collections.IEnumerable Stats_Table)
        => Context.Default.ReplicationClients_RecordEdgeNodeDockerStatsAsync(Feed_Id, ReplicationClient_Id, Stats_Table);

    public static void ReplicationClients_RecordEdgeNodePackageStats(int? ReplicationClient_Id, string PUrlPackage_Type, System.Collections.IEnumerable Stats_Table)
        => Context.Default.ReplicationClients_RecordEdgeNodePackageStats(ReplicationClient_Id, PUrlPackage_Type, Stats_Table);

    public static Task ReplicationClients_RecordEdgeNodePackageStatsAsync(int? ReplicationClient_Id, string PUrlPackage_Type, System.Collections.IEnumerable Stats_Table)
        => Context.Default.ReplicationClients_RecordEdgeNodePackageStatsAsync(ReplicationClient_Id, PUrlPackage_Type, Stats_Table);

    partial class Context
    {
        public void ReplicationClients_CreateOrUpdateEntry(int? feedId, string clientAddress = null, string instanceName = null, string clientUserAgent = null, YNIndicator? edgeNode_ind = null, string instanceCategoryName = null, string instanceSubcategoryName = null, YNIndicator? isError = null, string lastError = null, string eventText = null, string executionLogUrl = null, YNIndicator? Complete = null, string lastReplicationExecutionInfo = null)
        {
            // Arguments reach ArgFactory by position, and the names there differ. clientAddress
            // binds @IPAddress_Text, clientUserAgent binds @UserAgent_Text, edgeNode_ind binds
            // @EdgeNode_Indicator, isError binds @Error_Indicator, lastError binds @Error_Text,
            // eventText binds @LastEvent_Text, Complete binds @Completed_Indicator, and
            // lastReplicationExecutionInfo binds @LastSpokeExecution_XML. Most are strings, so
            // swapping two still compiles and sends each value to the wrong procedure parameter.
            this.ExecuteNonQuery("ReplicationClients_CreateOrUpdateEntry", ArgFactory.ReplicationClients_CreateOrUpdateEntry(feedId, clientAddress, instanceName, clientUserAgent, edgeNode_ind, instanceCategoryName, instanceSubcategoryName, isError, lastError, eventText, executionLogUrl, Complete, lastReplicationExecutionInfo));
        }
        public Task ReplicationClients_CreateOrUpdateEntryAsync(int? feedId, string clientAddress = null, string instanceName = null, string clientUserAgent = null, YNIndicator? edgeNode_ind = null, string instanceCategoryName = null, string instanceSubcategoryName = null, YNIndicator? isError = null, string lastError = null, string eventText = null, string executionLogUrl = null, YNIndicator? Complete = null, string lastReplicationExecutionInfo = null)
        {
            // This argument list must stay identical to the sync call above, in the same order,
            // since both feed the same positional ArgFactory method.
            return this.ExecuteNonQueryAsync("ReplicationClients_CreateOrUpdateEntry", ArgFactory.ReplicationClients_CreateOrUpdateEntry(feedId, clientAddress, instanceName, clientUserAgent, edgeNode_ind, instanceCategoryName, instanceSubcategoryName, isError, lastError, eventText, executionLogUrl, Complete, lastReplicationExecutionInfo));
        }
        public void ReplicationClients_DeleteClient(int? ReplicationClient_Id)
        {
            // Sync and async delete share one ArgFactory method and procedure name, so both always
            // bind the same single parameter.
            this.ExecuteNonQuery("ReplicationClients_DeleteClient", ArgFactory.ReplicationClients_DeleteClient(ReplicationClient_Id));
        }
        public Task ReplicationClients_DeleteClientAsync(int? ReplicationClient_Id)
        {
            return this.ExecuteNonQueryAsync("ReplicationClients_DeleteClient", ArgFactory.ReplicationClients_DeleteClient(ReplicationClient_Id));
        }
        public IEnumerable<Tables.ReplicationClients> ReplicationClients_GetClients()
        {
            return this.EnumerateTable<Tables.ReplicationClients>("ReplicationClients_GetClients", ArgFactory.ReplicationClients_GetClients());
        }
        public Task<IList<Tables.ReplicationClients>> ReplicationClients_GetClientsAsync()
        {
            return this.ExecuteTableAsync<Tables.ReplicationClients>("ReplicationClients_GetClients", ArgFactory.ReplicationClients_GetClients());
        }
        /// <summary>
        /// ExecuteRow maps a single row onto Tables.ReplicationClients, the same type the full
        /// client list returns.
        /// </summary>
        public Tables.ReplicationClients ReplicationClients_GetEdgeNode(string Instance_Name, string IpAddress, string Feed_Name)
        {
            return this.ExecuteRow<Tables.ReplicationClients>("ReplicationClients_GetEdgeNode", ArgFactory.ReplicationClients_GetEdgeNode(Instance_Name, IpAddress, Feed_Name));
        }
        public Task<Tables.ReplicationClients> ReplicationClients_GetEdgeNodeAsync(string Instance_Name, string IpAddress, string Feed_Name)
        {
            return this.ExecuteRowAsync<Tables.ReplicationClients>("ReplicationClients_GetEdgeNode", ArgFactory.ReplicationClients_GetEdgeNode(Instance_Name, IpAddress, Feed_Name));
        }
        public IEnumerable<Tables.EdgeNodePackageVersionStats_Extended> ReplicationClients_GetEdgeNodePackageData(int? Feed_Id, string PUrlPackage_Type, string PackageGroup_Name, string Package_Name, string Package_Version)
        {
            return this.EnumerateTable<Tables.EdgeNodePackageVersionStats_Extended>("ReplicationClients_GetEdgeNodePackageData", ArgFactory.ReplicationClients_GetEdgeNodePackageData(Feed_Id, PUrlPackage_Type, PackageGroup_Name, Package_Name, Package_Version));
        }
        public Task<IList<Tables.EdgeNodePackageVersionStats_Extended>> ReplicationClients_GetEdgeNodePackageDataAsync(int? Feed_Id, string PUrlPackage_Type, string PackageGroup_Name, string Package_Name, string Package_Version)
        {
            return this.ExecuteTableAsync<Tables.EdgeNodePackageVersionStats_Extended>("ReplicationClients_GetEdgeNodePackageData", ArgFactory.ReplicationClients_GetEdgeNodePackageData(Feed_Id, PUrlPackage_Type, PackageGroup_Name, Package_Name, Package_Version));
        }
        public void ReplicationClients_RecordEdgeNodeDockerStats(int? Feed_Id, int? ReplicationClient_Id, System.Collections.IEnumerable Stats_Table)
        {
            this.ExecuteNonQuery("ReplicationClients_RecordEdgeNodeDockerStats", ArgFactory.ReplicationClients_RecordEdgeNodeDockerStats(Feed_Id, ReplicationClient_Id, Stats_Table));
        }
        public Task ReplicationClients_RecordEdgeNodeDockerStatsAsync(int? Feed_Id, int? ReplicationClient_Id, System.Collections.IEnumerable Stats_Table)
        {
            return this.ExecuteNonQueryAsync("ReplicationClients_RecordEdgeNodeDockerStats", ArgFactory.ReplicationClients_RecordEdgeNodeDockerStats(Feed_Id, ReplicationClient_Id, Stats_Table));
        }
        public void ReplicationClients_RecordEdgeNodePackageStats(int? ReplicationClient_Id, string PUrlPackage_Type, System.Collections.IEnumerable Stats_Table)
        {
            this.ExecuteNonQuery("ReplicationClients_RecordEdgeNodePackageStats", ArgFactory.ReplicationClients_RecordEdgeNodePackageStats(ReplicationClient_Id, PUrlPackage_Type, Stats_Table));
        }
        public Task ReplicationClients_RecordEdgeNodePackageStatsAsync(int? ReplicationClient_Id, string PUrlPackage_Type, System.Collections.IEnumerable Stats_Table)
        {
            return this.ExecuteNonQueryAsync("ReplicationClients_RecordEdgeNodePackageStats", ArgFactory.ReplicationClients_RecordEdgeNodePackageStats(ReplicationClient_Id, PUrlPackage_Type, Stats_Table));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] ReplicationClients_CreateOrUpdateEntry(
                int? Feed_Id,
                string IPAddress_Text = null,
                string Instance_Name = null,
                string UserAgent_Text = null,
                YNIndicator? EdgeNode_Indicator = null,
                string InstanceCategory_Name = null,
                string InstanceSubcategory_Name = null,
                YNIndicator? Error_Indicator = null,
                string Error_Text = null,
                string LastEvent_Text = null,
                string ExecutionLog_Url = null,
                YNIndicator? Completed_Indicator = null,
                string LastSpokeExecution_XML = null)
            {
                // All thirteen parameters are always sent, including those left at their null
                // default, so the procedure gets an explicit null for every field the caller
                // omitted. Whether that clears or keeps a stored value is up to the procedure.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@IPAddress_Text", DbType.String, -1, ParameterDirection.Input, IPAddress_Text),
                    new GenericDbParameter("@Instance_Name", DbType.String, -1, ParameterDirection.Input, Instance_Name),
                    new GenericDbParameter("@UserAgent_Text", DbType.String, -1, ParameterDirection.Input, UserAgent_Text),
                    new GenericDbParameter("@EdgeNode_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, EdgeNode_Indicator),
                    new GenericDbParameter("@InstanceCategory_Name", DbType.String, -1, ParameterDirection.Input, InstanceCategory_Name),
                    new GenericDbParameter("@InstanceSubcategory_Name", DbType.String, -1, ParameterDirection.Input, InstanceSubcategory_Name),
                    new GenericDbParameter("@Error_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Error_Indicator),
                    new GenericDbParameter("@Error_Text", DbType.String, -1, ParameterDirection.Input, Error_Text),
                    new GenericDbParameter("@LastEvent_Text", DbType.String, -1, ParameterDirection.Input, LastEvent_Text),
                    new GenericDbParameter("@ExecutionLog_Url", DbType.String, -1, ParameterDirection.Input, ExecutionLog_Url),
                    new GenericDbParameter("@Completed_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Completed_Indicator),
                    new GenericDbParameter("@LastSpokeExecution_XML", DbType.String, -1, ParameterDirection.Input, LastSpokeExecution_XML),
                };
            }
            public static GenericDbParameter[] ReplicationClients_DeleteClient(
                int? ReplicationClient_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ReplicationClient_Id", DbType.Int32, -1, ParameterDirection.Input, ReplicationClient_Id),
                };
            }
            public static GenericDbParameter[] ReplicationClients_GetClients()
            {
                // Array.Empty returns a shared zero-length array, so the parameterless call
                // allocates nothing for its arguments.
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] ReplicationClients_GetEdgeNode(
                string Instance_Name,
                string IpAddress,
                string Feed_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Instance_Name", DbType.String, -1, ParameterDirection.Input, Instance_Name),
                    new GenericDbParameter("@IpAddress", DbType.String, -1, ParameterDirection.Input, IpAddress),
                    new GenericDbParameter("@Feed_Name", DbType.String, -1, ParameterDirection.Input, Feed_Name),
                };
            }
            public static GenericDbParameter[] ReplicationClients_GetEdgeNodePackageData(
                int? Feed_Id,
                string PUrlPackage_Type,
                string PackageGroup_Name,
                string Package_Name,
                string Package_Version)
            {
                // The package is identified by separate type, group, name and version strings
                // rather than an id. PackageGroup_Name is always sent, as null when the caller
                // passes null.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PUrlPackage_Type", DbType.String, -1, ParameterDirection.Input, PUrlPackage_Type),
                    new GenericDbParameter("@PackageGroup_Name", DbType.String, -1, ParameterDirection.Input, PackageGroup_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Package_Version", DbType.String, -1, ParameterDirection.Input, Package_Version),
                };
            }
            public static GenericDbParameter[] ReplicationClients_RecordEdgeNodeDockerStats(
                int? Feed_Id,
                int? ReplicationClient_Id,
                System.Collections.IEnumerable Stats_Table)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@ReplicationClient_Id", DbType.Int32, -1, ParameterDirection.Input, ReplicationClient_Id),
                    new GenericDbParameter("@Stats_Table", Stats_Table),
                };
            }
            public static GenericDbParameter[] ReplicationClients_RecordEdgeNodePackageStats(
                int? ReplicationClient_Id,
                string PUrlPackage_Type,
                System.Collections.IEnumerable Stats_Table)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ReplicationClient_Id", DbType.Int32, -1, ParameterDirection.Input, ReplicationClient_Id),
                    new GenericDbParameter("@PUrlPackage_Type", DbType.String, -1, ParameterDirection.Input, PUrlPackage_Type),
                    new GenericDbParameter("@Stats_Table", Stats_Table),
                };
            }
        }
    }
}

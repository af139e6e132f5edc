using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static void ReplicationClients_CreateOrUpdateEntry(int? feedId, string ipAddress_text = null, string Value2 = null, string Value3 = null, YNIndicator? Value4 = null, string Value5 = null, string Value6 = null, YNIndicator? Value7 = null, string Value8 = null, string Value9 = null, string Value10 = null, YNIndicator? Value11 = null, string Value12 = null, string ipAddress = null, string clientName = null, string userAgent = null, YNIndicator? isEdge = null, string instanceCategory = null, string instanceSubcategory = null, YNIndicator? error = null, string errorText = null, string lastEvent = null, string executionId = null, YNIndicator? complete = null, string executionUrl = null, string instanceName_text = null, string userAgent_text = null, YNIndicator? edgeNode_ind = null, string instanceCategory_text = null, string instanceSubcategory_text = null, YNIndicator? error_ind = null, string lastEvent_text = null, string clientAddress = null, string instanceName = null, string clientUserAgent = null, string instanceCategoryName = null, string instanceSubcategoryName = null, YNIndicator? isError = null, string lastError = null, string eventText = null, string executionLogUrl = null, YNIndicator? Complete = null, string lastReplicationExecutionInfo = null)
        => Context.Default.ReplicationClients_CreateOrUpdateEntry(feedId, ipAddress_text, Value2, Value3, Value4, Value5, Value6, Value7, Value8, Value9, Value10, Value11, Value12, ipAddress, clientName, userAgent, isEdge, instanceCategory, instanceSubcategory, error, errorText, lastEvent, executionId, complete, executionUrl, instanceName_text, userAgent_text, edgeNode_ind, instanceCategory_text, instanceSubcategory_text, error_ind, lastEvent_text, clientAddress, instanceName, clientUserAgent, instanceCategoryName, instanceSubcategoryName, isError, lastError, eventText, executionLogUrl, Complete, lastReplicationExecutionInfo);

    public static Task ReplicationClients_CreateOrUpdateEntryAsync(int? feedId, string ipAddress_text = null, string Value2 = null, string Value3 = null, YNIndicator? Value4 = null, string Value5 = null, string Value6 = null, YNIndicator? Value7 = null, string Value8 = null, string Value9 = null, string Value10 = null, YNIndicator? Value11 = null, string Value12 = null, string ipAddress = null, string clientName = null, string userAgent = null, YNIndicator? isEdge = null, string instanceCategory = null, string instanceSubcategory = null, YNIndicator? error = null, string errorText = null, string lastEvent = null, string executionId = null, YNIndicator? complete = null, string executionUrl = null, string instanceName_text = null, string userAgent_text = null, YNIndicator? edgeNode_ind = null, string instanceCategory_text = null, string instanceSubcategory_text = null, YNIndicator? error_ind = null, string lastEvent_text = null, string clientAddress = null, string instanceName = null, string clientUserAgent = null, string instanceCategoryName = null, string instanceSubcategoryName = null, YNIndicator? isError = null, string lastError = null, string eventText = null, string executionLogUrl = null, YNIndicator? Complete = null, string lastReplicationExecutionInfo = null)
        => Context.Default.ReplicationClients_CreateOrUpdateEntryAsync(feedId, ipAddress_text, Value2, Value3, Value4, Value5, Value6, Value7, Value8, Value9, Value10, Value11, Value12, ipAddress, clientName, userAgent, isEdge, instanceCategory, instanceSubcategory, error, errorText, lastEvent, executionId, complete, executionUrl, instanceName_text, userAgent_text, edgeNode_ind, instanceCategory_text, instanceSubcategory_text, error_ind, lastEvent_text, clientAddress, instanceName, clientUserAgent, instanceCategoryName, instanceSubcategoryName, isError, lastError, eventText, executionLogUrl, Complete, lastReplicationExecutionInfo);

    public static void ReplicationClients_DeleteClient(int? ReplicationClient_Id)
        => Context.Default.ReplicationClients_DeleteClient(ReplicationClient_Id);

    public static Task ReplicationClients_DeleteClientAsync(int? ReplicationClient_Id)
        => Context.Default.ReplicationClients_DeleteClientAsync(ReplicationClient_Id);

    public static IList<Tables.ReplicationClients> ReplicationClients_GetClients()
        => Context.Default.ReplicationClients_GetClients().ToList();

    public static Task<IList<Tables.ReplicationClients>> ReplicationClients_GetClientsAsync()
        => Context.Default.ReplicationClients_GetClientsAsync();

    public static Tables.ReplicationClients ReplicationClients_GetEdgeNode(string Instance_Name, string IpAddress, string Feed_Name)
        => Context.Default.ReplicationClients_GetEdgeNode(Instance_Name, IpAddress, Feed_Name);

    public static Task<Tables.ReplicationClients> ReplicationClients_GetEdgeNodeAsync(string Instance_Name, string IpAddress, string Feed_Name)
        => Context.Default.ReplicationClients_GetEdgeNodeAsync(Instance_Name, IpAddress, Feed_Name);

    public static IList<Tables.EdgeNodePackageVersionStats_Extended> ReplicationClients_GetEdgeNodePackageData(int? Value0, string Value1, string Group, string Name_Name, string Value4)
        => Context.Default.ReplicationClients_GetEdgeNodePackageData(Value0, Value1, Group, Name_Name, Value4).ToList();

    public static Task<IList<Tables.EdgeNodePackageVersionStats_Extended>> ReplicationClients_GetEdgeNodePackageDataAsync(int? Value0, string Value1, string Group, string Name_Name, string Value4)
        => Context.Default.ReplicationClients_GetEdgeNodePackageDataAsync(Value0, Value1, Group, Name_Name, Value4);

    public static void ReplicationClients_RecordEdgeNodeDockerStats(int? Feed_Id, int? ReplicationClient_Id, System.Collections.IEnumerable Value2)
        => Context.Default.ReplicationClients_RecordEdgeNodeDockerStats(Feed_Id, ReplicationClient_Id, Value2);

    public static Task ReplicationClients_RecordEdgeNodeDockerStatsAsync(int? Feed_Id, int? ReplicationClient_Id, System.Collections.IEnumerable Value2)
        => Context.Default.ReplicationClients_RecordEdgeNodeDockerStatsAsync(Feed_Id, ReplicationClient_Id, Value2);

    public static void ReplicationClients_RecordEdgeNodePackageStats(int? ReplicationClient_Id, string PUrlPackage_Type, System.Collections.IEnumerable Value2)
        => Context.Default.ReplicationClients_RecordEdgeNodePackageStats(ReplicationClient_Id, PUrlPackage_Type, Value2);

    public static Task ReplicationClients_RecordEdgeNodePackageStatsAsync(int? ReplicationClient_Id, string PUrlPackage_Type, System.Collections.IEnumerable Value2)
        => Context.Default.ReplicationClients_RecordEdgeNodePackageStatsAsync(ReplicationClient_Id, PUrlPackage_Type, Value2);

    partial class Context
    {
        public void ReplicationClients_CreateOrUpdateEntry(int? feedId, string ipAddress_text = null, string Value2 = null, string Value3 = null, YNIndicator? Value4 = null, string Value5 = null, string Value6 = null, YNIndicator? Value7 = null, string Value8 = null, string Value9 = null, string Value10 = null, YNIndicator? Value11 = null, string Value12 = null, string ipAddress = null, string clientName = null, string userAgent = null, YNIndicator? isEdge = null, string instanceCategory = null, string instanceSubcategory = null, YNIndicator? error = null, string errorText = null, string lastEvent = null, string executionId = null, YNIndicator? complete = null, string executionUrl = null, string instanceName_text = null, string userAgent_text = null, YNIndicator? edgeNode_ind = null, string instanceCategory_text = null, string instanceSubcategory_text = null, YNIndicator? error_ind = null, string lastEvent_text = null, string clientAddress = null, string instanceName = null, string clientUserAgent = null, string instanceCategoryName = null, string instanceSubcategoryName = null, YNIndicator? isError = null, string lastError = null, string eventText = null, string executionLogUrl = null, YNIndicator? Complete = null, string lastReplicationExecutionInfo = null)
        {
            this.ExecuteNonQuery("ReplicationClients_CreateOrUpdateEntry", ArgFactory.ReplicationClients_CreateOrUpdateEntry(feedId, ipAddress_text, Value2, Value3, Value4, Value5, Value6, Value7, Value8, Value9, Value10, Value11, Value12, ipAddress, clientName, userAgent, isEdge, instanceCategory, instanceSubcategory, error, errorText, lastEvent, executionId, complete, executionUrl, instanceName_text, userAgent_text, edgeNode_ind, instanceCategory_text, instanceSubcategory_text, error_ind, lastEvent_text, clientAddress, instanceName, clientUserAgent, instanceCategoryName, instanceSubcategoryName, isError, lastError, eventText, executionLogUrl, Complete, lastReplicationExecutionInfo));
        }
        public Task ReplicationClients_CreateOrUpdateEntryAsync(int? feedId, string ipAddress_text = null, string Value2 = null, string Value3 = null, YNIndicator? Value4 = null, string Value5 = null, string Value6 = null, YNIndicator? Value7 = null, string Value8 = null, string Value9 = null, string Value10 = null, YNIndicator? Value11 = null, string Value12 = null, string ipAddress = null, string clientName = null, string userAgent = null, YNIndicator? isEdge = null, string instanceCategory = null, string instanceSubcategory = null, YNIndicator? error = null, string errorText = null, string lastEvent = null, string executionId = null, YNIndicator? complete = null, string executionUrl = null, string instanceName_text = null, string userAgent_text = null, YNIndicator? edgeNode_ind = null, string instanceCategory_text = null, string instanceSubcategory_text = null, YNIndicator? error_ind = null, string lastEvent_text = null, string clientAddress = null, string instanceName = null, string clientUserAgent = null, string instanceCategoryName = null, string instanceSubcategoryName = null, YNIndicator? isError = null, string lastError = null, string eventText = null, string executionLogUrl = null, YNIndicator? Complete = null, string lastReplicationExecutionInfo = null)
        {
            return this.ExecuteNonQueryAsync("ReplicationClients_CreateOrUpdateEntry", ArgFactory.ReplicationClients_CreateOrUpdateEntry(feedId, ipAddress_text, Value2, Value3, Value4, Value5, Value6, Value7, Value8, Value9, Value10, Value11, Value12, ipAddress, clientName, userAgent, isEdge, instanceCategory, instanceSubcategory, error, errorText, lastEvent, executionId, complete, executionUrl, instanceName_text, userAgent_text, edgeNode_ind, instanceCategory_text, instanceSubcategory_text, error_ind, lastEvent_text, clientAddress, instanceName, clientUserAgent, instanceCategoryName, instanceSubcategoryName, isError, lastError, eventText, executionLogUrl, Complete, lastReplicationExecutionInfo));
        }
        public void ReplicationClients_DeleteClient(int? ReplicationClient_Id)
        {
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
        public Tables.ReplicationClients ReplicationClients_GetEdgeNode(string Instance_Name, string IpAddress, string Feed_Name)
        {
            return this.ExecuteRow<Tables.ReplicationClients>("ReplicationClients_GetEdgeNode", ArgFactory.ReplicationClients_GetEdgeNode(Instance_Name, IpAddress, Feed_Name));
        }
        public Task<Tables.ReplicationClients> ReplicationClients_GetEdgeNodeAsync(string Instance_Name, string IpAddress, string Feed_Name)
        {
            return this.ExecuteRowAsync<Tables.ReplicationClients>("ReplicationClients_GetEdgeNode", ArgFactory.ReplicationClients_GetEdgeNode(Instance_Name, IpAddress, Feed_Name));
        }
        public IEnumerable<Tables.EdgeNodePackageVersionStats_Extended> ReplicationClients_GetEdgeNodePackageData(int? Value0, string Value1, string Group, string Name_Name, string Value4)
        {
            return this.EnumerateTable<Tables.EdgeNodePackageVersionStats_Extended>("ReplicationClients_GetEdgeNodePackageData", ArgFactory.ReplicationClients_GetEdgeNodePackageData(Value0, Value1, Group, Name_Name, Value4));
        }
        public Task<IList<Tables.EdgeNodePackageVersionStats_Extended>> ReplicationClients_GetEdgeNodePackageDataAsync(int? Value0, string Value1, string Group, string Name_Name, string Value4)
        {
            return this.ExecuteTableAsync<Tables.EdgeNodePackageVersionStats_Extended>("ReplicationClients_GetEdgeNodePackageData", ArgFactory.ReplicationClients_GetEdgeNodePackageData(Value0, Value1, Group, Name_Name, Value4));
        }
        public void ReplicationClients_RecordEdgeNodeDockerStats(int? Feed_Id, int? ReplicationClient_Id, System.Collections.IEnumerable Value2)
        {
            this.ExecuteNonQuery("ReplicationClients_RecordEdgeNodeDockerStats", ArgFactory.ReplicationClients_RecordEdgeNodeDockerStats(Feed_Id, ReplicationClient_Id, Value2));
        }
        public Task ReplicationClients_RecordEdgeNodeDockerStatsAsync(int? Feed_Id, int? ReplicationClient_Id, System.Collections.IEnumerable Value2)
        {
            return this.ExecuteNonQueryAsync("ReplicationClients_RecordEdgeNodeDockerStats", ArgFactory.ReplicationClients_RecordEdgeNodeDockerStats(Feed_Id, ReplicationClient_Id, Value2));
        }
        public void ReplicationClients_RecordEdgeNodePackageStats(int? ReplicationClient_Id, string PUrlPackage_Type, System.Collections.IEnumerable Value2)
        {
            this.ExecuteNonQuery("ReplicationClients_RecordEdgeNodePackageStats", ArgFactory.ReplicationClients_RecordEdgeNodePackageStats(ReplicationClient_Id, PUrlPackage_Type, Value2));
        }
        public Task ReplicationClients_RecordEdgeNodePackageStatsAsync(int? ReplicationClient_Id, string PUrlPackage_Type, System.Collections.IEnumerable Value2)
        {
            return this.ExecuteNonQueryAsync("ReplicationClients_RecordEdgeNodePackageStats", ArgFactory.ReplicationClients_RecordEdgeNodePackageStats(ReplicationClient_Id, PUrlPackage_Type, Value2));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] ReplicationClients_CreateOrUpdateEntry(
                int? Feed_Id,
                string IpAddress_text = null,
                string Value2 = null,
                string Value3 = null,
                YNIndicator? Value4 = null,
                string Value5 = null,
                string Value6 = null,
                YNIndicator? Value7 = null,
                string Value8 = null,
                string Value9 = null,
                string Value10 = null,
                YNIndicator? Value11 = null,
                string Value12 = null,
                string IpAddress = null,
                string Client_Name = null,
                string UserAgent = null,
                YNIndicator? Edge_Indicator = null,
                string InstanceCategory = null,
                string InstanceSubcategory = null,
                YNIndicator? Error_Indicator = null,
                string Error_Text = null,
                string LastEvent = null,
                string Execution_Id = null,
                YNIndicator? Complete_Indicator = null,
                string Execution_Url = null,
                string InstanceName_text = null,
                string UserAgent_text = null,
                YNIndicator? EdgeNode_ind = null,
                string InstanceCategory_text = null,
                string InstanceSubcategory_text = null,
                YNIndicator? Error_ind = null,
                string LastEvent_text = null,
                string ClientAddress = null,
                string Instance_Name = null,
                string ClientUserAgent = null,
                string InstanceCategory_Name = null,
                string InstanceSubcategory_Name = null,
                YNIndicator? Error_Indicator2 = null,
                string LastError = null,
                string Event_Text = null,
                string ExecutionLog_Url = null,
                YNIndicator? Complete = null,
                string LastReplicationExecutionInfo = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@IpAddress_text", DbType.String, -1, ParameterDirection.Input, IpAddress_text),
                    new GenericDbParameter("@Value2", DbType.String, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@Value4", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value4),
                    new GenericDbParameter("@Value5", DbType.String, -1, ParameterDirection.Input, Value5),
                    new GenericDbParameter("@Value6", DbType.String, -1, ParameterDirection.Input, Value6),
                    new GenericDbParameter("@Value7", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value7),
                    new GenericDbParameter("@Value8", DbType.String, -1, ParameterDirection.Input, Value8),
                    new GenericDbParameter("@Value9", DbType.String, -1, ParameterDirection.Input, Value9),
                    new GenericDbParameter("@Value10", DbType.String, -1, ParameterDirection.Input, Value10),
                    new GenericDbParameter("@Value11", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value11),
                    new GenericDbParameter("@Value12", DbType.String, -1, ParameterDirection.Input, Value12),
                    new GenericDbParameter("@IpAddress", DbType.String, -1, ParameterDirection.Input, IpAddress),
                    new GenericDbParameter("@Client_Name", DbType.String, -1, ParameterDirection.Input, Client_Name),
                    new GenericDbParameter("@UserAgent", DbType.String, -1, ParameterDirection.Input, UserAgent),
                    new GenericDbParameter("@Edge_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Edge_Indicator),
                    new GenericDbParameter("@InstanceCategory", DbType.String, -1, ParameterDirection.Input, InstanceCategory),
                    new GenericDbParameter("@InstanceSubcategory", DbType.String, -1, ParameterDirection.Input, InstanceSubcategory),
                    new GenericDbParameter("@Error_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Error_Indicator),
                    new GenericDbParameter("@Error_Text", DbType.String, -1, ParameterDirection.Input, Error_Text),
                    new GenericDbParameter("@LastEvent", DbType.String, -1, ParameterDirection.Input, LastEvent),
                    new GenericDbParameter("@Execution_Id", DbType.String, -1, ParameterDirection.Input, Execution_Id),
                    new GenericDbParameter("@Complete_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Complete_Indicator),
                    new GenericDbParameter("@Execution_Url", DbType.String, -1, ParameterDirection.Input, Execution_Url),
                    new GenericDbParameter("@InstanceName_text", DbType.String, -1, ParameterDirection.Input, InstanceName_text),
                    new GenericDbParameter("@UserAgent_text", DbType.String, -1, ParameterDirection.Input, UserAgent_text),
                    new GenericDbParameter("@EdgeNode_ind", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, EdgeNode_ind),
                    new GenericDbParameter("@InstanceCategory_text", DbType.String, -1, ParameterDirection.Input, InstanceCategory_text),
                    new GenericDbParameter("@InstanceSubcategory_text", DbType.String, -1, ParameterDirection.Input, InstanceSubcategory_text),
                    new GenericDbParameter("@Error_ind", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Error_ind),
                    new GenericDbParameter("@LastEvent_text", DbType.String, -1, ParameterDirection.Input, LastEvent_text),
                    new GenericDbParameter("@ClientAddress", DbType.String, -1, ParameterDirection.Input, ClientAddress),
                    new GenericDbParameter("@Instance_Name", DbType.String, -1, ParameterDirection.Input, Instance_Name),
                    new GenericDbParameter("@ClientUserAgent", DbType.String, -1, ParameterDirection.Input, ClientUserAgent),
                    new GenericDbParameter("@InstanceCategory_Name", DbType.String, -1, ParameterDirection.Input, InstanceCategory_Name),
                    new GenericDbParameter("@InstanceSubcategory_Name", DbType.String, -1, ParameterDirection.Input, InstanceSubcategory_Name),
                    new GenericDbParameter("@Error_Indicator2", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Error_Indicator2),
                    new GenericDbParameter("@LastError", DbType.String, -1, ParameterDirection.Input, LastError),
                    new GenericDbParameter("@Event_Text", DbType.String, -1, ParameterDirection.Input, Event_Text),
                    new GenericDbParameter("@ExecutionLog_Url", DbType.String, -1, ParameterDirection.Input, ExecutionLog_Url),
                    new GenericDbParameter("@Complete", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Complete),
                    new GenericDbParameter("@LastReplicationExecutionInfo", DbType.String, -1, ParameterDirection.Input, LastReplicationExecutionInfo),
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
                int? Value0,
                string Value1,
                string Group,
                string Name_Name,
                string Value4)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Value0", DbType.Int32, -1, ParameterDirection.Input, Value0),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@Group", DbType.String, -1, ParameterDirection.Input, Group),
                    new GenericDbParameter("@Name_Name", DbType.String, -1, ParameterDirection.Input, Name_Name),
                    new GenericDbParameter("@Value4", DbType.String, -1, ParameterDirection.Input, Value4),
                };
            }
            public static GenericDbParameter[] ReplicationClients_RecordEdgeNodeDockerStats(
                int? Feed_Id,
                int? ReplicationClient_Id,
                System.Collections.IEnumerable Value2)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@ReplicationClient_Id", DbType.Int32, -1, ParameterDirection.Input, ReplicationClient_Id),
                    new GenericDbParameter("@Value2", Value2),
                };
            }
            public static GenericDbParameter[] ReplicationClients_RecordEdgeNodePackageStats(
                int? ReplicationClient_Id,
                string PUrlPackage_Type,
                System.Collections.IEnumerable Value2)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ReplicationClient_Id", DbType.Int32, -1, ParameterDirection.Input, ReplicationClient_Id),
                    new GenericDbParameter("@PUrlPackage_Type", DbType.String, -1, ParameterDirection.Input, PUrlPackage_Type),
                    new GenericDbParameter("@Value2", Value2),
                };
            }
        }
    }
}

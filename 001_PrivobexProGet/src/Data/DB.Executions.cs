using System.Data;
using Privobex.Data;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static void Executions_AddLogEntry(int? Execution_Id, int? Scope_Sequence, int? Value2, byte[] Value3, DateTime? Execution_Date)
        => Context.Default.Executions_AddLogEntry(Execution_Id, Scope_Sequence, Value2, Value3, Execution_Date);

    public static Task Executions_AddLogEntryAsync(int? Execution_Id, int? Scope_Sequence, int? Value2, byte[] Value3, DateTime? Execution_Date)
        => Context.Default.Executions_AddLogEntryAsync(Execution_Id, Scope_Sequence, Value2, Value3, Execution_Date);

    public static void Executions_BeginExecution(int? Execution_Id)
        => Context.Default.Executions_BeginExecution(Execution_Id);

    public static Task Executions_BeginExecutionAsync(int? Execution_Id)
        => Context.Default.Executions_BeginExecutionAsync(Execution_Id);

    public static void Executions_CompleteExecution(int? Execution_Id, string Status_Code)
        => Context.Default.Executions_CompleteExecution(Execution_Id, Status_Code);

    public static Task Executions_CompleteExecutionAsync(int? Execution_Id, string Status_Code)
        => Context.Default.Executions_CompleteExecutionAsync(Execution_Id, Status_Code);

    public static void Executions_CompleteLogScope(int? Execution_Id, int? Execution_Sequence, DateTime? Execution_Date)
        => Context.Default.Executions_CompleteLogScope(Execution_Id, Execution_Sequence, Execution_Date);

    public static Task Executions_CompleteLogScopeAsync(int? Execution_Id, int? Execution_Sequence, DateTime? Execution_Date)
        => Context.Default.Executions_CompleteLogScopeAsync(Execution_Id, Execution_Sequence, Execution_Date);

    public static int? Executions_CreateExecution(DateTime? Execution_Date = null, string Value1 = null, string name = null, string Value3 = null, string Value4 = null, int? scheduledTask_Id = null, int? feedId = null, int? connector_Id = null, string Value8 = null, string Value9 = null, DateTime? started = null, string status = null, string plan = null, int? feedReplicationId = null, DateTime? QueuedDate = null, string Description = null, string SerializedConfiguration = null, string Execution_Xml = null, DateTime? StartDate = null, string StatusCode = null, string JobName = null, string Configuration_Xml = null, string PersistedExecutionType = null, string ExecutionDescription = null, string ExecutionData_Xml = null, DateTime? queueDate_Date = null, string executionType_Code = null, DateTime? queuedAt = null, string conditionOperator = null, string ExecutionName = null, string executionConfig = null, DateTime? TStart = null, string ExecutionMode = null, string ExecutionRule = null, int? NotifyUserId = null, string NotifyWhen = null, int? RetryCount = null, string execution_type = null, int? source_feed_id = null, int? Execution_Id = null)
        => Context.Default.Executions_CreateExecution(Execution_Date, Value1, name, Value3, Value4, scheduledTask_Id, feedId, connector_Id, Value8, Value9, started, status, plan, feedReplicationId, QueuedDate, Description, SerializedConfiguration, Execution_Xml, StartDate, StatusCode, JobName, Configuration_Xml, PersistedExecutionType, ExecutionDescription, ExecutionData_Xml, queueDate_Date, executionType_Code, queuedAt, conditionOperator, ExecutionName, executionConfig, TStart, ExecutionMode, ExecutionRule, NotifyUserId, NotifyWhen, RetryCount, execution_type, source_feed_id, Execution_Id);

    public static Task<int?> Executions_CreateExecutionAsync(DateTime? Execution_Date = null, string Value1 = null, string name = null, string Value3 = null, string Value4 = null, int? scheduledTask_Id = null, int? feedId = null, int? connector_Id = null, string Value8 = null, string Value9 = null, DateTime? started = null, string status = null, string plan = null, int? feedReplicationId = null, DateTime? QueuedDate = null, string Description = null, string SerializedConfiguration = null, string Execution_Xml = null, DateTime? StartDate = null, string StatusCode = null, string JobName = null, string Configuration_Xml = null, string PersistedExecutionType = null, string ExecutionDescription = null, string ExecutionData_Xml = null, DateTime? queueDate_Date = null, string executionType_Code = null, DateTime? queuedAt = null, string conditionOperator = null, string ExecutionName = null, string executionConfig = null, DateTime? TStart = null, string ExecutionMode = null, string ExecutionRule = null, int? NotifyUserId = null, string NotifyWhen = null, int? RetryCount = null, string execution_type = null, int? source_feed_id = null, int? Execution_Id = null)
        => Context.Default.Executions_CreateExecutionAsync(Execution_Date, Value1, name, Value3, Value4, scheduledTask_Id, feedId, connector_Id, Value8, Value9, started, status, plan, feedReplicationId, QueuedDate, Description, SerializedConfiguration, Execution_Xml, StartDate, StatusCode, JobName, Configuration_Xml, PersistedExecutionType, ExecutionDescription, ExecutionData_Xml, queueDate_Date, executionType_Code, queuedAt, conditionOperator, ExecutionName, executionConfig, TStart, ExecutionMode, ExecutionRule, NotifyUserId, NotifyWhen, RetryCount, execution_type, source_feed_id, Execution_Id);

    public static int? Executions_CreateLogScope(int? executionId = null, byte[] Value1 = null, int? Execution_Sequence = null, DateTime? Execution_Date = null, string Value4 = null, byte[] scopeConfiguration = null, DateTime? completed = null)
        => Context.Default.Executions_CreateLogScope(executionId, Value1, Execution_Sequence, Execution_Date, Value4, scopeConfiguration, completed);

    public static Task<int?> Executions_CreateLogScopeAsync(int? executionId = null, byte[] Value1 = null, int? Execution_Sequence = null, DateTime? Execution_Date = null, string Value4 = null, byte[] scopeConfiguration = null, DateTime? completed = null)
        => Context.Default.Executions_CreateLogScopeAsync(executionId, Value1, Execution_Sequence, Execution_Date, Value4, scopeConfiguration, completed);

    public static void Executions_FailRunningExecutions()
        => Context.Default.Executions_FailRunningExecutions();

    public static Task Executions_FailRunningExecutionsAsync()
        => Context.Default.Executions_FailRunningExecutionsAsync();

    public static Tables.Executions_Extended Executions_GetExecution(int? PostgresMigrationExecution_Id)
        => Context.Default.Executions_GetExecution(PostgresMigrationExecution_Id);

    public static Task<Tables.Executions_Extended> Executions_GetExecutionAsync(int? PostgresMigrationExecution_Id)
        => Context.Default.Executions_GetExecutionAsync(PostgresMigrationExecution_Id);

    public static IList<Tables.Executions_Extended> Executions_GetExecutions(int? RemoveLogs_Count = null, int? scheduledTaskId = null, string Value2 = null, string Value3 = null, string Value4 = null, int? FeedReplication_Id = null, int? ThisFeed_Id = null, string statusCode_lisp = null, int? feedId = null, int? replicationId = null, string executionStatuses = null, int? topRows = null, int? scheduledTaskType_Id = null, string executionRunState_Code = null, string executionStatus_Code = null, string executionMode_Code = null, int? PageNumber_Indicator = null, int? eO_Count = null, string eO_ExecutionType_Code = null, int? eO_FeedReplication_Id = null, int? eO_Feed_Id = null)
        => Context.Default.Executions_GetExecutions(RemoveLogs_Count, scheduledTaskId, Value2, Value3, Value4, FeedReplication_Id, ThisFeed_Id, statusCode_lisp, feedId, replicationId, executionStatuses, topRows, scheduledTaskType_Id, executionRunState_Code, executionStatus_Code, executionMode_Code, PageNumber_Indicator, eO_Count, eO_ExecutionType_Code, eO_FeedReplication_Id, eO_Feed_Id).ToList();

    public static Task<IList<Tables.Executions_Extended>> Executions_GetExecutionsAsync(int? RemoveLogs_Count = null, int? scheduledTaskId = null, string Value2 = null, string Value3 = null, string Value4 = null, int? FeedReplication_Id = null, int? ThisFeed_Id = null, string statusCode_lisp = null, int? feedId = null, int? replicationId = null, string executionStatuses = null, int? topRows = null, int? scheduledTaskType_Id = null, string executionRunState_Code = null, string executionStatus_Code = null, string executionMode_Code = null, int? PageNumber_Indicator = null, int? eO_Count = null, string eO_ExecutionType_Code = null, int? eO_FeedReplication_Id = null, int? eO_Feed_Id = null)
        => Context.Default.Executions_GetExecutionsAsync(RemoveLogs_Count, scheduledTaskId, Value2, Value3, Value4, FeedReplication_Id, ThisFeed_Id, statusCode_lisp, feedId, replicationId, executionStatuses, topRows, scheduledTaskType_Id, executionRunState_Code, executionStatus_Code, executionMode_Code, PageNumber_Indicator, eO_Count, eO_ExecutionType_Code, eO_FeedReplication_Id, eO_Feed_Id);

    public static IList<Tables.Executions_Extended> Executions_GetExecutionsForDispatcher()
        => Context.Default.Executions_GetExecutionsForDispatcher().ToList();

    public static Task<IList<Tables.Executions_Extended>> Executions_GetExecutionsForDispatcherAsync()
        => Context.Default.Executions_GetExecutionsForDispatcherAsync();

    public static IList<Tables.ScopedExecutionLogEntries> Executions_GetLogEntries(int? executionId, int? Scope_Sequence = null, int? feedId = null, int? sinceEntryId = null, YNIndicator? highlyAnonymousViewMode = null, int? logLevel = null, YNIndicator? excludeDebug = null, string scopeSeq = null)
        => Context.Default.Executions_GetLogEntries(executionId, Scope_Sequence, feedId, sinceEntryId, highlyAnonymousViewMode, logLevel, excludeDebug, scopeSeq).ToList();

    public static Task<IList<Tables.ScopedExecutionLogEntries>> Executions_GetLogEntriesAsync(int? executionId, int? Scope_Sequence = null, int? feedId = null, int? sinceEntryId = null, YNIndicator? highlyAnonymousViewMode = null, int? logLevel = null, YNIndicator? excludeDebug = null, string scopeSeq = null)
        => Context.Default.Executions_GetLogEntriesAsync(executionId, Scope_Sequence, feedId, sinceEntryId, highlyAnonymousViewMode, logLevel, excludeDebug, scopeSeq);

    partial class Context
    {
        public void Executions_AddLogEntry(int? Execution_Id, int? Scope_Sequence, int? Value2, byte[] Value3, DateTime? Execution_Date)
        {
            this.ExecuteNonQuery("Executions_AddLogEntry", ArgFactory.Executions_AddLogEntry(Execution_Id, Scope_Sequence, Value2, Value3, Execution_Date));
        }
        public Task Executions_AddLogEntryAsync(int? Execution_Id, int? Scope_Sequence, int? Value2, byte[] Value3, DateTime? Execution_Date)
        {
            return this.ExecuteNonQueryAsync("Executions_AddLogEntry", ArgFactory.Executions_AddLogEntry(Execution_Id, Scope_Sequence, Value2, Value3, Execution_Date));
        }
        public void Executions_BeginExecution(int? Execution_Id)
        {
            this.ExecuteNonQuery("Executions_BeginExecution", ArgFactory.Executions_BeginExecution(Execution_Id));
        }
        public Task Executions_BeginExecutionAsync(int? Execution_Id)
        {
            return this.ExecuteNonQueryAsync("Executions_BeginExecution", ArgFactory.Executions_BeginExecution(Execution_Id));
        }
        public void Executions_CompleteExecution(int? Execution_Id, string Status_Code)
        {
            this.ExecuteNonQuery("Executions_CompleteExecution", ArgFactory.Executions_CompleteExecution(Execution_Id, Status_Code));
        }
        public Task Executions_CompleteExecutionAsync(int? Execution_Id, string Status_Code)
        {
            return this.ExecuteNonQueryAsync("Executions_CompleteExecution", ArgFactory.Executions_CompleteExecution(Execution_Id, Status_Code));
        }
        public void Executions_CompleteLogScope(int? Execution_Id, int? Execution_Sequence, DateTime? Execution_Date)
        {
            this.ExecuteNonQuery("Executions_CompleteLogScope", ArgFactory.Executions_CompleteLogScope(Execution_Id, Execution_Sequence, Execution_Date));
        }
        public Task Executions_CompleteLogScopeAsync(int? Execution_Id, int? Execution_Sequence, DateTime? Execution_Date)
        {
            return this.ExecuteNonQueryAsync("Executions_CompleteLogScope", ArgFactory.Executions_CompleteLogScope(Execution_Id, Execution_Sequence, Execution_Date));
        }
        public int? Executions_CreateExecution(DateTime? Execution_Date = null, string Value1 = null, string name = null, string Value3 = null, string Value4 = null, int? scheduledTask_Id = null, int? feedId = null, int? connector_Id = null, string Value8 = null, string Value9 = null, DateTime? started = null, string status = null, string plan = null, int? feedReplicationId = null, DateTime? QueuedDate = null, string Description = null, string SerializedConfiguration = null, string Execution_Xml = null, DateTime? StartDate = null, string StatusCode = null, string JobName = null, string Configuration_Xml = null, string PersistedExecutionType = null, string ExecutionDescription = null, string ExecutionData_Xml = null, DateTime? queueDate_Date = null, string executionType_Code = null, DateTime? queuedAt = null, string conditionOperator = null, string ExecutionName = null, string executionConfig = null, DateTime? TStart = null, string ExecutionMode = null, string ExecutionRule = null, int? NotifyUserId = null, string NotifyWhen = null, int? RetryCount = null, string execution_type = null, int? source_feed_id = null, int? Execution_Id = null)
        {
            return this.ExecuteScalar<int?>("Executions_CreateExecution", ArgFactory.Executions_CreateExecution(Execution_Date, Value1, name, Value3, Value4, scheduledTask_Id, feedId, connector_Id, Value8, Value9, started, status, plan, feedReplicationId, QueuedDate, Description, SerializedConfiguration, Execution_Xml, StartDate, StatusCode, JobName, Configuration_Xml, PersistedExecutionType, ExecutionDescription, ExecutionData_Xml, queueDate_Date, executionType_Code, queuedAt, conditionOperator, ExecutionName, executionConfig, TStart, ExecutionMode, ExecutionRule, NotifyUserId, NotifyWhen, RetryCount, execution_type, source_feed_id, Execution_Id), 39);
        }
        public Task<int?> Executions_CreateExecutionAsync(DateTime? Execution_Date = null, string Value1 = null, string name = null, string Value3 = null, string Value4 = null, int? scheduledTask_Id = null, int? feedId = null, int? connector_Id = null, string Value8 = null, string Value9 = null, DateTime? started = null, string status = null, string plan = null, int? feedReplicationId = null, DateTime? QueuedDate = null, string Description = null, string SerializedConfiguration = null, string Execution_Xml = null, DateTime? StartDate = null, string StatusCode = null, string JobName = null, string Configuration_Xml = null, string PersistedExecutionType = null, string ExecutionDescription = null, string ExecutionData_Xml = null, DateTime? queueDate_Date = null, string executionType_Code = null, DateTime? queuedAt = null, string conditionOperator = null, string ExecutionName = null, string executionConfig = null, DateTime? TStart = null, string ExecutionMode = null, string ExecutionRule = null, int? NotifyUserId = null, string NotifyWhen = null, int? RetryCount = null, string execution_type = null, int? source_feed_id = null, int? Execution_Id = null)
        {
            return this.ExecuteScalarAsync<int?>("Executions_CreateExecution", ArgFactory.Executions_CreateExecution(Execution_Date, Value1, name, Value3, Value4, scheduledTask_Id, feedId, connector_Id, Value8, Value9, started, status, plan, feedReplicationId, QueuedDate, Description, SerializedConfiguration, Execution_Xml, StartDate, StatusCode, JobName, Configuration_Xml, PersistedExecutionType, ExecutionDescription, ExecutionData_Xml, queueDate_Date, executionType_Code, queuedAt, conditionOperator, ExecutionName, executionConfig, TStart, ExecutionMode, ExecutionRule, NotifyUserId, NotifyWhen, RetryCount, execution_type, source_feed_id, Execution_Id), 39);
        }
        public int? Executions_CreateLogScope(int? executionId = null, byte[] Value1 = null, int? Execution_Sequence = null, DateTime? Execution_Date = null, string Value4 = null, byte[] scopeConfiguration = null, DateTime? completed = null)
        {
            return this.ExecuteScalar<int?>("Executions_CreateLogScope", ArgFactory.Executions_CreateLogScope(executionId, Value1, Execution_Sequence, Execution_Date, Value4, scopeConfiguration, completed), 0);
        }
        public Task<int?> Executions_CreateLogScopeAsync(int? executionId = null, byte[] Value1 = null, int? Execution_Sequence = null, DateTime? Execution_Date = null, string Value4 = null, byte[] scopeConfiguration = null, DateTime? completed = null)
        {
            return this.ExecuteScalarAsync<int?>("Executions_CreateLogScope", ArgFactory.Executions_CreateLogScope(executionId, Value1, Execution_Sequence, Execution_Date, Value4, scopeConfiguration, completed), 0);
        }
        public void Executions_DeleteExecution(int? Exec_Id)
        {
            this.ExecuteNonQuery("Executions_DeleteExecution", ArgFactory.Executions_DeleteExecution(Exec_Id));
        }
        public Task Executions_DeleteExecutionAsync(int? Exec_Id)
        {
            return this.ExecuteNonQueryAsync("Executions_DeleteExecution", ArgFactory.Executions_DeleteExecution(Exec_Id));
        }
        public void Executions_FailRunningExecutions()
        {
            this.ExecuteNonQuery("Executions_FailRunningExecutions", ArgFactory.Executions_FailRunningExecutions());
        }
        public Task Executions_FailRunningExecutionsAsync()
        {
            return this.ExecuteNonQueryAsync("Executions_FailRunningExecutions", ArgFactory.Executions_FailRunningExecutions());
        }
        public Tables.Executions_Extended Executions_GetExecution(int? PostgresMigrationExecution_Id)
        {
            return this.ExecuteRow<Tables.Executions_Extended>("Executions_GetExecution", ArgFactory.Executions_GetExecution(PostgresMigrationExecution_Id));
        }
        public Task<Tables.Executions_Extended> Executions_GetExecutionAsync(int? PostgresMigrationExecution_Id)
        {
            return this.ExecuteRowAsync<Tables.Executions_Extended>("Executions_GetExecution", ArgFactory.Executions_GetExecution(PostgresMigrationExecution_Id));
        }
        public IEnumerable<Tables.ScopedExecutionLogs> Executions_GetExecutionLogScopes(int? Execution_Id)
        {
            return this.EnumerateTable<Tables.ScopedExecutionLogs>("Executions_GetExecutionLogScopes", ArgFactory.Executions_GetExecutionLogScopes(Execution_Id));
        }
        public Task<IList<Tables.ScopedExecutionLogs>> Executions_GetExecutionLogScopesAsync(int? Execution_Id)
        {
            return this.ExecuteTableAsync<Tables.ScopedExecutionLogs>("Executions_GetExecutionLogScopes", ArgFactory.Executions_GetExecutionLogScopes(Execution_Id));
        }
        public IEnumerable<Tables.Executions_Extended> Executions_GetExecutions(int? RemoveLogs_Count = null, int? scheduledTaskId = null, string Value2 = null, string Value3 = null, string Value4 = null, int? FeedReplication_Id = null, int? ThisFeed_Id = null, string statusCode_lisp = null, int? feedId = null, int? replicationId = null, string executionStatuses = null, int? topRows = null, int? scheduledTaskType_Id = null, string executionRunState_Code = null, string executionStatus_Code = null, string executionMode_Code = null, int? PageNumber_Indicator = null, int? eO_Count = null, string eO_ExecutionType_Code = null, int? eO_FeedReplication_Id = null, int? eO_Feed_Id = null)
        {
            return this.EnumerateTable<Tables.Executions_Extended>("Executions_GetExecutions", ArgFactory.Executions_GetExecutions(RemoveLogs_Count, scheduledTaskId, Value2, Value3, Value4, FeedReplication_Id, ThisFeed_Id, statusCode_lisp, feedId, replicationId, executionStatuses, topRows, scheduledTaskType_Id, executionRunState_Code, executionStatus_Code, executionMode_Code, PageNumber_Indicator, eO_Count, eO_ExecutionType_Code, eO_FeedReplication_Id, eO_Feed_Id));
        }
        public Task<IList<Tables.Executions_Extended>> Executions_GetExecutionsAsync(int? RemoveLogs_Count = null, int? scheduledTaskId = null, string Value2 = null, string Value3 = null, string Value4 = null, int? FeedReplication_Id = null, int? ThisFeed_Id = null, string statusCode_lisp = null, int? feedId = null, int? replicationId = null, string executionStatuses = null, int? topRows = null, int? scheduledTaskType_Id = null, string executionRunState_Code = null, string executionStatus_Code = null, string executionMode_Code = null, int? PageNumber_Indicator = null, int? eO_Count = null, string eO_ExecutionType_Code = null, int? eO_FeedReplication_Id = null, int? eO_Feed_Id = null)
        {
            return this.ExecuteTableAsync<Tables.Executions_Extended>("Executions_GetExecutions", ArgFactory.Executions_GetExecutions(RemoveLogs_Count, scheduledTaskId, Value2, Value3, Value4, FeedReplication_Id, ThisFeed_Id, statusCode_lisp, feedId, replicationId, executionStatuses, topRows, scheduledTaskType_Id, executionRunState_Code, executionStatus_Code, executionMode_Code, PageNumber_Indicator, eO_Count, eO_ExecutionType_Code, eO_FeedReplication_Id, eO_Feed_Id));
        }
        public IEnumerable<Tables.Executions_Extended> Executions_GetExecutionsForDispatcher()
        {
            return this.EnumerateTable<Tables.Executions_Extended>("Executions_GetExecutionsForDispatcher", ArgFactory.Executions_GetExecutionsForDispatcher());
        }
        public Task<IList<Tables.Executions_Extended>> Executions_GetExecutionsForDispatcherAsync()
        {
            return this.ExecuteTableAsync<Tables.Executions_Extended>("Executions_GetExecutionsForDispatcher", ArgFactory.Executions_GetExecutionsForDispatcher());
        }
        public IEnumerable<Tables.ScopedExecutionLogEntries> Executions_GetLogEntries(int? executionId, int? Scope_Sequence = null, int? feedId = null, int? sinceEntryId = null, YNIndicator? highlyAnonymousViewMode = null, int? logLevel = null, YNIndicator? excludeDebug = null, string scopeSeq = null)
        {
            return this.EnumerateTable<Tables.ScopedExecutionLogEntries>("Executions_GetLogEntries", ArgFactory.Executions_GetLogEntries(executionId, Scope_Sequence, feedId, sinceEntryId, highlyAnonymousViewMode, logLevel, excludeDebug, scopeSeq));
        }
        public Task<IList<Tables.ScopedExecutionLogEntries>> Executions_GetLogEntriesAsync(int? executionId, int? Scope_Sequence = null, int? feedId = null, int? sinceEntryId = null, YNIndicator? highlyAnonymousViewMode = null, int? logLevel = null, YNIndicator? excludeDebug = null, string scopeSeq = null)
        {
            return this.ExecuteTableAsync<Tables.ScopedExecutionLogEntries>("Executions_GetLogEntries", ArgFactory.Executions_GetLogEntries(executionId, Scope_Sequence, feedId, sinceEntryId, highlyAnonymousViewMode, logLevel, excludeDebug, scopeSeq));
        }
        public IEnumerable<Tables.ScopedExecutionLogEntries> Executions_GetPartialExecutionLog(int? executionId = null, int? minEntrySeq = null, YNIndicator? includeDebug = null)
        {
            return this.EnumerateTable<Tables.ScopedExecutionLogEntries>("Executions_GetPartialExecutionLog", ArgFactory.Executions_GetPartialExecutionLog(executionId, minEntrySeq, includeDebug));
        }
        public Task<IList<Tables.ScopedExecutionLogEntries>> Executions_GetPartialExecutionLogAsync(int? executionId = null, int? minEntrySeq = null, YNIndicator? includeDebug = null)
        {
            return this.ExecuteTableAsync<Tables.ScopedExecutionLogEntries>("Executions_GetPartialExecutionLog", ArgFactory.Executions_GetPartialExecutionLog(executionId, minEntrySeq, includeDebug));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Executions_AddLogEntry(
                int? Execution_Id,
                int? Scope_Sequence,
                int? Value2,
                byte[] Value3,
                DateTime? Execution_Date)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id),
                    new GenericDbParameter("@Scope_Sequence", DbType.Int32, -1, ParameterDirection.Input, Scope_Sequence),
                    new GenericDbParameter("@Value2", DbType.Int32, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@Value3", DbType.Binary, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@Execution_Date", DbType.DateTime, -1, ParameterDirection.Input, Execution_Date),
                };
            }
            public static GenericDbParameter[] Executions_BeginExecution(
                int? Execution_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id),
                };
            }
            public static GenericDbParameter[] Executions_CompleteExecution(
                int? Execution_Id,
                string Status_Code)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id),
                    new GenericDbParameter("@Status_Code", DbType.String, -1, ParameterDirection.Input, Status_Code),
                };
            }
            public static GenericDbParameter[] Executions_CompleteLogScope(
                int? Execution_Id,
                int? Execution_Sequence,
                DateTime? Execution_Date)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id),
                    new GenericDbParameter("@Execution_Sequence", DbType.Int32, -1, ParameterDirection.Input, Execution_Sequence),
                    new GenericDbParameter("@Execution_Date", DbType.DateTime, -1, ParameterDirection.Input, Execution_Date),
                };
            }
            public static GenericDbParameter[] Executions_CreateExecution(
                DateTime? Execution_Date = null,
                string Value1 = null,
                string Name = null,
                string Value3 = null,
                string Value4 = null,
                int? ScheduledTask_Id = null,
                int? Feed_Id = null,
                int? Connector_Id = null,
                string Value8 = null,
                string Value9 = null,
                DateTime? Started = null,
                string Status = null,
                string Plan = null,
                int? FeedReplication_Id = null,
                DateTime? Queued_Date = null,
                string Description = null,
                string Serialized_Configuration = null,
                string Execution_Xml = null,
                DateTime? Start_Date = null,
                string Status_Code = null,
                string Job_Name = null,
                string Configuration_Xml = null,
                string PersistedExecution_Type = null,
                string Execution_Description = null,
                string ExecutionData_Xml = null,
                DateTime? QueueDate_Date = null,
                string ExecutionType_Code = null,
                DateTime? QueuedAt = null,
                string ConditionOperator = null,
                string Execution_Name = null,
                string ExecutionConfig = null,
                DateTime? TStart = null,
                string ExecutionMode = null,
                string ExecutionRule = null,
                int? NotifyUser_Id = null,
                string NotifyWhen = null,
                int? Retry_Count = null,
                string Execution_type = null,
                int? Source_feed_id = null,
                int? Execution_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Execution_Date", DbType.DateTime, -1, ParameterDirection.Input, Execution_Date),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@Name", DbType.String, -1, ParameterDirection.Input, Name),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@Value4", DbType.String, -1, ParameterDirection.Input, Value4),
                    new GenericDbParameter("@ScheduledTask_Id", DbType.Int32, -1, ParameterDirection.Input, ScheduledTask_Id),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                    new GenericDbParameter("@Value8", DbType.String, -1, ParameterDirection.Input, Value8),
                    new GenericDbParameter("@Value9", DbType.String, -1, ParameterDirection.Input, Value9),
                    new GenericDbParameter("@Started", DbType.DateTime, -1, ParameterDirection.Input, Started),
                    new GenericDbParameter("@Status", DbType.String, -1, ParameterDirection.Input, Status),
                    new GenericDbParameter("@Plan", DbType.String, -1, ParameterDirection.Input, Plan),
                    new GenericDbParameter("@FeedReplication_Id", DbType.Int32, -1, ParameterDirection.Input, FeedReplication_Id),
                    new GenericDbParameter("@Queued_Date", DbType.DateTime, -1, ParameterDirection.Input, Queued_Date),
                    new GenericDbParameter("@Description", DbType.String, -1, ParameterDirection.Input, Description),
                    new GenericDbParameter("@Serialized_Configuration", DbType.String, -1, ParameterDirection.Input, Serialized_Configuration),
                    new GenericDbParameter("@Execution_Xml", DbType.String, -1, ParameterDirection.Input, Execution_Xml),
                    new GenericDbParameter("@Start_Date", DbType.DateTime, -1, ParameterDirection.Input, Start_Date),
                    new GenericDbParameter("@Status_Code", DbType.String, -1, ParameterDirection.Input, Status_Code),
                    new GenericDbParameter("@Job_Name", DbType.String, -1, ParameterDirection.Input, Job_Name),
                    new GenericDbParameter("@Configuration_Xml", DbType.String, -1, ParameterDirection.Input, Configuration_Xml),
                    new GenericDbParameter("@PersistedExecution_Type", DbType.String, -1, ParameterDirection.Input, PersistedExecution_Type),
                    new GenericDbParameter("@Execution_Description", DbType.String, -1, ParameterDirection.Input, Execution_Description),
                    new GenericDbParameter("@ExecutionData_Xml", DbType.String, -1, ParameterDirection.Input, ExecutionData_Xml),
                    new GenericDbParameter("@QueueDate_Date", DbType.DateTime, -1, ParameterDirection.Input, QueueDate_Date),
                    new GenericDbParameter("@ExecutionType_Code", DbType.String, -1, ParameterDirection.Input, ExecutionType_Code),
                    new GenericDbParameter("@QueuedAt", DbType.DateTime, -1, ParameterDirection.Input, QueuedAt),
                    new GenericDbParameter("@ConditionOperator", DbType.String, -1, ParameterDirection.Input, ConditionOperator),
                    new GenericDbParameter("@Execution_Name", DbType.String, -1, ParameterDirection.Input, Execution_Name),
                    new GenericDbParameter("@ExecutionConfig", DbType.String, -1, ParameterDirection.Input, ExecutionConfig),
                    new GenericDbParameter("@TStart", DbType.DateTime, -1, ParameterDirection.Input, TStart),
                    new GenericDbParameter("@ExecutionMode", DbType.String, -1, ParameterDirection.Input, ExecutionMode),
                    new GenericDbParameter("@ExecutionRule", DbType.String, -1, ParameterDirection.Input, ExecutionRule),
                    new GenericDbParameter("@NotifyUser_Id", DbType.Int32, -1, ParameterDirection.Input, NotifyUser_Id),
                    new GenericDbParameter("@NotifyWhen", DbType.String, -1, ParameterDirection.Input, NotifyWhen),
                    new GenericDbParameter("@Retry_Count", DbType.Int32, -1, ParameterDirection.Input, Retry_Count),
                    new GenericDbParameter("@Execution_type", DbType.String, -1, ParameterDirection.Input, Execution_type),
                    new GenericDbParameter("@Source_feed_id", DbType.Int32, -1, ParameterDirection.Input, Source_feed_id),
                    new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Execution_Id),
                };
            }
            public static GenericDbParameter[] Executions_CreateLogScope(
                int? Execution_Id = null,
                byte[] Value1 = null,
                int? Execution_Sequence = null,
                DateTime? Execution_Date = null,
                string Value4 = null,
                byte[] Scope_Configuration = null,
                DateTime? Completed = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Execution_Id),
                    new GenericDbParameter("@Value1", DbType.Binary, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@Execution_Sequence", DbType.Int32, -1, ParameterDirection.Input, Execution_Sequence),
                    new GenericDbParameter("@Execution_Date", DbType.DateTime, -1, ParameterDirection.Input, Execution_Date),
                    new GenericDbParameter("@Value4", DbType.String, -1, ParameterDirection.Input, Value4),
                    new GenericDbParameter("@Scope_Configuration", DbType.Binary, -1, ParameterDirection.Input, Scope_Configuration),
                    new GenericDbParameter("@Completed", DbType.DateTime, -1, ParameterDirection.Input, Completed),
                };
            }
            public static GenericDbParameter[] Executions_DeleteExecution(
                int? Exec_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Exec_Id", DbType.Int32, -1, ParameterDirection.Input, Exec_Id),
                };
            }
            public static GenericDbParameter[] Executions_FailRunningExecutions()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Executions_GetExecution(
                int? PostgresMigrationExecution_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@PostgresMigrationExecution_Id", DbType.Int32, -1, ParameterDirection.Input, PostgresMigrationExecution_Id),
                };
            }
            public static GenericDbParameter[] Executions_GetExecutionLogScopes(
                int? Execution_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id),
                };
            }
            public static GenericDbParameter[] Executions_GetExecutions(
                int? RemoveLogs_Count = null,
                int? ScheduledTask_Id = null,
                string Value2 = null,
                string Value3 = null,
                string Value4 = null,
                int? FeedReplication_Id = null,
                int? ThisFeed_Id = null,
                string StatusCode_lisp = null,
                int? Feed_Id = null,
                int? Replication_Id = null,
                string ExecutionStatuses = null,
                int? TopRows = null,
                int? ScheduledTaskType_Id = null,
                string ExecutionRunState_Code = null,
                string ExecutionStatus_Code = null,
                string ExecutionMode_Code = null,
                int? PageNumber_Indicator = null,
                int? EO_Count = null,
                string EO_ExecutionType_Code = null,
                int? EO_FeedReplication_Id = null,
                int? EO_Feed_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@RemoveLogs_Count", DbType.Int32, -1, ParameterDirection.Input, RemoveLogs_Count),
                    new GenericDbParameter("@ScheduledTask_Id", DbType.Int32, -1, ParameterDirection.Input, ScheduledTask_Id),
                    new GenericDbParameter("@Value2", DbType.String, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@Value4", DbType.String, -1, ParameterDirection.Input, Value4),
                    new GenericDbParameter("@FeedReplication_Id", DbType.Int32, -1, ParameterDirection.Input, FeedReplication_Id),
                    new GenericDbParameter("@ThisFeed_Id", DbType.Int32, -1, ParameterDirection.Input, ThisFeed_Id),
                    new GenericDbParameter("@StatusCode_lisp", DbType.String, -1, ParameterDirection.Input, StatusCode_lisp),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Replication_Id", DbType.Int32, -1, ParameterDirection.Input, Replication_Id),
                    new GenericDbParameter("@ExecutionStatuses", DbType.String, -1, ParameterDirection.Input, ExecutionStatuses),
                    new GenericDbParameter("@TopRows", DbType.Int32, -1, ParameterDirection.Input, TopRows),
                    new GenericDbParameter("@ScheduledTaskType_Id", DbType.Int32, -1, ParameterDirection.Input, ScheduledTaskType_Id),
                    new GenericDbParameter("@ExecutionRunState_Code", DbType.String, -1, ParameterDirection.Input, ExecutionRunState_Code),
                    new GenericDbParameter("@ExecutionStatus_Code", DbType.String, -1, ParameterDirection.Input, ExecutionStatus_Code),
                    new GenericDbParameter("@ExecutionMode_Code", DbType.String, -1, ParameterDirection.Input, ExecutionMode_Code),
                    new GenericDbParameter("@PageNumber_Indicator", DbType.Int32, -1, ParameterDirection.Input, PageNumber_Indicator),
                    new GenericDbParameter("@EO_Count", DbType.Int32, -1, ParameterDirection.Input, EO_Count),
                    new GenericDbParameter("@EO_ExecutionType_Code", DbType.String, -1, ParameterDirection.Input, EO_ExecutionType_Code),
                    new GenericDbParameter("@EO_FeedReplication_Id", DbType.Int32, -1, ParameterDirection.Input, EO_FeedReplication_Id),
                    new GenericDbParameter("@EO_Feed_Id", DbType.Int32, -1, ParameterDirection.Input, EO_Feed_Id),
                };
            }
            public static GenericDbParameter[] Executions_GetExecutionsForDispatcher()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Executions_GetLogEntries(
                int? Execution_Id,
                int? Scope_Sequence = null,
                int? Feed_Id = null,
                int? SinceEntry_Id = null,
                YNIndicator? HighlyAnonymousViewMode_Indicator = null,
                int? LogLevel = null,
                YNIndicator? ExcludeDebug_Indicator = null,
                string ScopeSeq = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id),
                    new GenericDbParameter("@Scope_Sequence", DbType.Int32, -1, ParameterDirection.Input, Scope_Sequence),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@SinceEntry_Id", DbType.Int32, -1, ParameterDirection.Input, SinceEntry_Id),
                    new GenericDbParameter("@HighlyAnonymousViewMode_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, HighlyAnonymousViewMode_Indicator),
                    new GenericDbParameter("@LogLevel", DbType.Int32, -1, ParameterDirection.Input, LogLevel),
                    new GenericDbParameter("@ExcludeDebug_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, ExcludeDebug_Indicator),
                    new GenericDbParameter("@ScopeSeq", DbType.String, -1, ParameterDirection.Input, ScopeSeq),
                };
            }
            public static GenericDbParameter[] Executions_GetPartialExecutionLog(
                int? Execution_Id = null,
                int? MinEntrySeq = null,
                YNIndicator? IncludeDebug_Indicator = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id),
                    new GenericDbParameter("@MinEntrySeq", DbType.Int32, -1, ParameterDirection.Input, MinEntrySeq),
                    new GenericDbParameter("@IncludeDebug_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeDebug_Indicator),
                };
            }
        }
    }
}

using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Thin forwarder to Context.Default. Value3 is sent as DbType.Binary and the other values as
    /// Int32 or DateTime, each placed into its parameter as passed, null included.
    /// </summary>
    public static void Executions_AddLogEntry(int? Execution_Id, int? Scope_Sequence, int? Value2, byte[] Value3, DateTime? Execution_Date)
        => Context.Default.Executions_AddLogEntry(Execution_Id, Scope_Sequence, Value2, Value3, Execution_Date);

    public static Task Executions_AddLogEntryAsync(int? Execution_Id, int? Scope_Sequence, int? Value2, byte[] Value3, DateTime? Execution_Date)
        => Context.Default.Executions_AddLogEntryAsync(Execution_Id, Scope_Sequence, Value2, Value3, Execution_Date);

    public static void Executions_BeginExecution(int? Execution_Id)
        => Context.Default.Executions_BeginExecution(Execution_Id);

    public static Task Executions_BeginExecutionAsync(int? Execution_Id)
        => Context.Default.Executions_BeginExecutionAsync(Execution_Id);

    public static void Executions_CancelExecution(int? Execution_Id)
        => Context.Default.Executions_CancelExecution(Execution_Id);

    public static Task Executions_CancelExecutionAsync(int? Execution_Id)
        => Context.Default.Executions_CancelExecutionAsync(Execution_Id);

    /// <summary>
    /// Status_Code goes to the procedure as a DbType.String. Its allowed values are whatever the
    /// procedure accepts, since nothing here checks them.
    /// </summary>
    public static void Executions_CompleteExecution(int? Execution_Id, string Status_Code)
        => Context.Default.Executions_CompleteExecution(Execution_Id, Status_Code);

    public static Task Executions_CompleteExecutionAsync(int? Execution_Id, string Status_Code)
        => Context.Default.Executions_CompleteExecutionAsync(Execution_Id, Status_Code);

    public static void Executions_CompleteLogScope(int? Execution_Id, int? Execution_Sequence, DateTime? Execution_Date)
        => Context.Default.Executions_CompleteLogScope(Execution_Id, Execution_Sequence, Execution_Date);

    public static Task Executions_CompleteLogScopeAsync(int? Execution_Id, int? Execution_Sequence, DateTime? Execution_Date)
        => Context.Default.Executions_CompleteLogScopeAsync(Execution_Id, Execution_Sequence, Execution_Date);

    public static int? Executions_CreateExecution(DateTime? started = null, string ExecutionMode = null, string plan = null, string ExecutionName = null, string Execution_Xml = null, int? scheduledTask_Id = null, int? feedId = null, int? connector_Id = null, int? feedReplicationId = null, int? NotifyUserId = null, string NotifyWhen = null, int? RetryCount = null, int? Execution_Id = null)
        => Context.Default.Executions_CreateExecution(started, ExecutionMode, plan, ExecutionName, Execution_Xml, scheduledTask_Id, feedId, connector_Id, feedReplicationId, NotifyUserId, NotifyWhen, RetryCount, Execution_Id);

    public static Task<int?> Executions_CreateExecutionAsync(DateTime? started = null, string ExecutionMode = null, string plan = null, string ExecutionName = null, string Execution_Xml = null, int? scheduledTask_Id = null, int? feedId = null, int? connector_Id = null, int? feedReplicationId = null, int? NotifyUserId = null, string NotifyWhen = null, int? RetryCount = null, int? Execution_Id = null)
        => Context.Default.Executions_CreateExecutionAsync(started, ExecutionMode, plan, ExecutionName, Execution_Xml, scheduledTask_Id, feedId, connector_Id, feedReplicationId, NotifyUserId, NotifyWhen, RetryCount, Execution_Id);

    public static int? Executions_CreateLogScope(int? executionId = null, byte[] Value1 = null, int? Execution_Sequence = null, DateTime? Execution_Date = null, string Value4 = null, byte[] scopeConfiguration = null, DateTime? completed = null)
        => Context.Default.Executions_CreateLogScope(executionId, Value1, Execution_Sequence, Execution_Date, Value4, scopeConfiguration, completed);

    public static Task<int?> Executions_CreateLogScopeAsync(int? executionId = null, byte[] Value1 = null, int? Execution_Sequence = null, DateTime? Execution_Date = null, string Value4 = null, byte[] scopeConfiguration = null, DateTime? completed = null)
        => Context.Default.Executions_CreateLogScopeAsync(executionId, Value1, Execution_Sequence, Execution_Date, Value4, scopeConfiguration, completed);

    public static void Executions_FailRunningExecutions()
        => Context.Default.Executions_FailRunningExecutions();

    public static Task Executions_FailRunningExecutionsAsync()
        => Context.Default.Executions_FailRunningExecutionsAsync();

    public static Tables.Executions_Extended Executions_GetExecution(int? Execution_Id)
        => Context.Default.Executions_GetExecution(Execution_Id);

    public static Task<Tables.Executions_Extended> Executions_GetExecutionAsync(int? Execution_Id)
        => Context.Default.Executions_GetExecutionAsync(Execution_Id);

    public static IList<Tables.Executions_Extended> Executions_GetExecutions(int? RemoveLogs_Count = null, int? scheduledTaskId = null, string Value2 = null, string Value3 = null, string Value4 = null, int? FeedReplication_Id = null, int? ThisFeed_Id = null, string statusCode_lisp = null, int? feedId = null, int? replicationId = null, string executionStatuses = null, int? topRows = null, int? scheduledTaskType_Id = null, string executionRunState_Code = null, string executionStatus_Code = null, string executionMode_Code = null, int? PageNumber_Indicator = null, int? eO_Count = null, string eO_ExecutionType_Code = null, int? eO_FeedReplication_Id = null, int? eO_Feed_Id = null)
        => Context.Default.Executions_GetExecutions(RemoveLogs_Count, scheduledTaskId, Value2, Value3, Value4, FeedReplication_Id, ThisFeed_Id, statusCode_lisp, feedId, replicationId, executionStatuses, topRows, scheduledTaskType_Id, executionRunState_Code, executionStatus_Code, executionMode_Code, PageNumber_Indicator, eO_Count, eO_ExecutionType_Code, eO_FeedReplication_Id, eO_Feed_Id).ToList();

    public static Task<IList<Tables.Executions_Extended>> Executions_GetExecutionsAsync(int? RemoveLogs_Count = null, int? scheduledTaskId = null, string Value2 = null, string Value3 = null, string Value4 = null, int? FeedReplication_Id = null, int? ThisFeed_Id = null, string statusCode_lisp = null, int? feedId = null, int? replicationId = null, string executionStatuses = null, int? topRows = null, int? scheduledTaskType_Id = null, string executionRunState_Code = null, string executionStatus_Code = null, string executionMode_Code = null, int? PageNumber_Indicator = null, int? eO_Count = null, string eO_ExecutionType_Code = null, int? eO_FeedReplication_Id = null, int? eO_Feed_Id = null)
        => Context.Default.Executions_GetExecutionsAsync(RemoveLogs_Count, scheduledTaskId, Value2, Value3, Value4, FeedReplication_Id, ThisFeed_Id, statusCode_lisp, feedId, replicationId, executionStatuses, topRows, scheduledTaskType_Id, executionRunState_Code, executionStatus_Code, executionMode_Code, PageNumber_Indicator, eO_Count, eO_ExecutionType_Code, eO_FeedReplication_Id, eO_Feed_Id);

    /// <summary>
    /// The dispatcher query sends no parameters, so any choice of rows is made inside the
    /// procedure.
    /// </summary>
    public static IList<Tables.Executions_Extended> Executions_GetExecutionsForDispatcher()
        => Context.Default.Executions_GetExecutionsForDispatcher().ToList();

    public static Task<IList<Tables.Executions_Extended>> Executions_GetExecutionsForDispatcherAsync()
        => Context.Default.Executions_GetExecutionsForDispatcherAsync();

    /// <summary>
    /// executionId is the only argument without a default, so callers must always pass it, even if
    /// the value is null. The two YNIndicator arguments are sent as fixed-length ANSI strings.
    /// </summary>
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
        public void Executions_CancelExecution(int? Execution_Id)
        {
            this.ExecuteNonQuery("Executions_CancelExecution", ArgFactory.Executions_CancelExecution(Execution_Id));
        }
        public Task Executions_CancelExecutionAsync(int? Execution_Id)
        {
            return this.ExecuteNonQueryAsync("Executions_CancelExecution", ArgFactory.Executions_CancelExecution(Execution_Id));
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
        /// <summary>
        /// Same positional mapping as the static wrapper, so the argument order here must match
        /// ArgFactory.Executions_CreateExecution one for one.
        /// </summary>
        public int? Executions_CreateExecution(DateTime? started = null, string ExecutionMode = null, string plan = null, string ExecutionName = null, string Execution_Xml = null, int? scheduledTask_Id = null, int? feedId = null, int? connector_Id = null, int? feedReplicationId = null, int? NotifyUserId = null, string NotifyWhen = null, int? RetryCount = null, int? Execution_Id = null)
        {
            // 12 is the zero-based position of @Execution_Id, the last of the thirteen parameters
            // and the only InputOutput one. Inserting or moving a parameter in
            // ArgFactory.Executions_CreateExecution means changing this number in both the sync
            // and async calls.
            return this.ExecuteScalar<int?>("Executions_CreateExecution", ArgFactory.Executions_CreateExecution(started, ExecutionMode, plan, ExecutionName, Execution_Xml, scheduledTask_Id, feedId, connector_Id, feedReplicationId, NotifyUserId, NotifyWhen, RetryCount, Execution_Id), 12);
        }
        public Task<int?> Executions_CreateExecutionAsync(DateTime? started = null, string ExecutionMode = null, string plan = null, string ExecutionName = null, string Execution_Xml = null, int? scheduledTask_Id = null, int? feedId = null, int? connector_Id = null, int? feedReplicationId = null, int? NotifyUserId = null, string NotifyWhen = null, int? RetryCount = null, int? Execution_Id = null)
        {
            // This index must stay equal to the one in the sync call above. Both depend on
            // @Execution_Id staying at position 12.
            return this.ExecuteScalarAsync<int?>("Executions_CreateExecution", ArgFactory.Executions_CreateExecution(started, ExecutionMode, plan, ExecutionName, Execution_Xml, scheduledTask_Id, feedId, connector_Id, feedReplicationId, NotifyUserId, NotifyWhen, RetryCount, Execution_Id), 12);
        }
        public int? Executions_CreateLogScope(int? executionId = null, byte[] Value1 = null, int? Execution_Sequence = null, DateTime? Execution_Date = null, string Value4 = null, byte[] scopeConfiguration = null, DateTime? completed = null)
        {
            // 0 is the position of @Execution_Id, the first parameter and the only InputOutput one
            // in ArgFactory.Executions_CreateLogScope. It must stay first, or this index and the
            // one in the async call must change with it.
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
        /// <summary>
        /// No parameters are sent, so this call is never narrowed to one execution from this side.
        /// Its reach is decided inside the procedure.
        /// </summary>
        public void Executions_FailRunningExecutions()
        {
            this.ExecuteNonQuery("Executions_FailRunningExecutions", ArgFactory.Executions_FailRunningExecutions());
        }
        public Task Executions_FailRunningExecutionsAsync()
        {
            return this.ExecuteNonQueryAsync("Executions_FailRunningExecutions", ArgFactory.Executions_FailRunningExecutions());
        }
        public Tables.Executions_Extended Executions_GetExecution(int? Execution_Id)
        {
            return this.ExecuteRow<Tables.Executions_Extended>("Executions_GetExecution", ArgFactory.Executions_GetExecution(Execution_Id));
        }
        public Task<Tables.Executions_Extended> Executions_GetExecutionAsync(int? Execution_Id)
        {
            return this.ExecuteRowAsync<Tables.Executions_Extended>("Executions_GetExecution", ArgFactory.Executions_GetExecution(Execution_Id));
        }
        /// <summary>
        /// Returns ScopedExecutionLogs rows (one per log scope), not the ScopedExecutionLogEntries
        /// rows returned by the log-entry queries.
        /// </summary>
        public IEnumerable<Tables.ScopedExecutionLogs> Executions_GetExecutionLogScopes(int? Execution_Id)
        {
            return this.EnumerateTable<Tables.ScopedExecutionLogs>("Executions_GetExecutionLogScopes", ArgFactory.Executions_GetExecutionLogScopes(Execution_Id));
        }
        public Task<IList<Tables.ScopedExecutionLogs>> Executions_GetExecutionLogScopesAsync(int? Execution_Id)
        {
            return this.ExecuteTableAsync<Tables.ScopedExecutionLogs>("Executions_GetExecutionLogScopes", ArgFactory.Executions_GetExecutionLogScopes(Execution_Id));
        }
        /// <summary>
        /// The 21 arguments are passed on in the same order they are declared. The factory's
        /// parameter list must match this order exactly.
        /// </summary>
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
        /// <summary>
        /// The rows are the same ScopedExecutionLogEntries type as in
        /// Executions_GetPartialExecutionLog. Only the filters differ.
        /// </summary>
        public IEnumerable<Tables.ScopedExecutionLogEntries> Executions_GetLogEntries(int? executionId, int? Scope_Sequence = null, int? feedId = null, int? sinceEntryId = null, YNIndicator? highlyAnonymousViewMode = null, int? logLevel = null, YNIndicator? excludeDebug = null, string scopeSeq = null)
        {
            return this.EnumerateTable<Tables.ScopedExecutionLogEntries>("Executions_GetLogEntries", ArgFactory.Executions_GetLogEntries(executionId, Scope_Sequence, feedId, sinceEntryId, highlyAnonymousViewMode, logLevel, excludeDebug, scopeSeq));
        }
        public Task<IList<Tables.ScopedExecutionLogEntries>> Executions_GetLogEntriesAsync(int? executionId, int? Scope_Sequence = null, int? feedId = null, int? sinceEntryId = null, YNIndicator? highlyAnonymousViewMode = null, int? logLevel = null, YNIndicator? excludeDebug = null, string scopeSeq = null)
        {
            return this.ExecuteTableAsync<Tables.ScopedExecutionLogEntries>("Executions_GetLogEntries", ArgFactory.Executions_GetLogEntries(executionId, Scope_Sequence, feedId, sinceEntryId, highlyAnonymousViewMode, logLevel, excludeDebug, scopeSeq));
        }
        /// <summary>
        /// includeDebug has the opposite sense to excludeDebug in Executions_GetLogEntries.
        /// Switching a caller between the two means inverting the indicator.
        /// </summary>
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
            /// <summary>
            /// The order and types here define what the procedure receives. Value3 is binary and is
            /// passed as given, so a null array is sent as a null parameter value.
            /// </summary>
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
            public static GenericDbParameter[] Executions_CancelExecution(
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
            /// <summary>
            /// These parameter names differ from the public method's names on purpose. Only the
            /// position of each argument links the two lists.
            /// </summary>
            public static GenericDbParameter[] Executions_CreateExecution(
                DateTime? Start_Date = null,
                string ExecutionMode_Code = null,
                string ExecutionRunState_Code = null,
                string Execution_Description = null,
                string Execution_Configuration = null,
                int? ScheduledTask_Id = null,
                int? Feed_Id = null,
                int? Connector_Id = null,
                int? FeedReplication_Id = null,
                int? NotifyUser_Id = null,
                string Notify_Code = null,
                int? Retry_Count = null,
                int? Execution_Id = null)
            {
                // @Execution_Id sits last and is InputOutput, so the caller's value (null by
                // default) goes in and the procedure can write back into it. Its index, 12, is
                // hard-coded in both Context callers.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Start_Date", DbType.DateTime, -1, ParameterDirection.Input, Start_Date),
                    new GenericDbParameter("@ExecutionMode_Code", DbType.String, -1, ParameterDirection.Input, ExecutionMode_Code),
                    new GenericDbParameter("@ExecutionRunState_Code", DbType.String, -1, ParameterDirection.Input, ExecutionRunState_Code),
                    new GenericDbParameter("@Execution_Description", DbType.String, -1, ParameterDirection.Input, Execution_Description),
                    new GenericDbParameter("@Execution_Configuration", DbType.String, -1, ParameterDirection.Input, Execution_Configuration),
                    new GenericDbParameter("@ScheduledTask_Id", DbType.Int32, -1, ParameterDirection.Input, ScheduledTask_Id),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                    new GenericDbParameter("@FeedReplication_Id", DbType.Int32, -1, ParameterDirection.Input, FeedReplication_Id),
                    new GenericDbParameter("@NotifyUser_Id", DbType.Int32, -1, ParameterDirection.Input, NotifyUser_Id),
                    new GenericDbParameter("@Notify_Code", DbType.String, -1, ParameterDirection.Input, Notify_Code),
                    new GenericDbParameter("@Retry_Count", DbType.Int32, -1, ParameterDirection.Input, Retry_Count),
                    new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Execution_Id),
                };
            }
            /// <summary>
            /// Value1 and Scope_Configuration are both binary. Value4 is the only string.
            /// </summary>
            public static GenericDbParameter[] Executions_CreateLogScope(
                int? Execution_Id = null,
                byte[] Value1 = null,
                int? Execution_Sequence = null,
                DateTime? Execution_Date = null,
                string Value4 = null,
                byte[] Scope_Configuration = null,
                DateTime? Completed = null)
            {
                // @Execution_Id is first here and is InputOutput. Both Context callers pass index
                // 0, so it must remain the first entry.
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
            /// <summary>
            /// The shared empty array is safe to reuse because a parameterless call has nothing to
            /// fill in.
            /// </summary>
            public static GenericDbParameter[] Executions_FailRunningExecutions()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Executions_GetExecution(
                int? Execution_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Execution_Id", DbType.Int32, -1, ParameterDirection.Input, Execution_Id),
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
            /// <summary>
            /// Position matters more than name here. The Context methods pass 21 values in this
            /// exact order, so a new parameter must be added at the same point in every list.
            /// </summary>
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
                // The string filters such as StatusCode_lisp and ExecutionStatuses are sent as
                // single DbType.String values. Any parsing of their contents happens in the
                // procedure.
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
            /// <summary>
            /// Only Execution_Id has no default, which matches the public overloads that require
            /// executionId.
            /// </summary>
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
                // Both YNIndicator values are declared as DbType.AnsiStringFixedLength rather than
                // an integer type. The procedure's matching parameters must accept a fixed-length
                // character value.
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
                // IncludeDebug_Indicator uses the same fixed-length ANSI type as the indicators in
                // Executions_GetLogEntries, but its sense is inclusion rather than exclusion.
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

using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Writes one log row through the LogMessages_AddMessage procedure on Context.Default. Level,
    /// feed and connector are nullable and are passed on unchanged. The details go as a byte array,
    /// not as text.
    /// </summary>
    public static void LogMessages_AddMessage(string Message, string Category, int? Message_Level, byte[] Details_Bytes, int? Feed_Id, int? Connector_Id)
        => Context.Default.LogMessages_AddMessage(Message, Category, Message_Level, Details_Bytes, Feed_Id, Connector_Id);

    /// <summary>
    /// Async form of LogMessages_AddMessage. It builds exactly the same parameter set as the sync
    /// call.
    /// </summary>
    public static Task LogMessages_AddMessageAsync(string Message, string Category, int? Message_Level, byte[] Details_Bytes, int? Feed_Id, int? Connector_Id)
        => Context.Default.LogMessages_AddMessageAsync(Message, Category, Message_Level, Details_Bytes, Feed_Id, Connector_Id);

    /// <summary>
    /// Both filters default to null, so a call with no arguments still sends two parameters, each
    /// with a null value. The procedure, not this code, decides which rows match.
    /// </summary>
    public static void LogMessages_DeleteMessages(int? LogMessage_Id = null, string Category_Name = null)
        => Context.Default.LogMessages_DeleteMessages(LogMessage_Id, Category_Name);

    public static Task LogMessages_DeleteMessagesAsync(int? LogMessage_Id = null, string Category_Name = null)
        => Context.Default.LogMessages_DeleteMessagesAsync(LogMessage_Id, Category_Name);

    /// <summary>
    /// ToList copies the rows into a list, so the sync result is an IList like the async form's.
    /// </summary>
    public static IList<Tables.LogMessages> LogMessages_GetCategories()
        => Context.Default.LogMessages_GetCategories().ToList();

    public static Task<IList<Tables.LogMessages>> LogMessages_GetCategoriesAsync()
        => Context.Default.LogMessages_GetCategoriesAsync();

    public static IList<Tables.LogMessages> LogMessages_GetConnectorMessages(int? MAX_MSG_PER_CONNECTOR, DateTime? MinLogged_Date)
        => Context.Default.LogMessages_GetConnectorMessages(MAX_MSG_PER_CONNECTOR, MinLogged_Date).ToList();

    public static Task<IList<Tables.LogMessages>> LogMessages_GetConnectorMessagesAsync(int? MAX_MSG_PER_CONNECTOR, DateTime? MinLogged_Date)
        => Context.Default.LogMessages_GetConnectorMessagesAsync(MAX_MSG_PER_CONNECTOR, MinLogged_Date);

    public static Tables.LogMessages LogMessages_GetMessage(int? Message_Id)
        => Context.Default.LogMessages_GetMessage(Message_Id);

    public static Task<Tables.LogMessages> LogMessages_GetMessageAsync(int? Message_Id)
        => Context.Default.LogMessages_GetMessageAsync(Message_Id);

    public static IList<Tables.LogMessages_Extended> LogMessages_GetMessages(int? Count = null, YNIndicator? Yes = null, string ErrorType = null, int? MinimumSeverity = null, int? feedId = null, int? connectorId = null, int? top = null, int? eO_Count = null, YNIndicator? eO_ErrorsOnly = null, string eO_ErrorType = null, int? eO_Level = null, string LimitToCategory = null, int? FeedId_Id = null)
        => Context.Default.LogMessages_GetMessages(Count, Yes, ErrorType, MinimumSeverity, feedId, connectorId, top, eO_Count, eO_ErrorsOnly, eO_ErrorType, eO_Level, LimitToCategory, FeedId_Id).ToList();

    public static Task<IList<Tables.LogMessages_Extended>> LogMessages_GetMessagesAsync(int? Count = null, YNIndicator? Yes = null, string ErrorType = null, int? MinimumSeverity = null, int? feedId = null, int? connectorId = null, int? top = null, int? eO_Count = null, YNIndicator? eO_ErrorsOnly = null, string eO_ErrorType = null, int? eO_Level = null, string LimitToCategory = null, int? FeedId_Id = null)
        => Context.Default.LogMessages_GetMessagesAsync(Count, Yes, ErrorType, MinimumSeverity, feedId, connectorId, top, eO_Count, eO_ErrorsOnly, eO_ErrorType, eO_Level, LimitToCategory, FeedId_Id);

    partial class Context
    {
        /// <summary>
        /// Each Context method pairs a procedure name string with the ArgFactory builder of the
        /// same name. Keep the two in step when either changes.
        /// </summary>
        public void LogMessages_AddMessage(string Message, string Category, int? Message_Level, byte[] Details_Bytes, int? Feed_Id, int? Connector_Id)
        {
            this.ExecuteNonQuery("LogMessages_AddMessage", ArgFactory.LogMessages_AddMessage(Message, Category, Message_Level, Details_Bytes, Feed_Id, Connector_Id));
        }
        public Task LogMessages_AddMessageAsync(string Message, string Category, int? Message_Level, byte[] Details_Bytes, int? Feed_Id, int? Connector_Id)
        {
            return this.ExecuteNonQueryAsync("LogMessages_AddMessage", ArgFactory.LogMessages_AddMessage(Message, Category, Message_Level, Details_Bytes, Feed_Id, Connector_Id));
        }
        public void LogMessages_DeleteMessages(int? LogMessage_Id = null, string Category_Name = null)
        {
            this.ExecuteNonQuery("LogMessages_DeleteMessages", ArgFactory.LogMessages_DeleteMessages(LogMessage_Id, Category_Name));
        }
        public Task LogMessages_DeleteMessagesAsync(int? LogMessage_Id = null, string Category_Name = null)
        {
            return this.ExecuteNonQueryAsync("LogMessages_DeleteMessages", ArgFactory.LogMessages_DeleteMessages(LogMessage_Id, Category_Name));
        }
        public IEnumerable<Tables.LogMessages> LogMessages_GetCategories()
        {
            return this.EnumerateTable<Tables.LogMessages>("LogMessages_GetCategories", ArgFactory.LogMessages_GetCategories());
        }
        public Task<IList<Tables.LogMessages>> LogMessages_GetCategoriesAsync()
        {
            return this.ExecuteTableAsync<Tables.LogMessages>("LogMessages_GetCategories", ArgFactory.LogMessages_GetCategories());
        }
        public IEnumerable<Tables.LogMessages> LogMessages_GetConnectorMessages(int? MAX_MSG_PER_CONNECTOR, DateTime? MinLogged_Date)
        {
            return this.EnumerateTable<Tables.LogMessages>("LogMessages_GetConnectorMessages", ArgFactory.LogMessages_GetConnectorMessages(MAX_MSG_PER_CONNECTOR, MinLogged_Date));
        }
        public Task<IList<Tables.LogMessages>> LogMessages_GetConnectorMessagesAsync(int? MAX_MSG_PER_CONNECTOR, DateTime? MinLogged_Date)
        {
            return this.ExecuteTableAsync<Tables.LogMessages>("LogMessages_GetConnectorMessages", ArgFactory.LogMessages_GetConnectorMessages(MAX_MSG_PER_CONNECTOR, MinLogged_Date));
        }
        public Tables.LogMessages LogMessages_GetMessage(int? Message_Id)
        {
            return this.ExecuteRow<Tables.LogMessages>("LogMessages_GetMessage", ArgFactory.LogMessages_GetMessage(Message_Id));
        }
        public Task<Tables.LogMessages> LogMessages_GetMessageAsync(int? Message_Id)
        {
            return this.ExecuteRowAsync<Tables.LogMessages>("LogMessages_GetMessage", ArgFactory.LogMessages_GetMessage(Message_Id));
        }
        /// <summary>
        /// Arguments map to the builder by position, not by name. feedId, connectorId, top and the
        /// eO_ values land in Feed_Id, Connector_Id, Top and the EO_ parameters. Reordering one
        /// list without the other sends values to the wrong parameters, and it still compiles
        /// wherever the types agree.
        /// </summary>
        public IEnumerable<Tables.LogMessages_Extended> LogMessages_GetMessages(int? Count = null, YNIndicator? Yes = null, string ErrorType = null, int? MinimumSeverity = null, int? feedId = null, int? connectorId = null, int? top = null, int? eO_Count = null, YNIndicator? eO_ErrorsOnly = null, string eO_ErrorType = null, int? eO_Level = null, string LimitToCategory = null, int? FeedId_Id = null)
        {
            return this.EnumerateTable<Tables.LogMessages_Extended>("LogMessages_GetMessages", ArgFactory.LogMessages_GetMessages(Count, Yes, ErrorType, MinimumSeverity, feedId, connectorId, top, eO_Count, eO_ErrorsOnly, eO_ErrorType, eO_Level, LimitToCategory, FeedId_Id));
        }
        public Task<IList<Tables.LogMessages_Extended>> LogMessages_GetMessagesAsync(int? Count = null, YNIndicator? Yes = null, string ErrorType = null, int? MinimumSeverity = null, int? feedId = null, int? connectorId = null, int? top = null, int? eO_Count = null, YNIndicator? eO_ErrorsOnly = null, string eO_ErrorType = null, int? eO_Level = null, string LimitToCategory = null, int? FeedId_Id = null)
        {
            return this.ExecuteTableAsync<Tables.LogMessages_Extended>("LogMessages_GetMessages", ArgFactory.LogMessages_GetMessages(Count, Yes, ErrorType, MinimumSeverity, feedId, connectorId, top, eO_Count, eO_ErrorsOnly, eO_ErrorType, eO_Level, LimitToCategory, FeedId_Id));
        }
        /// <summary>
        /// Runs LogMessages_PurgeOldMessages with the count to keep. The nullable count is
        /// forwarded with no range check, so zero, negative or null values reach the procedure as
        /// given.
        /// </summary>
        public void LogMessages_PurgeOldMessages(int? KeepLogMessage_Count)
        {
            this.ExecuteNonQuery("LogMessages_PurgeOldMessages", ArgFactory.LogMessages_PurgeOldMessages(KeepLogMessage_Count));
        }
        public Task LogMessages_PurgeOldMessagesAsync(int? KeepLogMessage_Count)
        {
            return this.ExecuteNonQueryAsync("LogMessages_PurgeOldMessages", ArgFactory.LogMessages_PurgeOldMessages(KeepLogMessage_Count));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Parameter names carry the @ prefix and must match the procedure's declared names.
            /// Every entry here is Input, and each one passes -1 as its size.
            /// </summary>
            public static GenericDbParameter[] LogMessages_AddMessage(
                string Message,
                string Category,
                int? Message_Level,
                byte[] Details_Bytes,
                int? Feed_Id,
                int? Connector_Id)
            {
                // A new array is built on every call, so two executions never share parameter
                // objects.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Message", DbType.String, -1, ParameterDirection.Input, Message),
                    new GenericDbParameter("@Category", DbType.String, -1, ParameterDirection.Input, Category),
                    new GenericDbParameter("@Message_Level", DbType.Int32, -1, ParameterDirection.Input, Message_Level),
                    new GenericDbParameter("@Details_Bytes", DbType.Binary, -1, ParameterDirection.Input, Details_Bytes),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                };
            }
            /// <summary>
            /// Both entries are always present, even when the caller leaves them null.
            /// </summary>
            public static GenericDbParameter[] LogMessages_DeleteMessages(
                int? LogMessage_Id = null,
                string Category_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@LogMessage_Id", DbType.Int32, -1, ParameterDirection.Input, LogMessage_Id),
                    new GenericDbParameter("@Category_Name", DbType.String, -1, ParameterDirection.Input, Category_Name),
                };
            }
            public static GenericDbParameter[] LogMessages_GetCategories()
            {
                // The procedure takes no arguments. Array.Empty returns one cached empty array, so
                // nothing is allocated per call.
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] LogMessages_GetConnectorMessages(
                int? MAX_MSG_PER_CONNECTOR,
                DateTime? MinLogged_Date)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@MAX_MSG_PER_CONNECTOR", DbType.Int32, -1, ParameterDirection.Input, MAX_MSG_PER_CONNECTOR),
                    new GenericDbParameter("@MinLogged_Date", DbType.DateTime, -1, ParameterDirection.Input, MinLogged_Date),
                };
            }
            public static GenericDbParameter[] LogMessages_GetMessage(
                int? Message_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Message_Id", DbType.Int32, -1, ParameterDirection.Input, Message_Id),
                };
            }
            public static GenericDbParameter[] LogMessages_GetMessages(
                int? Count = null,
                YNIndicator? Yes = null,
                string ErrorType = null,
                int? MinimumSeverity = null,
                int? Feed_Id = null,
                int? Connector_Id = null,
                int? Top = null,
                int? EO_Count = null,
                YNIndicator? EO_ErrorsOnly = null,
                string EO_ErrorType = null,
                int? EO_Level = null,
                string LimitToCategory = null,
                int? FeedId_Id = null)
            {
                // The two YNIndicator filters, @Yes and @EO_ErrorsOnly, go as
                // DbType.AnsiStringFixedLength rather than as a numeric type. Every entry is
                // included on each call, so omitted filters arrive with null values.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Count", DbType.Int32, -1, ParameterDirection.Input, Count),
                    new GenericDbParameter("@Yes", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Yes),
                    new GenericDbParameter("@ErrorType", DbType.String, -1, ParameterDirection.Input, ErrorType),
                    new GenericDbParameter("@MinimumSeverity", DbType.Int32, -1, ParameterDirection.Input, MinimumSeverity),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                    new GenericDbParameter("@Top", DbType.Int32, -1, ParameterDirection.Input, Top),
                    new GenericDbParameter("@EO_Count", DbType.Int32, -1, ParameterDirection.Input, EO_Count),
                    new GenericDbParameter("@EO_ErrorsOnly", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, EO_ErrorsOnly),
                    new GenericDbParameter("@EO_ErrorType", DbType.String, -1, ParameterDirection.Input, EO_ErrorType),
                    new GenericDbParameter("@EO_Level", DbType.Int32, -1, ParameterDirection.Input, EO_Level),
                    new GenericDbParameter("@LimitToCategory", DbType.String, -1, ParameterDirection.Input, LimitToCategory),
                    new GenericDbParameter("@FeedId_Id", DbType.Int32, -1, ParameterDirection.Input, FeedId_Id),
                };
            }
            public static GenericDbParameter[] LogMessages_PurgeOldMessages(
                int? KeepLogMessage_Count)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@KeepLogMessage_Count", DbType.Int32, -1, ParameterDirection.Input, KeepLogMessage_Count),
                };
            }
        }
    }
}

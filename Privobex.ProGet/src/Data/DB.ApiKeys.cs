using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Static entry points that forward to Context.Default. A null ApiKey_Id creates a key and an
    /// existing id updates it. The id travels as an InputOutput parameter so the procedure can hand
    /// back the key's id.
    /// </summary>
    public static int? ApiKeys_CreateOrUpdateApiKey<TApiKeyTaskEntry>(string ApiKey_Text, string ApiKey_Description, string ApiKey_Configuration, string ApiKey_Name, IEnumerable<TApiKeyTaskEntry> ApiKeyTasks_Table, DateTime? Expiration_Date, byte[] ApiKey_Bytes, YNIndicator? Disabled_Indicator, int? ApiKey_Id = null) where TApiKeyTaskEntry : TableTypes.IApiKeyTaskEntry
        => Context.Default.ApiKeys_CreateOrUpdateApiKey(ApiKey_Text, ApiKey_Description, ApiKey_Configuration, ApiKey_Name, ApiKeyTasks_Table, Expiration_Date, ApiKey_Bytes, Disabled_Indicator, ApiKey_Id);

    /// <summary>
    /// Async twin of the create-or-update call, with the same id rules.
    /// </summary>
    public static Task<int?> ApiKeys_CreateOrUpdateApiKeyAsync<TApiKeyTaskEntry>(string ApiKey_Text, string ApiKey_Description, string ApiKey_Configuration, string ApiKey_Name, IEnumerable<TApiKeyTaskEntry> ApiKeyTasks_Table, DateTime? Expiration_Date, byte[] ApiKey_Bytes, YNIndicator? Disabled_Indicator, int? ApiKey_Id = null) where TApiKeyTaskEntry : TableTypes.IApiKeyTaskEntry
        => Context.Default.ApiKeys_CreateOrUpdateApiKeyAsync(ApiKey_Text, ApiKey_Description, ApiKey_Configuration, ApiKey_Name, ApiKeyTasks_Table, Expiration_Date, ApiKey_Bytes, Disabled_Indicator, ApiKey_Id);

    public static Outputs.ApiKeys_GetApiKeys ApiKeys_GetApiKeys()
        => Context.Default.ApiKeys_GetApiKeys();

    public static Task<Outputs.ApiKeys_GetApiKeys> ApiKeys_GetApiKeysAsync()
        => Context.Default.ApiKeys_GetApiKeysAsync();

    public static void ApiKeys_DeleteApiKey(int? ApiKey_Id)
        => Context.Default.ApiKeys_DeleteApiKey(ApiKey_Id);

    public static Task ApiKeys_DeleteApiKeyAsync(int? ApiKey_Id)
        => Context.Default.ApiKeys_DeleteApiKeyAsync(ApiKey_Id);

    /// <summary>
    /// Fetches one log entry by its own id, not by API key id.
    /// </summary>
    public static Tables.ApiKeyAccessLogs25 ApiKeys_GetAccessLog(int? ApiKeyAccessLog25_Id)
        => Context.Default.ApiKeys_GetAccessLog(ApiKeyAccessLog25_Id);

    public static Task<Tables.ApiKeyAccessLogs25> ApiKeys_GetAccessLogAsync(int? ApiKeyAccessLog25_Id)
        => Context.Default.ApiKeys_GetAccessLogAsync(ApiKeyAccessLog25_Id);

    /// <summary>
    /// Log_Count goes straight to the procedure. ToList copies the rows into a list before
    /// returning.
    /// </summary>
    public static IList<Tables.ApiKeyAccessLogs25> ApiKeys_GetAccessLogs(int? ApiKey_Id, int? Log_Count)
        => Context.Default.ApiKeys_GetAccessLogs(ApiKey_Id, Log_Count).ToList();

    public static Task<IList<Tables.ApiKeyAccessLogs25>> ApiKeys_GetAccessLogsAsync(int? ApiKey_Id, int? Log_Count)
        => Context.Default.ApiKeys_GetAccessLogsAsync(ApiKey_Id, Log_Count);

    public static Tables.ApiKeys ApiKeys_GetApiKey(int? ApiKey_Id)
        => Context.Default.ApiKeys_GetApiKey(ApiKey_Id);

    public static Task<Tables.ApiKeys> ApiKeys_GetApiKeyAsync(int? ApiKey_Id)
        => Context.Default.ApiKeys_GetApiKeyAsync(ApiKey_Id);

    /// <summary>
    /// Either the key text or its bytes may be given; both default to null and are sent as null
    /// parameters.
    /// </summary>
    public static Tables.ApiKeys ApiKeys_GetApiKeyByKey(string ApiKey_Text = null, byte[] ApiKey_Bytes = null)
        => Context.Default.ApiKeys_GetApiKeyByKey(ApiKey_Text, ApiKey_Bytes);

    public static Task<Tables.ApiKeys> ApiKeys_GetApiKeyByKeyAsync(string ApiKey_Text = null, byte[] ApiKey_Bytes = null)
        => Context.Default.ApiKeys_GetApiKeyByKeyAsync(ApiKey_Text, ApiKey_Bytes);

    public static IList<Tables.ApiKeyTasks> ApiKeys_GetApiKeyTasks(int? ApiKey_Id)
        => Context.Default.ApiKeys_GetApiKeyTasks(ApiKey_Id).ToList();

    public static Task<IList<Tables.ApiKeyTasks>> ApiKeys_GetApiKeyTasksAsync(int? ApiKey_Id)
        => Context.Default.ApiKeys_GetApiKeyTasksAsync(ApiKey_Id);

    /// <summary>
    /// Argument order must match ArgFactory.ApiKeys_LogRequest, which is positional; its parameter
    /// names differ from these.
    /// </summary>
    public static void ApiKeys_LogRequest(int? apiKeyId = null, DateTime? requestDate = null, string requestUrl = null, string requestMethod = null, string requestIPAddress = null, string requestUserAgent = null, int? responseStatusCode = null)
        => Context.Default.ApiKeys_LogRequest(apiKeyId, requestDate, requestUrl, requestMethod, requestIPAddress, requestUserAgent, responseStatusCode);

    public static Task ApiKeys_LogRequestAsync(int? apiKeyId = null, DateTime? requestDate = null, string requestUrl = null, string requestMethod = null, string requestIPAddress = null, string requestUserAgent = null, int? responseStatusCode = null)
        => Context.Default.ApiKeys_LogRequestAsync(apiKeyId, requestDate, requestUrl, requestMethod, requestIPAddress, requestUserAgent, responseStatusCode);

    /// <summary>
    /// Text and hash are written in one call so they stay paired.
    /// </summary>
    public static void ApiKeys_UpdateApiKeyText(int? ApiKey_Id, string ApiKey_Key, byte[] Key_Hash)
        => Context.Default.ApiKeys_UpdateApiKeyText(ApiKey_Id, ApiKey_Key, Key_Hash);

    public static Task ApiKeys_UpdateApiKeyTextAsync(int? ApiKey_Id, string ApiKey_Key, byte[] Key_Hash)
        => Context.Default.ApiKeys_UpdateApiKeyTextAsync(ApiKey_Id, ApiKey_Key, Key_Hash);

    partial class Context
    {
        /// <summary>
        /// Each procedure name string must match the database procedure exactly; nothing checks it
        /// at compile time.
        /// </summary>
        public Task<IList<Tables.ApiKeyTasks>> ApiKeys_GetApiKeyTasksAsync(int? ApiKey_Id)
        {
            return this.ExecuteTableAsync<Tables.ApiKeyTasks>("ApiKeys_GetApiKeyTasks", ArgFactory.ApiKeys_GetApiKeyTasks(ApiKey_Id));
        }
        public void ApiKeys_LogRequest(int? apiKeyId = null, DateTime? requestDate = null, string requestUrl = null, string requestMethod = null, string requestIPAddress = null, string requestUserAgent = null, int? responseStatusCode = null)
        {
            this.ExecuteNonQuery("ApiKeys_LogRequest", ArgFactory.ApiKeys_LogRequest(apiKeyId, requestDate, requestUrl, requestMethod, requestIPAddress, requestUserAgent, responseStatusCode));
        }
        public Task ApiKeys_LogRequestAsync(int? apiKeyId = null, DateTime? requestDate = null, string requestUrl = null, string requestMethod = null, string requestIPAddress = null, string requestUserAgent = null, int? responseStatusCode = null)
        {
            return this.ExecuteNonQueryAsync("ApiKeys_LogRequest", ArgFactory.ApiKeys_LogRequest(apiKeyId, requestDate, requestUrl, requestMethod, requestIPAddress, requestUserAgent, responseStatusCode));
        }
        /// <summary>
        /// The argument is how many access log entries to keep.
        /// </summary>
        public void ApiKeys_PurgeAccessLogs(int? KeepApiAccessLog_Count)
        {
            this.ExecuteNonQuery("ApiKeys_PurgeAccessLogs", ArgFactory.ApiKeys_PurgeAccessLogs(KeepApiAccessLog_Count));
        }
        public Task ApiKeys_PurgeAccessLogsAsync(int? KeepApiAccessLog_Count)
        {
            return this.ExecuteNonQueryAsync("ApiKeys_PurgeAccessLogs", ArgFactory.ApiKeys_PurgeAccessLogs(KeepApiAccessLog_Count));
        }
        public void ApiKeys_UpdateApiKeyText(int? ApiKey_Id, string ApiKey_Key, byte[] Key_Hash)
        {
            this.ExecuteNonQuery("ApiKeys_UpdateApiKeyText", ArgFactory.ApiKeys_UpdateApiKeyText(ApiKey_Id, ApiKey_Key, Key_Hash));
        }
        public Task ApiKeys_UpdateApiKeyTextAsync(int? ApiKey_Id, string ApiKey_Key, byte[] Key_Hash)
        {
            return this.ExecuteNonQueryAsync("ApiKeys_UpdateApiKeyText", ArgFactory.ApiKeys_UpdateApiKeyText(ApiKey_Id, ApiKey_Key, Key_Hash));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// The names in the string literals are the procedure's parameter names, and renaming
            /// one breaks the call. The task table uses its own constructor and takes a non-generic
            /// IEnumerable, so any IApiKeyTaskEntry collection fits. The disabled flag is sent as a
            /// fixed-length ANSI string.
            /// </summary>
            public static GenericDbParameter[] ApiKeys_CreateOrUpdateApiKey(
                string ApiKey_Text,
                string ApiKey_Description,
                string ApiKey_Configuration,
                string ApiKey_Name,
                System.Collections.IEnumerable ApiKeyTasks_Table,
                DateTime? Expiration_Date,
                byte[] ApiKey_Bytes,
                YNIndicator? Disabled_Indicator,
                int? ApiKey_Id = null)
            {
                // ApiKey_Id is InputOutput: it is sent as given and read back after execution.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ApiKey_Text", DbType.String, -1, ParameterDirection.Input, ApiKey_Text),
                    new GenericDbParameter("@ApiKey_Description", DbType.String, -1, ParameterDirection.Input, ApiKey_Description),
                    new GenericDbParameter("@ApiKey_Configuration", DbType.String, -1, ParameterDirection.Input, ApiKey_Configuration),
                    new GenericDbParameter("@ApiKey_Name", DbType.String, -1, ParameterDirection.Input, ApiKey_Name),
                    new GenericDbParameter("@ApiKeyTasks_Table", ApiKeyTasks_Table),
                    new GenericDbParameter("@Expiration_Date", DbType.DateTime, -1, ParameterDirection.Input, Expiration_Date),
                    new GenericDbParameter("@ApiKey_Bytes", DbType.Binary, -1, ParameterDirection.Input, ApiKey_Bytes),
                    new GenericDbParameter("@Disabled_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Disabled_Indicator),
                    new GenericDbParameter("@ApiKey_Id", DbType.Int32, -1, ParameterDirection.InputOutput, ApiKey_Id),
                };
            }
            public static GenericDbParameter[] ApiKeys_DeleteApiKey(
                int? ApiKey_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ApiKey_Id", DbType.Int32, -1, ParameterDirection.Input, ApiKey_Id),
                };
            }
            public static GenericDbParameter[] ApiKeys_GetAccessLog(
                int? ApiKeyAccessLog25_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ApiKeyAccessLog25_Id", DbType.Int32, -1, ParameterDirection.Input, ApiKeyAccessLog25_Id),
                };
            }
            public static GenericDbParameter[] ApiKeys_GetAccessLogs(
                int? ApiKey_Id,
                int? Log_Count)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ApiKey_Id", DbType.Int32, -1, ParameterDirection.Input, ApiKey_Id),
                    new GenericDbParameter("@Log_Count", DbType.Int32, -1, ParameterDirection.Input, Log_Count),
                };
            }
            public static GenericDbParameter[] ApiKeys_GetApiKey(
                int? ApiKey_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ApiKey_Id", DbType.Int32, -1, ParameterDirection.Input, ApiKey_Id),
                };
            }
            /// <summary>
            /// Both lookups are optional parameters, so a caller may pass either one alone.
            /// </summary>
            public static GenericDbParameter[] ApiKeys_GetApiKeyByKey(
                string ApiKey_Text = null,
                byte[] ApiKey_Bytes = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ApiKey_Text", DbType.String, -1, ParameterDirection.Input, ApiKey_Text),
                    new GenericDbParameter("@ApiKey_Bytes", DbType.Binary, -1, ParameterDirection.Input, ApiKey_Bytes),
                };
            }
            public static GenericDbParameter[] ApiKeys_GetApiKeyTasks(
                int? ApiKey_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ApiKey_Id", DbType.Int32, -1, ParameterDirection.Input, ApiKey_Id),
                };
            }
            /// <summary>
            /// Array.Empty returns a shared empty array instead of allocating one per call.
            /// </summary>
            public static GenericDbParameter[] ApiKeys_GetApiKeys()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            /// <summary>
            /// These C# names differ from the callers' names; the string literals below decide the
            /// SQL binding.
            /// </summary>
            public static GenericDbParameter[] ApiKeys_LogRequest(
                int? ApiKey_Id = null,
                DateTime? Request_Date = null,
                string Request_Url = null,
                string RequestMethod = null,
                string RequestIPAddress = null,
                string RequestUserAgent = null,
                int? ResponseStatus_Code = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ApiKey_Id", DbType.Int32, -1, ParameterDirection.Input, ApiKey_Id),
                    new GenericDbParameter("@Request_Date", DbType.DateTime, -1, ParameterDirection.Input, Request_Date),
                    new GenericDbParameter("@Request_Url", DbType.String, -1, ParameterDirection.Input, Request_Url),
                    new GenericDbParameter("@RequestMethod", DbType.String, -1, ParameterDirection.Input, RequestMethod),
                    new GenericDbParameter("@RequestIPAddress", DbType.String, -1, ParameterDirection.Input, RequestIPAddress),
                    new GenericDbParameter("@RequestUserAgent", DbType.String, -1, ParameterDirection.Input, RequestUserAgent),
                    new GenericDbParameter("@ResponseStatus_Code", DbType.Int32, -1, ParameterDirection.Input, ResponseStatus_Code),
                };
            }
            public static GenericDbParameter[] ApiKeys_PurgeAccessLogs(
                int? KeepApiAccessLog_Count)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@KeepApiAccessLog_Count", DbType.Int32, -1, ParameterDirection.Input, KeepApiAccessLog_Count),
                };
            }
            /// <summary>
            /// The key text and its hash are sent together as a string and a binary value.
            /// </summary>
            public static GenericDbParameter[] ApiKeys_UpdateApiKeyText(
                int? ApiKey_Id,
                string ApiKey_Key,
                byte[] Key_Hash)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ApiKey_Id", DbType.Int32, -1, ParameterDirection.Input, ApiKey_Id),
                    new GenericDbParameter("@ApiKey_Key", DbType.String, -1, ParameterDirection.Input, ApiKey_Key),
                    new GenericDbParameter("@Key_Hash", DbType.Binary, -1, ParameterDirection.Input, Key_Hash),
                };
            }
        }
    }
}

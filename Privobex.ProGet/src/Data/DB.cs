/*
 * Exposes database stored procedures as typed C# calls. The nested Context class, built on
 * ProGetDatabaseContext, has one instance method per procedure: each builds its arguments with the
 * ArgFactory method of the same name, then passes the procedure name and those arguments to an
 * execution helper of the base class. The helper depends on what comes back: one value, nothing,
 * one row, a row sequence, or several result sets. The static members of DB take the same
 * parameters and forward to the single shared Context.Default. Synchronous static wrappers that
 * return rows copy them into a list with ToList, while the asynchronous ones return the context's
 * task as it is.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Data;

namespace Privobex.ProGet.Data
{
    /// <summary>
    /// Provides access to the stored procedures in ProGet database.
    /// </summary>
    public static partial class DB
    {
        public sealed partial class Context : ProGetDatabaseContext
        {
            /// <summary>
            /// Public constructor; it uses the base defaults for connection handling.
            /// </summary>
            public Context()
            {
            }

            /// <summary>
            /// The keepConnection flag goes straight to the base constructor.
            /// </summary>
            public Context(bool keepConnection) : base(keepConnection)
            {
            }

            /// <summary>
            /// Shared context without a kept connection: each call opens and closes its own.
            /// </summary>
            public static Context Default { get; } = new();

            /// <summary>
            /// Creates or updates an API key; the key id is the InputOutput argument. The returned
            /// value is the procedure's scalar result as a nullable int. The task rows are passed
            /// as a sequence of any type implementing IApiKeyTaskEntry and go to ArgFactory
            /// alongside the other arguments.
            /// </summary>
            public System.Nullable<int> ApiKeys_CreateOrUpdateApiKey<TApiKeyTaskEntry>([Privobex.Data.Description("Key text.")][Privobex.Data.Argument("@ApiKey_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string ApiKey_Text, [Privobex.Data.Description("Description.")][Privobex.Data.Argument("@ApiKey_Description", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string ApiKey_Description, [Privobex.Data.Description("Configuration.")][Privobex.Data.Argument("@ApiKey_Configuration", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string ApiKey_Configuration, [Privobex.Data.Description("Name.")][Privobex.Data.Argument("@ApiKey_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string ApiKey_Name, System.Collections.Generic.IEnumerable<TApiKeyTaskEntry> ApiKeyTasks_Table, [Privobex.Data.Description("Query an expiration date")][Privobex.Data.Argument("@Expiration_Date", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.DateTime2)] System.Nullable<System.DateTime> Expiration_Date, [Privobex.Data.Description("Key bytes")][Privobex.Data.Argument("@ApiKey_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinary)] byte[] ApiKey_Bytes, [Privobex.Data.Description("Indicates whether to include disabled api keys")][Privobex.Data.Argument("@Disabled_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Disabled_Indicator, [Privobex.Data.Description("Key identifier.")][Privobex.Data.Argument("@ApiKey_Id", Privobex.Data.ParameterDirection.InputOutput, Privobex.Data.DbType.Int32)] System.Nullable<int> ApiKey_Id)
                where TApiKeyTaskEntry : Privobex.ProGet.Data.TableTypes.IApiKeyTaskEntry
            {
                // The trailing 8 is passed to ExecuteScalar together with the procedure name and
                // arguments. The async form at line 39 passes the same value, so change both
                // together.
                return this.ExecuteScalar<System.Nullable<int>>("ApiKeys_CreateOrUpdateApiKey", ArgFactory.ApiKeys_CreateOrUpdateApiKey(ApiKey_Text, ApiKey_Description, ApiKey_Configuration, ApiKey_Name, ApiKeyTasks_Table, Expiration_Date, ApiKey_Bytes, Disabled_Indicator, ApiKey_Id), 8);
            }

            /// <summary>
            /// Same arguments and same ArgFactory call as the synchronous form. Only the execution
            /// is awaited.
            /// </summary>
            public System.Threading.Tasks.Task<System.Nullable<int>> ApiKeys_CreateOrUpdateApiKeyAsync<TApiKeyTaskEntry>(string ApiKey_Text, string ApiKey_Description, string ApiKey_Configuration, string ApiKey_Name, System.Collections.Generic.IEnumerable<TApiKeyTaskEntry> ApiKeyTasks_Table, System.Nullable<System.DateTime> Expiration_Date, byte[] ApiKey_Bytes, System.Nullable<Privobex.Data.YNIndicator> Disabled_Indicator, System.Nullable<int> ApiKey_Id)
                where TApiKeyTaskEntry : Privobex.ProGet.Data.TableTypes.IApiKeyTaskEntry
            {
                // The method is not declared async, so it returns the task from ExecuteScalarAsync
                // directly instead of wrapping it in a state machine. The ArgFactory call runs
                // before that task exists, so an exception thrown while building the arguments
                // reaches the caller at the call itself, not when the task is awaited.
                // TApiKeyTaskEntry is inferred from ApiKeyTasks_Table: passing a List of some type
                // X that implements IApiKeyTaskEntry makes X the type argument. Unlike the
                // synchronous form, these parameters carry no Description or Argument attributes.
                return this.ExecuteScalarAsync<System.Nullable<int>>("ApiKeys_CreateOrUpdateApiKey", ArgFactory.ApiKeys_CreateOrUpdateApiKey(ApiKey_Text, ApiKey_Description, ApiKey_Configuration, ApiKey_Name, ApiKeyTasks_Table, Expiration_Date, ApiKey_Bytes, Disabled_Indicator, ApiKey_Id), 8);
            }

            /// <summary>
            /// Runs the delete procedure for the given id. No rows or values are returned.
            /// </summary>
            public void ApiKeys_DeleteApiKey(System.Nullable<int> ApiKey_Id)
            {
                // ExecuteNonQuery runs the procedure, and any value it returns is discarded
                // because this method is void. The string "ApiKeys_DeleteApiKey" is the only link
                // to the database object, so renaming this C# method leaves the procedure name as
                // it is.
                this.ExecuteNonQuery("ApiKeys_DeleteApiKey", ArgFactory.ApiKeys_DeleteApiKey(ApiKey_Id));
            }

            /// <summary>
            /// Asynchronous delete; the returned Task completes when the procedure has run.
            /// </summary>
            public System.Threading.Tasks.Task ApiKeys_DeleteApiKeyAsync(System.Nullable<int> ApiKey_Id)
            {
                // The base task is returned without being awaited, so this method adds no
                // continuation of its own. A failure stored in that task surfaces only where the
                // caller awaits or inspects it. Only the ArgFactory call runs synchronously here,
                // before the task is created.
                return this.ExecuteNonQueryAsync("ApiKeys_DeleteApiKey", ArgFactory.ApiKeys_DeleteApiKey(ApiKey_Id));
            }

            /// <summary>
            /// Reads a single access-log row by its own id, not by key id; ApiKeys_GetAccessLogs
            /// takes the key id.
            /// </summary>
            public Privobex.ProGet.Data.Tables.ApiKeyAccessLogs25 ApiKeys_GetAccessLog(System.Nullable<int> ApiKeyAccessLog25_Id)
            {
                // ExecuteRow maps the procedure's output onto one ApiKeyAccessLogs25 object. The
                // same row type is used by the two access-log list methods below, so a change to
                // that type affects single-row and multi-row reads alike. What comes back when no
                // row matches is decided by ExecuteRow.
                return this.ExecuteRow<Privobex.ProGet.Data.Tables.ApiKeyAccessLogs25>("ApiKeys_GetAccessLog", ArgFactory.ApiKeys_GetAccessLog(ApiKeyAccessLog25_Id));
            }

            /// <summary>
            /// Asynchronous counterpart of ApiKeys_GetAccessLog with the same single id argument.
            /// Unlike its synchronous twin it carries no parameter attributes, and it returns the
            /// base class task directly rather than awaiting it.
            /// </summary>
            public System.Threading.Tasks.Task<Privobex.ProGet.Data.Tables.ApiKeyAccessLogs25> ApiKeys_GetAccessLogAsync(System.Nullable<int> ApiKeyAccessLog25_Id)
            {
                // ArgFactory.ApiKeys_GetAccessLog runs synchronously before ExecuteRowAsync
                // starts. Errors from building the arguments are therefore thrown at the call and
                // are not captured in the returned task.
                return this.ExecuteRowAsync<Privobex.ProGet.Data.Tables.ApiKeyAccessLogs25>("ApiKeys_GetAccessLog", ArgFactory.ApiKeys_GetAccessLog(ApiKeyAccessLog25_Id));
            }

            /// <summary>
            /// Returns the log rows from EnumerateTable as an IEnumerable. The asynchronous form
            /// returns an IList from ExecuteTableAsync instead, so the two do not hand back the
            /// same collection type. Log_Count caps how many logs are requested.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Privobex.ProGet.Data.Tables.ApiKeyAccessLogs25> ApiKeys_GetAccessLogs([Privobex.Data.Description("Key identifier.")][Privobex.Data.Argument("@ApiKey_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> ApiKey_Id, [Privobex.Data.Description("Max number of logs to get.")][Privobex.Data.Argument("@Log_Count", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Log_Count)
            {
                // Both arguments go to ArgFactory in the order key id, then count. Both are
                // nullable ints, so swapping them would still compile: a key id of 50 would then
                // be sent as a cap of 50 logs. EnumerateTable's sequence is returned as it is, and
                // this method does not copy it into a list.
                return this.EnumerateTable<Privobex.ProGet.Data.Tables.ApiKeyAccessLogs25>("ApiKeys_GetAccessLogs", ArgFactory.ApiKeys_GetAccessLogs(ApiKey_Id, Log_Count));
            }

            /// <summary>
            /// Returns a materialized IList, unlike the synchronous form, which returns an
            /// IEnumerable.
            /// </summary>
            public System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.ApiKeyAccessLogs25>> ApiKeys_GetAccessLogsAsync(System.Nullable<int> ApiKey_Id, System.Nullable<int> Log_Count)
            {
                // The argument order is the same as in the synchronous form, key id first and then
                // the log cap. Once the task completes, ExecuteTableAsync has produced an IList,
                // so callers can index or count the rows directly.
                return this.ExecuteTableAsync<Privobex.ProGet.Data.Tables.ApiKeyAccessLogs25>("ApiKeys_GetAccessLogs", ArgFactory.ApiKeys_GetAccessLogs(ApiKey_Id, Log_Count));
            }

            /// <summary>
            /// Reads one key row by its id through ExecuteRow.
            /// </summary>
            public Privobex.ProGet.Data.Tables.ApiKeys ApiKeys_GetApiKey([Privobex.Data.Description("Key identifier.")][Privobex.Data.Argument("@ApiKey_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> ApiKey_Id)
            {
                // Uses the Tables.ApiKeys row type, as ApiKeys_GetApiKeyByKey does and as the
                // first result set of ApiKeys_GetApiKeys does. All three therefore hand back the
                // same object shape for a key.
                return this.ExecuteRow<Privobex.ProGet.Data.Tables.ApiKeys>("ApiKeys_GetApiKey", ArgFactory.ApiKeys_GetApiKey(ApiKey_Id));
            }

            /// <summary>
            /// Asynchronous form of ApiKeys_GetApiKey. The id is the only argument and goes to the
            /// same ArgFactory method as in the synchronous form.
            /// </summary>
            public System.Threading.Tasks.Task<Privobex.ProGet.Data.Tables.ApiKeys> ApiKeys_GetApiKeyAsync(System.Nullable<int> ApiKey_Id)
            {
                // The task from ExecuteRowAsync is returned as it is. Its result is the ApiKeys
                // row that the base class builds for this procedure, and ArgFactory has already
                // run by the time the task exists.
                return this.ExecuteRowAsync<Privobex.ProGet.Data.Tables.ApiKeys>("ApiKeys_GetApiKey", ArgFactory.ApiKeys_GetApiKey(ApiKey_Id));
            }

            /// <summary>
            /// Both lookup arguments are optional, so the key can be found by its text, by its
            /// bytes, or with either left at its default.
            /// </summary>
            public Privobex.ProGet.Data.Tables.ApiKeys ApiKeys_GetApiKeyByKey([Privobex.Data.Description("Key text.")][Privobex.Data.Argument("@ApiKey_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string ApiKey_Text = default, [Privobex.Data.Description("Key bytes.")][Privobex.Data.Argument("@ApiKey_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinary)] byte[] ApiKey_Bytes = default)
            {
                // Both arguments are forwarded even when left at their defaults, so a call that
                // supplies neither sends two nulls to ArgFactory; which row, if any, that yields
                // is up to the procedure. A named argument such as ApiKey_Bytes: value lets a
                // caller supply only the bytes and leave the text null.
                return this.ExecuteRow<Privobex.ProGet.Data.Tables.ApiKeys>("ApiKeys_GetApiKeyByKey", ArgFactory.ApiKeys_GetApiKeyByKey(ApiKey_Text, ApiKey_Bytes));
            }

            /// <summary>
            /// Both arguments default to null, matching the synchronous overload.
            /// </summary>
            public System.Threading.Tasks.Task<Privobex.ProGet.Data.Tables.ApiKeys> ApiKeys_GetApiKeyByKeyAsync(string ApiKey_Text = default(string), byte[] ApiKey_Bytes = default(byte[]))
            {
                // default(string) and default(byte[]) are both null, so these defaults match the
                // synchronous overload's. C# bakes default values into each call site at compile
                // time, so changing one here reaches existing callers only once they are rebuilt.
                return this.ExecuteRowAsync<Privobex.ProGet.Data.Tables.ApiKeys>("ApiKeys_GetApiKeyByKey", ArgFactory.ApiKeys_GetApiKeyByKey(ApiKey_Text, ApiKey_Bytes));
            }

            /// <summary>
            /// Returns API keys and their tasks in one round trip as an Outputs.ApiKeys_GetApiKeys
            /// holder, not as two separate queries.
            /// </summary>
            public Privobex.ProGet.Data.DB.Outputs.ApiKeys_GetApiKeys ApiKeys_GetApiKeys()
            {
                // args is kept in a local because the same object is used twice: first to run the
                // command, and again later as the target of CopyOutputValues.
                var args = ArgFactory.ApiKeys_GetApiKeys();
                // MultipleResults is required here because the procedure returns more than one
                // table. The using block disposes the result before the method returns, so
                // everything the caller needs has to be in outputs by then.
                using (var result = this.Execute("ApiKeys_GetApiKeys", args, Privobex.Data.DatabaseCommandReturnType.MultipleResults))
                {
                    // outputs is created inside the using block so that both result-set reads
                    // happen while result is still undisposed.
                    var outputs = new Outputs.ApiKeys_GetApiKeys();
            
                    // Result sets are read strictly in the order the procedure returns them: keys
                    // first, then key tasks. Each ReadAndAdvance consumes one set and moves to the
                    // next. Swapping these two lines would map the task rows onto the key type.
                    outputs.ApiKeys = ReadAndAdvance<Privobex.ProGet.Data.Tables.ApiKeys>(result);
                    // This second and last read fills the ApiKeyTasks property of the holder. Once
                    // it runs, both properties are set and only the output-value copy remains
                    // before the holder is returned.
                    outputs.ApiKeyTasks = ReadAndAdvance<Privobex.ProGet.Data.Tables.ApiKeyTasks>(result);
                    // Output values are copied back into args only after both result sets have
                    // been read. Keep this after the last ReadAndAdvance.
                    result.CopyOutputValues(args);
                    // Returning from inside the using block still disposes result as control
                    // leaves. The same disposal runs if either read or CopyOutputValues throws, so
                    // result never outlives this method.
                    return outputs;
                }
            }

            /// <summary>
            /// Asynchronous counterpart of ApiKeys_GetApiKeys. It awaits the command and each
            /// result-set read in turn.
            /// </summary>
            public async System.Threading.Tasks.Task<Privobex.ProGet.Data.DB.Outputs.ApiKeys_GetApiKeys> ApiKeys_GetApiKeysAsync()
            {
                // Because this method is async, an exception from ArgFactory here is captured in
                // the returned task rather than thrown at the call. The non-async wrappers above,
                // such as ApiKeys_DeleteApiKeyAsync, behave the other way and throw at the call.
                var args = ArgFactory.ApiKeys_GetApiKeys();
                // ConfigureAwait(false) lets the continuation run without the captured
                // synchronization context. The result is disposed by the using block once outputs
                // are filled.
                using (var result = await this.ExecuteAsync("ApiKeys_GetApiKeys", args, Privobex.Data.DatabaseCommandReturnType.MultipleResults).ConfigureAwait(false))
                {
                    // It uses the same holder type as the synchronous form, so callers of either
                    // form find ApiKeys and ApiKeyTasks filled the same way.
                    var outputs = new Outputs.ApiKeys_GetApiKeys();
            
                    // Reads the same two result sets in the same order as the synchronous form.
                    // The two methods must stay in step if the procedure gains or loses a result
                    // set.
                    outputs.ApiKeys = await ReadAndAdvanceAsync<Privobex.ProGet.Data.Tables.ApiKeys>(result).ConfigureAwait(false);
                    // Each read is awaited before the next one starts. Both go through the same
                    // result object, so they run one after the other and never side by side.
                    outputs.ApiKeyTasks = await ReadAndAdvanceAsync<Privobex.ProGet.Data.Tables.ApiKeyTasks>(result).ConfigureAwait(false);
                    // This copy happens after both awaited reads, matching the synchronous form at
                    // line 101.
                    result.CopyOutputValues(args);
                    // The task completes with outputs only after the using block has disposed
                    // result, so an awaiting caller receives the holder with result already
                    // disposed.
                    return outputs;
                }
            }

            /// <summary>
            /// Yields task rows through EnumerateTable for one key id, without building a list
            /// first.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Privobex.ProGet.Data.Tables.ApiKeyTasks> ApiKeys_GetApiKeyTasks([Privobex.Data.Description("Key identifier.")][Privobex.Data.Argument("@ApiKey_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> ApiKey_Id)
            {
                // EnumerateTable's sequence is returned as it is; unlike the static list wrappers
                // further down, nothing here calls ToList. The procedure name string and the
                // ArgFactory method both match this method's name, but renaming the method changes
                // neither of them.
                return this.EnumerateTable<Privobex.ProGet.Data.Tables.ApiKeyTasks>("ApiKeys_GetApiKeyTasks", ArgFactory.ApiKeys_GetApiKeyTasks(ApiKey_Id));
            }
        }

        /// <summary>
        /// Deletes a role through the shared default context.
        /// </summary>
        public static System.Threading.Tasks.Task Security_DeleteRoleAsync([Privobex.Data.Description("Role identifier.")][Privobex.Data.Argument("@Role_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Role_Id)
            => Context.Default.Security_DeleteRoleAsync(Role_Id);

        /// <summary>
        /// Every static wrapper below runs on Context.Default, so all of them share that one
        /// context. This synchronous form calls ToList, so the rows are read before the call
        /// returns and the caller gets a list. A null principal type code is passed through
        /// unchanged.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Privileges_Extended> Security_GetPrivileges([Privobex.Data.Description("Specifies the type of principal for which to retrieve privileges.")][Privobex.Data.Argument("@PrincipalType_Code", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string PrincipalType_Code = null)
            => Context.Default.Security_GetPrivileges(PrincipalType_Code).ToList();

        /// <summary>
        /// The async form already yields an IList, so no ToList is needed here.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Privileges_Extended>> Security_GetPrivilegesAsync([Privobex.Data.Description("Specifies the type of principal for which to retrieve privileges.")][Privobex.Data.Argument("@PrincipalType_Code", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string PrincipalType_Code = null)
            => Context.Default.Security_GetPrivilegesAsync(PrincipalType_Code);

        /// <summary>
        /// A null Role_Id, which is the default, asks for all roles. ToList reads every row before
        /// returning.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Roles> Security_GetRoles([Privobex.Data.Description("Role identifier. If null, all roles will be retrieved.")][Privobex.Data.Argument("@Role_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Role_Id = default)
            => Context.Default.Security_GetRoles(Role_Id).ToList();

        /// <summary>
        /// Returns the context's task without awaiting it, as every asynchronous static wrapper in
        /// DB does, so these wrappers add no async machinery of their own. Role_Id defaults to
        /// null, as in the synchronous form, and the Description and Argument attributes repeat
        /// that form's word for word.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Roles>> Security_GetRolesAsync([Privobex.Data.Description("Role identifier. If null, all roles will be retrieved.")][Privobex.Data.Argument("@Role_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Role_Id = default)
            => Context.Default.Security_GetRolesAsync(Role_Id);

        /// <summary>
        /// A null Role_Id asks for every role and task association.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.RoleTasks_Extended> Security_GetRoleTasks([Privobex.Data.Description("Role identifier. If null, all role/task associations will be retrieved.")][Privobex.Data.Argument("@Role_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Role_Id = default)
            => Context.Default.Security_GetRoleTasks(Role_Id).ToList();

        /// <summary>
        /// The context already delivers an IList of RoleTasks_Extended rows, so no ToList is
        /// applied. Leaving Role_Id out sends null, the value its description ties to retrieving
        /// every association.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.RoleTasks_Extended>> Security_GetRoleTasksAsync([Privobex.Data.Description("Role identifier. If null, all role/task associations will be retrieved.")][Privobex.Data.Argument("@Role_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Role_Id = default)
            => Context.Default.Security_GetRoleTasksAsync(Role_Id);

        /// <summary>
        /// Takes no filter, so the whole task list is read into memory.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Tasks> Security_GetTasks()
            => Context.Default.Security_GetTasks().ToList();

        /// <summary>
        /// Takes no arguments, like the synchronous Security_GetTasks. The IList in the task is
        /// passed to the caller just as the context produced it.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Tasks>> Security_GetTasksAsync()
            => Context.Default.Security_GetTasksAsync();

        /// <summary>
        /// Removes one privilege by id through the default context.
        /// </summary>
        public static void Security_RemovePrivilege([Privobex.Data.Description("Privilege identifier to remove.")][Privobex.Data.Argument("@Privilege_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Privilege_Id)
            => Context.Default.Security_RemovePrivilege(Privilege_Id);

        /// <summary>
        /// Privilege_Id has no default, so it must be supplied. Because it is a nullable int, null
        /// can still be passed, and it goes to the context unchanged.
        /// </summary>
        public static System.Threading.Tasks.Task Security_RemovePrivilegeAsync([Privobex.Data.Description("Privilege identifier to remove.")][Privobex.Data.Argument("@Privilege_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Privilege_Id)
            => Context.Default.Security_RemovePrivilegeAsync(Privilege_Id);

        /// <summary>
        /// VulnSync_State is optional and defaults to null. The nullable int result is returned
        /// unchanged from the context call.
        /// </summary>
        public static System.Nullable<int> SystemSync_IncrementVulnState([Privobex.Data.Description("OPTIONAL: States to wait before changing synchronization type; typically 0 to not wait.")][Privobex.Data.Argument("@VulnSync_State", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> VulnSync_State = default)
            => Context.Default.SystemSync_IncrementVulnState(VulnSync_State);

        /// <summary>
        /// VulnSync_State defaults to null, not to the 0 its description mentions, so a call that
        /// omits it passes null to the context method. Pass 0 explicitly when that value is wanted.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Nullable<int>> SystemSync_IncrementVulnStateAsync([Privobex.Data.Description("OPTIONAL: States to wait before changing synchronization type; typically 0 to not wait.")][Privobex.Data.Argument("@VulnSync_State", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> VulnSync_State = default)
            => Context.Default.SystemSync_IncrementVulnStateAsync(VulnSync_State);

        /// <summary>
        /// Deletes a temporary file row by file name.
        /// </summary>
        public static void TemporaryFiles_DeleteFile([Privobex.Data.Description("File name.")][Privobex.Data.Argument("@File_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string File_Name)
            => Context.Default.TemporaryFiles_DeleteFile(File_Name);

        /// <summary>
        /// File_Name is the only argument of the delete. The wrapper passes it through exactly as
        /// given, with no trimming or change of case.
        /// </summary>
        public static System.Threading.Tasks.Task TemporaryFiles_DeleteFileAsync([Privobex.Data.Description("File name.")][Privobex.Data.Argument("@File_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string File_Name)
            => Context.Default.TemporaryFiles_DeleteFileAsync(File_Name);

        /// <summary>
        /// A null File_Name, which is the default, is passed as is. ToList materializes the rows.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.TemporaryFiles> TemporaryFiles_GetFiles([Privobex.Data.Description("File name.")][Privobex.Data.Argument("@File_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string File_Name = null)
            => Context.Default.TemporaryFiles_GetFiles(File_Name).ToList();

        /// <summary>
        /// File_Name is optional here, as in the synchronous form, and omitting it passes null. The
        /// IList in the returned task comes straight from the context.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.TemporaryFiles>> TemporaryFiles_GetFilesAsync([Privobex.Data.Description("File name.")][Privobex.Data.Argument("@File_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string File_Name = null)
            => Context.Default.TemporaryFiles_GetFilesAsync(File_Name);

        /// <summary>
        /// Content_Bytes is a VarBinaryInput rather than a byte array. The wrapper passes it
        /// through unchanged.
        /// </summary>
        public static void TemporaryFiles_WriteFile([Privobex.Data.Description("File name.")][Privobex.Data.Argument("@File_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string File_Name, [Privobex.Data.Description("Content bytes.")][Privobex.Data.Argument("@Content_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinary)] Privobex.Data.VarBinaryInput Content_Bytes)
            => Context.Default.TemporaryFiles_WriteFile(File_Name, Content_Bytes);

        /// <summary>
        /// Content_Bytes is forwarded as the same VarBinaryInput reference; this wrapper neither
        /// reads it nor disposes it. The returned task carries no result value.
        /// </summary>
        public static System.Threading.Tasks.Task TemporaryFiles_WriteFileAsync([Privobex.Data.Description("File name.")][Privobex.Data.Argument("@File_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string File_Name, [Privobex.Data.Description("Content bytes.")][Privobex.Data.Argument("@Content_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinary)] Privobex.Data.VarBinaryInput Content_Bytes)
            => Context.Default.TemporaryFiles_WriteFileAsync(File_Name, Content_Bytes);

        /// <summary>
        /// Virtual_Indicator and Constructed_Date are passed through even when null. The parameter
        /// description calls the date optional.
        /// </summary>
        public static void Universal_CreateOrUpdatePackageVersion([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("Package version identifier.")][Privobex.Data.Argument("@PackageVersion_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> PackageVersion_Id, [Privobex.Data.Description("Y if the package is a virtual package, otherwise N.")][Privobex.Data.Argument("@Virtual_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Virtual_Indicator, [Privobex.Data.Description("The date and time when the entity was updated; this column is optional and only as direction to update entities when using XML merge.")][Privobex.Data.Argument("@Constructed_Date", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.DateTime2)] System.Nullable<System.DateTime> Constructed_Date)
            => Context.Default.Universal_CreateOrUpdatePackageVersion(Feed_Id, PackageVersion_Id, Virtual_Indicator, Constructed_Date);

        /// <summary>
        /// The four arguments are required and forwarded in the order feed id, package version id,
        /// virtual indicator, constructed date. Feed_Id and PackageVersion_Id are both nullable
        /// ints, so swapping them compiles: feed 3 and version 17 passed the other way round would
        /// target version 3 in feed 17.
        /// </summary>
        public static System.Threading.Tasks.Task Universal_CreateOrUpdatePackageVersionAsync([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("Package version identifier.")][Privobex.Data.Argument("@PackageVersion_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> PackageVersion_Id, [Privobex.Data.Description("Y if the package is a virtual package, otherwise N.")][Privobex.Data.Argument("@Virtual_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Virtual_Indicator, [Privobex.Data.Description("The date and time when the entity was updated; this column is optional and only as direction to update entities when using XML merge.")][Privobex.Data.Argument("@Constructed_Date", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.DateTime2)] System.Nullable<System.DateTime> Constructed_Date)
            => Context.Default.Universal_CreateOrUpdatePackageVersionAsync(Feed_Id, PackageVersion_Id, Virtual_Indicator, Constructed_Date);

        /// <summary>
        /// The stable-only flag and search text both default to null. The feed id is required in
        /// the signature but may still be null.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.UniversalFeedPackageVersions_Extended> Universal_GetLatestPackageVersions([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("List only stable versions.")][Privobex.Data.Argument("@StableOnly_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> StableOnly_Indicator = default, [Privobex.Data.Description("Search terms.")][Privobex.Data.Argument("@SearchTerm_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string SearchTerm_Text = null)
            => Context.Default.Universal_GetLatestPackageVersions(Feed_Id, StableOnly_Indicator, SearchTerm_Text).ToList();

        /// <summary>
        /// Feed_Id is required, while StableOnly_Indicator and SearchTerm_Text default to null. A
        /// caller who wants only search text must either name it, as in SearchTerm_Text: "abc", or
        /// pass null for the indicator first.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.UniversalFeedPackageVersions_Extended>> Universal_GetLatestPackageVersionsAsync([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("List only stable versions.")][Privobex.Data.Argument("@StableOnly_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> StableOnly_Indicator = default, [Privobex.Data.Description("Search terms.")][Privobex.Data.Argument("@SearchTerm_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string SearchTerm_Text = null)
            => Context.Default.Universal_GetLatestPackageVersionsAsync(Feed_Id, StableOnly_Indicator, SearchTerm_Text);

        /// <summary>
        /// Package_Count is declared as the procedure's return value, not as an input. Callers
        /// normally leave it at its default and read the method's result.
        /// </summary>
        public static System.Nullable<int> Universal_GetPackageCount([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("Y if only to considered distinct packages; otherwise the count of distinct versions is returned.")][Privobex.Data.Argument("@IncludeVersions_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> IncludeVersions_Indicator, [Privobex.Data.Argument("@Package_Count", Privobex.Data.ParameterDirection.ReturnValue, Privobex.Data.DbType.Int32)] System.Nullable<int> Package_Count = default)
            => Context.Default.Universal_GetPackageCount(Feed_Id, IncludeVersions_Indicator, Package_Count);

        /// <summary>
        /// Asynchronous form with the same return-value parameter as line 195.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Nullable<int>> Universal_GetPackageCountAsync([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("Y if only to considered distinct packages; otherwise the count of distinct versions is returned.")][Privobex.Data.Argument("@IncludeVersions_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> IncludeVersions_Indicator, [Privobex.Data.Argument("@Package_Count", Privobex.Data.ParameterDirection.ReturnValue, Privobex.Data.DbType.Int32)] System.Nullable<int> Package_Count = default)
            => Context.Default.Universal_GetPackageCountAsync(Feed_Id, IncludeVersions_Indicator, Package_Count);

        /// <summary>
        /// When PackageVersion_Id is null, the type, group, name, version and qualifier arguments
        /// identify the version instead. Those are all optional and default to null.
        /// </summary>
        public static Privobex.ProGet.Data.Tables.UniversalFeedPackageVersions_Extended Universal_GetPackageVersion([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("Package version identifier. If null, then remaining arguments are used to specify a package version.")][Privobex.Data.Argument("@PackageVersion_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> PackageVersion_Id, [Privobex.Data.Description("OPTIONAL: Package type.")][Privobex.Data.Argument("@PackageType_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string PackageType_Name = null, [Privobex.Data.Description("OPTIONAL: Package group or registry.")][Privobex.Data.Argument("@PackageGroup_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string PackageGroup_Name = null, [Privobex.Data.Description("OPTIONAL: Package name.")][Privobex.Data.Argument("@Package_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Package_Name = null, [Privobex.Data.Description("OPTIONAL: Package version.")][Privobex.Data.Argument("@Package_Version", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Package_Version = null, [Privobex.Data.Description("OPTIONAL: Qualifier.")][Privobex.Data.Argument("@Qualifier_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Qualifier_Text = null)
            => Context.Default.Universal_GetPackageVersion(Feed_Id, PackageVersion_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text);

        /// <summary>
        /// Five adjacent optional strings follow the two ids, so positional calls are easy to
        /// misplace. For example, (feed, null, "pkg") fills PackageType_Name, not Package_Name; use
        /// named arguments such as Package_Name: "pkg". Unsupplied strings go to the context as
        /// null.
        /// </summary>
        public static System.Threading.Tasks.Task<Privobex.ProGet.Data.Tables.UniversalFeedPackageVersions_Extended> Universal_GetPackageVersionAsync([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("Package version identifier. If null, then remaining arguments are used to specify a package version.")][Privobex.Data.Argument("@PackageVersion_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> PackageVersion_Id, [Privobex.Data.Description("OPTIONAL: Package type.")][Privobex.Data.Argument("@PackageType_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string PackageType_Name = null, [Privobex.Data.Description("OPTIONAL: Package group or registry.")][Privobex.Data.Argument("@PackageGroup_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string PackageGroup_Name = null, [Privobex.Data.Description("OPTIONAL: Package name.")][Privobex.Data.Argument("@Package_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Package_Name = null, [Privobex.Data.Description("OPTIONAL: Package version.")][Privobex.Data.Argument("@Package_Version", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Package_Version = null, [Privobex.Data.Description("OPTIONAL: Qualifier.")][Privobex.Data.Argument("@Qualifier_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Qualifier_Text = null)
            => Context.Default.Universal_GetPackageVersionAsync(Feed_Id, PackageVersion_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text);

        /// <summary>
        /// Version_Text is optional; the group and package names are required positional arguments.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.UniversalFeedPackageVersions_Extended> Universal_GetPackageVersions([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("Package group.")][Privobex.Data.Argument("@Group_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Group_Name, [Privobex.Data.Description("Package name.")][Privobex.Data.Argument("@Package_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Package_Name, [Privobex.Data.Description("Version text.")][Privobex.Data.Argument("@Version_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Version_Text = null)
            => Context.Default.Universal_GetPackageVersions(Feed_Id, Group_Name, Package_Name, Version_Text).ToList();

        /// <summary>
        /// Group_Name comes before Package_Name and both are strings, so a positional call with the
        /// two swapped compiles and sends the group as the name. Only Version_Text may be omitted,
        /// and it then goes to the context as null.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.UniversalFeedPackageVersions_Extended>> Universal_GetPackageVersionsAsync([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("Package group.")][Privobex.Data.Argument("@Group_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Group_Name, [Privobex.Data.Description("Package name.")][Privobex.Data.Argument("@Package_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Package_Name, [Privobex.Data.Description("Version text.")][Privobex.Data.Argument("@Version_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Version_Text = null)
            => Context.Default.Universal_GetPackageVersionsAsync(Feed_Id, Group_Name, Package_Name, Version_Text);

        /// <summary>
        /// Takes twenty arguments in a fixed order. Four of them are hash byte arrays typed
        /// VarBinaryHash, while the manifest is a VarBinaryInput. PackageName_Id is InputOutput and
        /// defaults to null. All arguments are forwarded in the same order to the context method.
        /// </summary>
        public static System.Nullable<int> Universal_ImportPackageVersion([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("Package type.")][Privobex.Data.Argument("@PackageType_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string PackageType_Name, [Privobex.Data.Description("Package group or registry.")][Privobex.Data.Argument("@PackageGroup_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string PackageGroup_Name, [Privobex.Data.Description("Package name.")][Privobex.Data.Argument("@Package_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Package_Name, [Privobex.Data.Description("Package version.")][Privobex.Data.Argument("@Package_Version", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Package_Version, [Privobex.Data.Description("OPTIONAL: Qualifier.")][Privobex.Data.Argument("@Qualifier_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Qualifier_Text, [Privobex.Data.Description("Package publish date.")][Privobex.Data.Argument("@Published_Date", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.DateTime2)] System.Nullable<System.DateTime> Published_Date, [Privobex.Data.Description("Package size.")][Privobex.Data.Argument("@Package_Size", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int64)] System.Nullable<long> Package_Size, [Privobex.Data.Description("OPTIONAL: Download count.")][Privobex.Data.Argument("@Download_Count", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int64)] System.Nullable<long> Download_Count, [Privobex.Data.Description("Last downloaded date.")][Privobex.Data.Argument("@LastDownloaded_Date", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.DateTime2)] System.Nullable<System.DateTime> LastDownloaded_Date, [Privobex.Data.Description("Indicates whether package version is cached.")][Privobex.Data.Argument("@Cached_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Cached_Indicator, [Privobex.Data.Description("Indicates whether package version is listed.")][Privobex.Data.Argument("@Listed_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Listed_Indicator, [Privobex.Data.Description("Manifest bytes.")][Privobex.Data.Argument("@Manifest_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinary)] Privobex.Data.VarBinaryInput Manifest_Bytes, [Privobex.Data.Description("Package bytes.")][Privobex.Data.Argument("@Hash_MD5_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinaryHash)] byte[] Hash_MD5_Bytes, [Privobex.Data.Description("Package bytes.")][Privobex.Data.Argument("@Hash_SHA1_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinaryHash)] byte[] Hash_SHA1_Bytes, [Privobex.Data.Description("Package bytes.")][Privobex.Data.Argument("@Hash_SHA256_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinaryHash)] byte[] Hash_SHA256_Bytes, [Privobex.Data.Description("Package bytes.")][Privobex.Data.Argument("@Hash_SHA512_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinaryHash)] byte[] Hash_SHA512_Bytes, [Privobex.Data.Description("Y if the package is a virtual package, otherwise N.")][Privobex.Data.Argument("@Virtual_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Virtual_Indicator, [Privobex.Data.Description("The date and time when the entity was updated; this column is optional and only as direction to update entities when using XML merge.")][Privobex.Data.Argument("@Constructed_Date", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.DateTime2)] System.Nullable<System.DateTime> Constructed_Date, [Privobex.Data.Description("OPTIONAL: Package name identifier.")][Privobex.Data.Argument("@PackageName_Id", Privobex.Data.ParameterDirection.InputOutput, Privobex.Data.DbType.Int32)] System.Nullable<int> PackageName_Id = default)
            => Context.Default.Universal_ImportPackageVersion(Feed_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, Published_Date, Package_Size, Download_Count, LastDownloaded_Date, Cached_Indicator, Listed_Indicator, Manifest_Bytes, Hash_MD5_Bytes, Hash_SHA1_Bytes, Hash_SHA256_Bytes, Hash_SHA512_Bytes, Virtual_Indicator, Constructed_Date, PackageName_Id);

        /// <summary>
        /// Asynchronous form; its argument order must match line 213 exactly, because several
        /// neighbouring parameters share a type and a swap would still compile.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Nullable<int>> Universal_ImportPackageVersionAsync([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("Package type.")][Privobex.Data.Argument("@PackageType_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string PackageType_Name, [Privobex.Data.Description("Package group or registry.")][Privobex.Data.Argument("@PackageGroup_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string PackageGroup_Name, [Privobex.Data.Description("Package name.")][Privobex.Data.Argument("@Package_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Package_Name, [Privobex.Data.Description("Package version.")][Privobex.Data.Argument("@Package_Version", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Package_Version, [Privobex.Data.Description("OPTIONAL: Qualifier.")][Privobex.Data.Argument("@Qualifier_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Qualifier_Text, [Privobex.Data.Description("Package publish date.")][Privobex.Data.Argument("@Published_Date", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.DateTime2)] System.Nullable<System.DateTime> Published_Date, [Privobex.Data.Description("Package size.")][Privobex.Data.Argument("@Package_Size", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int64)] System.Nullable<long> Package_Size, [Privobex.Data.Description("OPTIONAL: Download count.")][Privobex.Data.Argument("@Download_Count", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int64)] System.Nullable<long> Download_Count, [Privobex.Data.Description("Last downloaded date.")][Privobex.Data.Argument("@LastDownloaded_Date", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.DateTime2)] System.Nullable<System.DateTime> LastDownloaded_Date, [Privobex.Data.Description("Indicates whether package version is cached.")][Privobex.Data.Argument("@Cached_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Cached_Indicator, [Privobex.Data.Description("Indicates whether package version is listed.")][Privobex.Data.Argument("@Listed_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Listed_Indicator, [Privobex.Data.Description("Manifest bytes.")][Privobex.Data.Argument("@Manifest_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinary)] Privobex.Data.VarBinaryInput Manifest_Bytes, [Privobex.Data.Description("Package bytes.")][Privobex.Data.Argument("@Hash_MD5_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinaryHash)] byte[] Hash_MD5_Bytes, [Privobex.Data.Description("Package bytes.")][Privobex.Data.Argument("@Hash_SHA1_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinaryHash)] byte[] Hash_SHA1_Bytes, [Privobex.Data.Description("Package bytes.")][Privobex.Data.Argument("@Hash_SHA256_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinaryHash)] byte[] Hash_SHA256_Bytes, [Privobex.Data.Description("Package bytes.")][Privobex.Data.Argument("@Hash_SHA512_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinaryHash)] byte[] Hash_SHA512_Bytes, [Privobex.Data.Description("Y if the package is a virtual package, otherwise N.")][Privobex.Data.Argument("@Virtual_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Virtual_Indicator, [Privobex.Data.Description("The date and time when the entity was updated; this column is optional and only as direction to update entities when using XML merge.")][Privobex.Data.Argument("@Constructed_Date", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.DateTime2)] System.Nullable<System.DateTime> Constructed_Date, [Privobex.Data.Description("OPTIONAL: Package name identifier.")][Privobex.Data.Argument("@PackageName_Id", Privobex.Data.ParameterDirection.InputOutput, Privobex.Data.DbType.Int32)] System.Nullable<int> PackageName_Id = default)
            => Context.Default.Universal_ImportPackageVersionAsync(Feed_Id, PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, Published_Date, Package_Size, Download_Count, LastDownloaded_Date, Cached_Indicator, Listed_Indicator, Manifest_Bytes, Hash_MD5_Bytes, Hash_SHA1_Bytes, Hash_SHA256_Bytes, Hash_SHA512_Bytes, Virtual_Indicator, Constructed_Date, PackageName_Id);

        /// <summary>
        /// Sets the constructed date of one package version in one feed.
        /// </summary>
        public static void Universal_SetConstructed([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("Package version identifier.")][Privobex.Data.Argument("@PackageVersion_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> PackageVersion_Id, [Privobex.Data.Description("Constructed date.")][Privobex.Data.Argument("@Constructed_Date", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.DateTime2)] System.Nullable<System.DateTime> Constructed_Date)
            => Context.Default.Universal_SetConstructed(Feed_Id, PackageVersion_Id, Constructed_Date);

        /// <summary>
        /// All three arguments are required. Constructed_Date is a nullable DateTime, so a null
        /// date can also be sent, and the wrapper returns the context task untouched.
        /// </summary>
        public static System.Threading.Tasks.Task Universal_SetConstructedAsync([Privobex.Data.Description("Feed identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id, [Privobex.Data.Description("Package version identifier.")][Privobex.Data.Argument("@PackageVersion_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> PackageVersion_Id, [Privobex.Data.Description("Constructed date.")][Privobex.Data.Argument("@Constructed_Date", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.DateTime2)] System.Nullable<System.DateTime> Constructed_Date)
            => Context.Default.Universal_SetConstructedAsync(Feed_Id, PackageVersion_Id, Constructed_Date);

        /// <summary>
        /// A null user name, which is the default, is passed through. ToList materializes the rows.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.UserConfiguration> UserConfiguration_GetUserConfiguration([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name = null)
            => Context.Default.UserConfiguration_GetUserConfiguration(User_Name).ToList();

        /// <summary>
        /// User_Name defaults to null. The IList of UserConfiguration rows is the result of the
        /// task the context produces, and it is not copied here.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.UserConfiguration>> UserConfiguration_GetUserConfigurationAsync([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name = null)
            => Context.Default.UserConfiguration_GetUserConfigurationAsync(User_Name);

        /// <summary>
        /// Returns the stored string for the user and key. Value_Text is optional and defaults to
        /// null.
        /// </summary>
        public static string UserConfiguration_GetValue([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name, [Privobex.Data.Description("Key name.")][Privobex.Data.Argument("@Key_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Key_Name, [Privobex.Data.Description("Preferred user name.")][Privobex.Data.Argument("@Value_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Value_Text = null)
            => Context.Default.UserConfiguration_GetValue(User_Name, Key_Name, Value_Text);

        /// <summary>
        /// Returns a Task of string carrying the procedure's value for the given user and key.
        /// User_Name and Key_Name are both required strings, so their order matters. Value_Text may
        /// be left out and is then sent as null.
        /// </summary>
        public static System.Threading.Tasks.Task<string> UserConfiguration_GetValueAsync([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name, [Privobex.Data.Description("Key name.")][Privobex.Data.Argument("@Key_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Key_Name, [Privobex.Data.Description("Preferred user name.")][Privobex.Data.Argument("@Value_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Value_Text = null)
            => Context.Default.UserConfiguration_GetValueAsync(User_Name, Key_Name, Value_Text);

        /// <summary>
        /// Value_Text defaults to null, so calling with only a user and key passes a null value.
        /// </summary>
        public static void UserConfiguration_SetValue([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name, [Privobex.Data.Description("Name of the key to be set.")][Privobex.Data.Argument("@Key_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Key_Name, [Privobex.Data.Description("Value to be set.")][Privobex.Data.Argument("@Value_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Value_Text = null)
            => Context.Default.UserConfiguration_SetValue(User_Name, Key_Name, Value_Text);

        /// <summary>
        /// Like UserConfiguration_SetValue, omitting Value_Text sends null as the value. The
        /// setting is still part of the call; it is not left out.
        /// </summary>
        public static System.Threading.Tasks.Task UserConfiguration_SetValueAsync([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name, [Privobex.Data.Description("Name of the key to be set.")][Privobex.Data.Argument("@Key_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Key_Name, [Privobex.Data.Description("Value to be set.")][Privobex.Data.Argument("@Value_Text", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Value_Text = null)
            => Context.Default.UserConfiguration_SetValueAsync(User_Name, Key_Name, Value_Text);

        /// <summary>
        /// The enabled flag and directory id both default to null. The result is the nullable int
        /// from the context.
        /// </summary>
        public static System.Nullable<int> UserDirectories_CreateOrUpdateDirectory([Privobex.Data.Description("Directory name.")][Privobex.Data.Argument("@UserDirectory_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string UserDirectory_Name, [Privobex.Data.Description("Directory configuration.")][Privobex.Data.Argument("@UserDirectory_Configuration", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string UserDirectory_Configuration, [Privobex.Data.Description("Indicates whether directory is enabled.")][Privobex.Data.Argument("@Enabled_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Enabled_Indicator = default, [Privobex.Data.Description("Directory identifier.")][Privobex.Data.Argument("@UserDirectory_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> UserDirectory_Id = default)
            => Context.Default.UserDirectories_CreateOrUpdateDirectory(UserDirectory_Name, UserDirectory_Configuration, Enabled_Indicator, UserDirectory_Id);

        /// <summary>
        /// UserDirectory_Id is an Input argument here, and the directory id comes back as the
        /// task's nullable int result. Leaving out both optional arguments sends null for the
        /// enabled flag and for the id.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Nullable<int>> UserDirectories_CreateOrUpdateDirectoryAsync([Privobex.Data.Description("Directory name.")][Privobex.Data.Argument("@UserDirectory_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string UserDirectory_Name, [Privobex.Data.Description("Directory configuration.")][Privobex.Data.Argument("@UserDirectory_Configuration", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string UserDirectory_Configuration, [Privobex.Data.Description("Indicates whether directory is enabled.")][Privobex.Data.Argument("@Enabled_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Enabled_Indicator = default, [Privobex.Data.Description("Directory identifier.")][Privobex.Data.Argument("@UserDirectory_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> UserDirectory_Id = default)
            => Context.Default.UserDirectories_CreateOrUpdateDirectoryAsync(UserDirectory_Name, UserDirectory_Configuration, Enabled_Indicator, UserDirectory_Id);

        /// <summary>
        /// Deletes a directory by its id.
        /// </summary>
        public static void UserDirectories_DeleteDirectory([Privobex.Data.Description("Directory identifier.")][Privobex.Data.Argument("@UserDirectory_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> UserDirectory_Id)
            => Context.Default.UserDirectories_DeleteDirectory(UserDirectory_Id);

        /// <summary>
        /// Deletes a directory by its id. UserDirectory_Id has no default, and the returned task
        /// carries no result value.
        /// </summary>
        public static System.Threading.Tasks.Task UserDirectories_DeleteDirectoryAsync([Privobex.Data.Description("Directory identifier.")][Privobex.Data.Argument("@UserDirectory_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> UserDirectory_Id)
            => Context.Default.UserDirectories_DeleteDirectoryAsync(UserDirectory_Id);

        /// <summary>
        /// Takes no filter; every directory row is read into a list.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.UserDirectories> UserDirectories_GetDirectories()
            => Context.Default.UserDirectories_GetDirectories().ToList();

        /// <summary>
        /// Takes no filter, so the task's list holds every directory row the procedure returns, in
        /// the order the context yields them.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.UserDirectories>> UserDirectories_GetDirectoriesAsync()
            => Context.Default.UserDirectories_GetDirectoriesAsync();

        /// <summary>
        /// Both arguments are required positionally, though either may be null.
        /// </summary>
        public static void UserDirectories_SetEnabled([Privobex.Data.Description("Directory identifier.")][Privobex.Data.Argument("@UserDirectory_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> UserDirectory_Id, [Privobex.Data.Description("Enabled indicator.")][Privobex.Data.Argument("@Enabled_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Enabled_Indicator)
            => Context.Default.UserDirectories_SetEnabled(UserDirectory_Id, Enabled_Indicator);

        /// <summary>
        /// UserDirectory_Id comes first and Enabled_Indicator second; their types differ, so a
        /// swapped positional call does not compile. A null indicator is passed through as given.
        /// </summary>
        public static System.Threading.Tasks.Task UserDirectories_SetEnabledAsync([Privobex.Data.Description("Directory identifier.")][Privobex.Data.Argument("@UserDirectory_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> UserDirectory_Id, [Privobex.Data.Description("Enabled indicator.")][Privobex.Data.Argument("@Enabled_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Enabled_Indicator)
            => Context.Default.UserDirectories_SetEnabledAsync(UserDirectory_Id, Enabled_Indicator);

        /// <summary>
        /// Creates a group by name.
        /// </summary>
        public static void Users_CreateGroup([Privobex.Data.Description("Group_Name.")][Privobex.Data.Argument("@Group_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Group_Name)
            => Context.Default.Users_CreateGroup(Group_Name);

        /// <summary>
        /// Group_Name is forwarded unchanged. The task has no result, so the caller gets no id back
        /// for the new group.
        /// </summary>
        public static System.Threading.Tasks.Task Users_CreateGroupAsync([Privobex.Data.Description("Group_Name.")][Privobex.Data.Argument("@Group_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Group_Name)
            => Context.Default.Users_CreateGroupAsync(Group_Name);

        /// <summary>
        /// Groups_Xml is sent with DbType Xml, so it must be a well-formed XML string.
        /// </summary>
        public static void Users_CreateOrUpdateUser([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name, [Privobex.Data.Description("Display name.")][Privobex.Data.Argument("@Display_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Display_Name, [Privobex.Data.Description("E-mail address.")][Privobex.Data.Argument("@Email_Address", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Email_Address, [Privobex.Data.Description("List of groups.")][Privobex.Data.Argument("@Groups_Xml", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Xml)] string Groups_Xml)
            => Context.Default.Users_CreateOrUpdateUser(User_Name, Display_Name, Email_Address, Groups_Xml);

        /// <summary>
        /// All four arguments are strings, in the order user name, display name, e-mail address,
        /// groups XML, so a positional swap compiles without warning. Groups_Xml is declared with
        /// DbType Xml, unlike the three VarChar arguments before it.
        /// </summary>
        public static System.Threading.Tasks.Task Users_CreateOrUpdateUserAsync([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name, [Privobex.Data.Description("Display name.")][Privobex.Data.Argument("@Display_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Display_Name, [Privobex.Data.Description("E-mail address.")][Privobex.Data.Argument("@Email_Address", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Email_Address, [Privobex.Data.Description("List of groups.")][Privobex.Data.Argument("@Groups_Xml", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Xml)] string Groups_Xml)
            => Context.Default.Users_CreateOrUpdateUserAsync(User_Name, Display_Name, Email_Address, Groups_Xml);

        /// <summary>
        /// Deletes a group by name.
        /// </summary>
        public static void Users_DeleteGroup([Privobex.Data.Description("Group_Name.")][Privobex.Data.Argument("@Group_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Group_Name)
            => Context.Default.Users_DeleteGroup(Group_Name);

        /// <summary>
        /// Group_Name is required and is forwarded unchanged. The returned task carries no value.
        /// </summary>
        public static System.Threading.Tasks.Task Users_DeleteGroupAsync([Privobex.Data.Description("Group_Name.")][Privobex.Data.Argument("@Group_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Group_Name)
            => Context.Default.Users_DeleteGroupAsync(Group_Name);

        /// <summary>
        /// Deletes a user by name.
        /// </summary>
        public static void Users_DeleteUser([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name)
            => Context.Default.Users_DeleteUser(User_Name);

        /// <summary>
        /// User_Name has no default here, unlike in Users_GetUsers and Users_GetUserGroups, so the
        /// caller must supply it, even if only as null.
        /// </summary>
        public static System.Threading.Tasks.Task Users_DeleteUserAsync([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name)
            => Context.Default.Users_DeleteUserAsync(User_Name);

        /// <summary>
        /// Reads every group into a list.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Groups> Users_GetGroups()
            => Context.Default.Users_GetGroups().ToList();

        /// <summary>
        /// Takes no arguments; the task yields the list of Groups rows just as the context produced
        /// it.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Groups>> Users_GetGroupsAsync()
            => Context.Default.Users_GetGroupsAsync();

        /// <summary>
        /// A null user name, which is the default, is passed through to the procedure.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.UserGroups> Users_GetUserGroups([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name = null)
            => Context.Default.Users_GetUserGroups(User_Name).ToList();

        /// <summary>
        /// Omitting User_Name sends null. The result is the list of UserGroups rows held by the
        /// context's task.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.UserGroups>> Users_GetUserGroupsAsync([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name = null)
            => Context.Default.Users_GetUserGroupsAsync(User_Name);

        /// <summary>
        /// A null user name, which is the default, is passed through. ToList reads all matching
        /// rows before returning.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Users> Users_GetUsers([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name = null)
            => Context.Default.Users_GetUsers(User_Name).ToList();

        /// <summary>
        /// Returns rows of the Users type, the same row type as Users_GetUsersInGroup, so code that
        /// handles one list can also take the other.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Users>> Users_GetUsersAsync([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name = null)
            => Context.Default.Users_GetUsersAsync(User_Name);

        /// <summary>
        /// The group name is required positionally; member users are read into a list.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Users> Users_GetUsersInGroup([Privobex.Data.Description("Group name.")][Privobex.Data.Argument("@Group_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Group_Name)
            => Context.Default.Users_GetUsersInGroup(Group_Name).ToList();

        /// <summary>
        /// Group_Name is required. The task's IList holds the Users rows that the procedure returns
        /// for that group.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Users>> Users_GetUsersInGroupAsync([Privobex.Data.Description("Group name.")][Privobex.Data.Argument("@Group_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Group_Name)
            => Context.Default.Users_GetUsersInGroupAsync(Group_Name);

        /// <summary>
        /// The password and the salt travel as separate VarBinary arguments.
        /// </summary>
        public static void Users_SetPassword([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name, [Privobex.Data.Description("Password bytes.")][Privobex.Data.Argument("@Password_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinary)] byte[] Password_Bytes, [Privobex.Data.Description("Password salt.")][Privobex.Data.Argument("@Salt_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinary)] byte[] Salt_Bytes)
            => Context.Default.Users_SetPassword(User_Name, Password_Bytes, Salt_Bytes);

        /// <summary>
        /// The arguments go in the order user name, password bytes, salt bytes. The two byte arrays
        /// sit side by side with the same type, so swapping them compiles silently. The arrays are
        /// passed on as references, and this wrapper neither clears them nor copies them.
        /// </summary>
        public static System.Threading.Tasks.Task Users_SetPasswordAsync([Privobex.Data.Description("Name of the user.")][Privobex.Data.Argument("@User_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string User_Name, [Privobex.Data.Description("Password bytes.")][Privobex.Data.Argument("@Password_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinary)] byte[] Password_Bytes, [Privobex.Data.Description("Password salt.")][Privobex.Data.Argument("@Salt_Bytes", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinary)] byte[] Salt_Bytes)
            => Context.Default.Users_SetPasswordAsync(User_Name, Password_Bytes, Salt_Bytes);

        /// <summary>
        /// Only the name, value type and value are required; the others default to null.
        /// Variable_Id is plain Input here, not InputOutput, so the id comes back as the method's
        /// result.
        /// </summary>
        public static System.Nullable<int> Variables_CreateOrUpdateVariable([Privobex.Data.Description("Name of the config.")][Privobex.Data.Argument("@Variable_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Variable_Name, [Privobex.Data.Description("Value type.")][Privobex.Data.Argument("@ValueType_Code", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string ValueType_Code, [Privobex.Data.Description("Value of the config.")][Privobex.Data.Argument("@Variable_Value", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinary)] Privobex.Data.VarBinaryInput Variable_Value, [Privobex.Data.Description("OPTIONAL: Feed unique identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id = default, [Privobex.Data.Description("Y if the config value is sensitive; otherwise, N.")][Privobex.Data.Argument("@Sensitive_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Sensitive_Indicator = default, [Privobex.Data.Description("Indicates whether variable should be evaluated against other variables.")][Privobex.Data.Argument("@EvaluateVariables_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> EvaluateVariables_Indicator = default, [Privobex.Data.Description("Unique identifier of the config to overwrite.")][Privobex.Data.Argument("@Variable_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Variable_Id = default)
            => Context.Default.Variables_CreateOrUpdateVariable(Variable_Name, ValueType_Code, Variable_Value, Feed_Id, Sensitive_Indicator, EvaluateVariables_Indicator, Variable_Id);

        /// <summary>
        /// Seven arguments go in the order name, value type code, value, feed id, sensitive flag,
        /// evaluate flag, variable id, and the last four default to null. Naming Variable_Id lets a
        /// caller set only the id to overwrite while the three optional arguments before it stay
        /// null.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Nullable<int>> Variables_CreateOrUpdateVariableAsync([Privobex.Data.Description("Name of the config.")][Privobex.Data.Argument("@Variable_Name", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string Variable_Name, [Privobex.Data.Description("Value type.")][Privobex.Data.Argument("@ValueType_Code", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarChar)] string ValueType_Code, [Privobex.Data.Description("Value of the config.")][Privobex.Data.Argument("@Variable_Value", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.VarBinary)] Privobex.Data.VarBinaryInput Variable_Value, [Privobex.Data.Description("OPTIONAL: Feed unique identifier.")][Privobex.Data.Argument("@Feed_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Feed_Id = default, [Privobex.Data.Description("Y if the config value is sensitive; otherwise, N.")][Privobex.Data.Argument("@Sensitive_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> Sensitive_Indicator = default, [Privobex.Data.Description("Indicates whether variable should be evaluated against other variables.")][Privobex.Data.Argument("@EvaluateVariables_Indicator", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Char)] System.Nullable<Privobex.Data.YNIndicator> EvaluateVariables_Indicator = default, [Privobex.Data.Description("Unique identifier of the config to overwrite.")][Privobex.Data.Argument("@Variable_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Variable_Id = default)
            => Context.Default.Variables_CreateOrUpdateVariableAsync(Variable_Name, ValueType_Code, Variable_Value, Feed_Id, Sensitive_Indicator, EvaluateVariables_Indicator, Variable_Id);

        /// <summary>
        /// Deletes a variable by id.
        /// </summary>
        public static void Variables_DeleteVariable([Privobex.Data.Description("Unique identifier of the config to delete.")][Privobex.Data.Argument("@Variable_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Variable_Id)
            => Context.Default.Variables_DeleteVariable(Variable_Id);

        /// <summary>
        /// Deletes a variable by Variable_Id, which has no default. The returned task completes
        /// with no value.
        /// </summary>
        public static System.Threading.Tasks.Task Variables_DeleteVariableAsync([Privobex.Data.Description("Unique identifier of the config to delete.")][Privobex.Data.Argument("@Variable_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Variable_Id)
            => Context.Default.Variables_DeleteVariableAsync(Variable_Id);

        /// <summary>
        /// Returns a single Variables row for the given id.
        /// </summary>
        public static Privobex.ProGet.Data.Tables.Variables Variables_GetVariable([Privobex.Data.Description("OPTIONAL: Unique identifier of the config to retrieve.")][Privobex.Data.Argument("@Variable_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Variable_Id)
            => Context.Default.Variables_GetVariable(Variable_Id);

        /// <summary>
        /// Variable_Id has no default even though its description says OPTIONAL, so callers must
        /// pass a value, null included, to use this method.
        /// </summary>
        public static System.Threading.Tasks.Task<Privobex.ProGet.Data.Tables.Variables> Variables_GetVariableAsync([Privobex.Data.Description("OPTIONAL: Unique identifier of the config to retrieve.")][Privobex.Data.Argument("@Variable_Id", Privobex.Data.ParameterDirection.Input, Privobex.Data.DbType.Int32)] System.Nullable<int> Variable_Id)
            => Context.Default.Variables_GetVariableAsync(Variable_Id);

        /// <summary>
        /// Reads all variables into a list.
        /// </summary>
        public static System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Variables> Variables_GetVariables()
            => Context.Default.Variables_GetVariables().ToList();

        /// <summary>
        /// Takes no filter, and the task yields every Variables row as an IList. This is the same
        /// row type that Variables_GetVariable returns for a single id.
        /// </summary>
        public static System.Threading.Tasks.Task<System.Collections.Generic.IList<Privobex.ProGet.Data.Tables.Variables>> Variables_GetVariablesAsync()
            => Context.Default.Variables_GetVariablesAsync();
    }
}

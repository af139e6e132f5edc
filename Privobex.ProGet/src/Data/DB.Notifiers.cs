using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Every static member in this file forwards to Context.Default and passes its arguments
    /// through unchanged. The procedure name and the parameter list live only in Context and
    /// ArgFactory, so change them there, not here.
    /// </summary>
    public static void Notifiers_AddDispatchResults(int? Notifier_Id, DateTime? UtcNow, string Result_Code, byte[] Value3)
        => Context.Default.Notifiers_AddDispatchResults(Notifier_Id, UtcNow, Result_Code, Value3);

    /// <summary>
    /// The async form builds its parameter array through the same ArgFactory method as the sync
    /// form. The two therefore always send the same names, types and values.
    /// </summary>
    public static Task Notifiers_AddDispatchResultsAsync(int? Notifier_Id, DateTime? UtcNow, string Result_Code, byte[] Value3)
        => Context.Default.Notifiers_AddDispatchResultsAsync(Notifier_Id, UtcNow, Result_Code, Value3);

    /// <summary>
    /// The caller gets the scalar from ExecuteScalar, not the InputOutput value of Notifier_Id.
    /// Leaving Notifier_Id at its null default is a valid call.
    /// </summary>
    public static int? Notifiers_CreateOrUpdateNotifier(string Value0, int? Value1, YNIndicator? Value2, int? Notifier_Id = null)
        => Context.Default.Notifiers_CreateOrUpdateNotifier(Value0, Value1, Value2, Notifier_Id);

    public static Task<int?> Notifiers_CreateOrUpdateNotifierAsync(string Value0, int? Value1, YNIndicator? Value2, int? Notifier_Id = null)
        => Context.Default.Notifiers_CreateOrUpdateNotifierAsync(Value0, Value1, Value2, Notifier_Id);

    public static void Notifiers_DeleteNotifier(int? Notifier_Id)
        => Context.Default.Notifiers_DeleteNotifier(Notifier_Id);

    public static Task Notifiers_DeleteNotifierAsync(int? Notifier_Id)
        => Context.Default.Notifiers_DeleteNotifierAsync(Notifier_Id);

    public static Tables.NotifierDispatches Notifiers_GetDispatch(int? Dispatch_Id)
        => Context.Default.Notifiers_GetDispatch(Dispatch_Id);

    public static Task<Tables.NotifierDispatches> Notifiers_GetDispatchAsync(int? Dispatch_Id)
        => Context.Default.Notifiers_GetDispatchAsync(Dispatch_Id);

    /// <summary>
    /// ToList reads every row before returning, so the caller gets a complete list rather than a
    /// live sequence. The async form already gets an IList from ExecuteTableAsync and needs no
    /// conversion.
    /// </summary>
    public static IList<Tables.NotifierDispatches> Notifiers_GetDispatches(string Value0)
        => Context.Default.Notifiers_GetDispatches(Value0).ToList();

    public static Task<IList<Tables.NotifierDispatches>> Notifiers_GetDispatchesAsync(string Value0)
        => Context.Default.Notifiers_GetDispatchesAsync(Value0);

    public static Tables.Notifiers Notifiers_GetNotifier(int? Notifier_Id)
        => Context.Default.Notifiers_GetNotifier(Notifier_Id);

    public static Task<Tables.Notifiers> Notifiers_GetNotifierAsync(int? Notifier_Id)
        => Context.Default.Notifiers_GetNotifierAsync(Notifier_Id);

    public static IList<Tables.Notifiers_Extended> Notifiers_GetNotifiers()
        => Context.Default.Notifiers_GetNotifiers().ToList();

    public static Task<IList<Tables.Notifiers_Extended>> Notifiers_GetNotifiersAsync()
        => Context.Default.Notifiers_GetNotifiersAsync();

    partial class Context
    {
        /// <summary>
        /// Value3 is sent as DbType.Binary. A null array is passed through as the parameter value
        /// with no check at this layer.
        /// </summary>
        public void Notifiers_AddDispatchResults(int? Notifier_Id, DateTime? UtcNow, string Result_Code, byte[] Value3)
        {
            this.ExecuteNonQuery("Notifiers_AddDispatchResults", ArgFactory.Notifiers_AddDispatchResults(Notifier_Id, UtcNow, Result_Code, Value3));
        }
        public Task Notifiers_AddDispatchResultsAsync(int? Notifier_Id, DateTime? UtcNow, string Result_Code, byte[] Value3)
        {
            return this.ExecuteNonQueryAsync("Notifiers_AddDispatchResults", ArgFactory.Notifiers_AddDispatchResults(Notifier_Id, UtcNow, Result_Code, Value3));
        }
        /// <summary>
        /// The trailing 3 passed to ExecuteScalar here is also passed by the async form below. Keep
        /// the two in step if either changes.
        /// </summary>
        public int? Notifiers_CreateOrUpdateNotifier(string Value0, int? Value1, YNIndicator? Value2, int? Notifier_Id = null)
        {
            return this.ExecuteScalar<int?>("Notifiers_CreateOrUpdateNotifier", ArgFactory.Notifiers_CreateOrUpdateNotifier(Value0, Value1, Value2, Notifier_Id), 3);
        }
        public Task<int?> Notifiers_CreateOrUpdateNotifierAsync(string Value0, int? Value1, YNIndicator? Value2, int? Notifier_Id = null)
        {
            return this.ExecuteScalarAsync<int?>("Notifiers_CreateOrUpdateNotifier", ArgFactory.Notifiers_CreateOrUpdateNotifier(Value0, Value1, Value2, Notifier_Id), 3);
        }
        public void Notifiers_DeleteNotifier(int? Notifier_Id)
        {
            this.ExecuteNonQuery("Notifiers_DeleteNotifier", ArgFactory.Notifiers_DeleteNotifier(Notifier_Id));
        }
        public Task Notifiers_DeleteNotifierAsync(int? Notifier_Id)
        {
            return this.ExecuteNonQueryAsync("Notifiers_DeleteNotifier", ArgFactory.Notifiers_DeleteNotifier(Notifier_Id));
        }
        public Tables.NotifierDispatches Notifiers_GetDispatch(int? Dispatch_Id)
        {
            return this.ExecuteRow<Tables.NotifierDispatches>("Notifiers_GetDispatch", ArgFactory.Notifiers_GetDispatch(Dispatch_Id));
        }
        public Task<Tables.NotifierDispatches> Notifiers_GetDispatchAsync(int? Dispatch_Id)
        {
            return this.ExecuteRowAsync<Tables.NotifierDispatches>("Notifiers_GetDispatch", ArgFactory.Notifiers_GetDispatch(Dispatch_Id));
        }
        /// <summary>
        /// This returns the sequence from EnumerateTable as it is. The static DB wrapper is the
        /// layer that turns it into a list.
        /// </summary>
        public IEnumerable<Tables.NotifierDispatches> Notifiers_GetDispatches(string Value0)
        {
            return this.EnumerateTable<Tables.NotifierDispatches>("Notifiers_GetDispatches", ArgFactory.Notifiers_GetDispatches(Value0));
        }
        public Task<IList<Tables.NotifierDispatches>> Notifiers_GetDispatchesAsync(string Value0)
        {
            return this.ExecuteTableAsync<Tables.NotifierDispatches>("Notifiers_GetDispatches", ArgFactory.Notifiers_GetDispatches(Value0));
        }
        public Tables.Notifiers Notifiers_GetNotifier(int? Notifier_Id)
        {
            return this.ExecuteRow<Tables.Notifiers>("Notifiers_GetNotifier", ArgFactory.Notifiers_GetNotifier(Notifier_Id));
        }
        public Task<Tables.Notifiers> Notifiers_GetNotifierAsync(int? Notifier_Id)
        {
            return this.ExecuteRowAsync<Tables.Notifiers>("Notifiers_GetNotifier", ArgFactory.Notifiers_GetNotifier(Notifier_Id));
        }
        public IEnumerable<Tables.Notifiers_Extended> Notifiers_GetNotifiers()
        {
            return this.EnumerateTable<Tables.Notifiers_Extended>("Notifiers_GetNotifiers", ArgFactory.Notifiers_GetNotifiers());
        }
        public Task<IList<Tables.Notifiers_Extended>> Notifiers_GetNotifiersAsync()
        {
            return this.ExecuteTableAsync<Tables.Notifiers_Extended>("Notifiers_GetNotifiers", ArgFactory.Notifiers_GetNotifiers());
        }
        /// <summary>
        /// This has no static DB wrapper, so it is reached only through a Context instance.
        /// KeepDispatchResult_Count is sent as Int32, and null is passed through unchanged.
        /// </summary>
        public void Notifiers_PurgeOldDispatchResults(int? KeepDispatchResult_Count)
        {
            this.ExecuteNonQuery("Notifiers_PurgeOldDispatchResults", ArgFactory.Notifiers_PurgeOldDispatchResults(KeepDispatchResult_Count));
        }
        public Task Notifiers_PurgeOldDispatchResultsAsync(int? KeepDispatchResult_Count)
        {
            return this.ExecuteNonQueryAsync("Notifiers_PurgeOldDispatchResults", ArgFactory.Notifiers_PurgeOldDispatchResults(KeepDispatchResult_Count));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Each name must match the stored procedure parameter, including the @ prefix. Every
            /// parameter in this file is given a size of -1.
            /// </summary>
            public static GenericDbParameter[] Notifiers_AddDispatchResults(
                int? Notifier_Id,
                DateTime? UtcNow,
                string Result_Code,
                byte[] Value3)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Notifier_Id", DbType.Int32, -1, ParameterDirection.Input, Notifier_Id),
                    new GenericDbParameter("@UtcNow", DbType.DateTime, -1, ParameterDirection.Input, UtcNow),
                    new GenericDbParameter("@Result_Code", DbType.String, -1, ParameterDirection.Input, Result_Code),
                    new GenericDbParameter("@Value3", DbType.Binary, -1, ParameterDirection.Input, Value3),
                };
            }
            public static GenericDbParameter[] Notifiers_CreateOrUpdateNotifier(
                string Value0,
                int? Value1,
                YNIndicator? Value2,
                int? Notifier_Id = null)
            {
                // Notifier_Id is the only InputOutput parameter. The array is built fresh on each
                // call and is not kept by the caller, so its output value is never read back.
                // Value2, a YNIndicator, is sent as AnsiStringFixedLength.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Value0", DbType.String, -1, ParameterDirection.Input, Value0),
                    new GenericDbParameter("@Value1", DbType.Int32, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@Value2", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@Notifier_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Notifier_Id),
                };
            }
            public static GenericDbParameter[] Notifiers_DeleteNotifier(
                int? Notifier_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Notifier_Id", DbType.Int32, -1, ParameterDirection.Input, Notifier_Id),
                };
            }
            public static GenericDbParameter[] Notifiers_GetDispatch(
                int? Dispatch_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Dispatch_Id", DbType.Int32, -1, ParameterDirection.Input, Dispatch_Id),
                };
            }
            public static GenericDbParameter[] Notifiers_GetDispatches(
                string Value0)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Value0", DbType.String, -1, ParameterDirection.Input, Value0),
                };
            }
            public static GenericDbParameter[] Notifiers_GetNotifier(
                int? Notifier_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Notifier_Id", DbType.Int32, -1, ParameterDirection.Input, Notifier_Id),
                };
            }
            public static GenericDbParameter[] Notifiers_GetNotifiers()
            {
                // Array.Empty returns one shared zero-length array, so a call with no arguments
                // allocates nothing for parameters. The array must not be written to.
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Notifiers_PurgeOldDispatchResults(
                int? KeepDispatchResult_Count)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@KeepDispatchResult_Count", DbType.Int32, -1, ParameterDirection.Input, KeepDispatchResult_Count),
                };
            }
        }
    }
}

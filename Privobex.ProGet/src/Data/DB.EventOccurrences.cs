using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Every static member here forwards to Context.Default, so these calls always use that shared
    /// context and never one the caller supplies.
    /// </summary>
    public static Tables.EventOccurrences EventOccurrences_GetOccurrence(int? EventOccurrence_Id)
        => Context.Default.EventOccurrences_GetOccurrence(EventOccurrence_Id);

    public static Task<Tables.EventOccurrences> EventOccurrences_GetOccurrenceAsync(int? EventOccurrence_Id)
        => Context.Default.EventOccurrences_GetOccurrenceAsync(EventOccurrence_Id);

    /// <summary>
    /// ToList turns the sequence from EnumerateTable into an IList, so the sync overload has the
    /// same return type as the async one below it.
    /// </summary>
    public static IList<Tables.EventOccurrences> EventOccurrences_GetOccurrences(int? Feed_Id, string User_Name, int? Value2)
        => Context.Default.EventOccurrences_GetOccurrences(Feed_Id, User_Name, Value2).ToList();

    public static Task<IList<Tables.EventOccurrences>> EventOccurrences_GetOccurrencesAsync(int? Feed_Id, string User_Name, int? Value2)
        => Context.Default.EventOccurrences_GetOccurrencesAsync(Feed_Id, User_Name, Value2);

    /// <summary>
    /// The procedure takes no parameters, so every call returns the same set of rows for the
    /// current data.
    /// </summary>
    public static IList<Tables.EventOccurrences> EventOccurrences_GetUsers()
        => Context.Default.EventOccurrences_GetUsers().ToList();

    public static Task<IList<Tables.EventOccurrences>> EventOccurrences_GetUsersAsync()
        => Context.Default.EventOccurrences_GetUsersAsync();

    partial class Context
    {
        /// <summary>
        /// The stored procedure is named by a string literal. That name, and the parameter names
        /// built in ArgFactory, must match the database procedure exactly, because nothing here
        /// checks them.
        /// </summary>
        public Tables.EventOccurrences EventOccurrences_GetOccurrence(int? EventOccurrence_Id)
        {
            return this.ExecuteRow<Tables.EventOccurrences>("EventOccurrences_GetOccurrence", ArgFactory.EventOccurrences_GetOccurrence(EventOccurrence_Id));
        }
        public Task<Tables.EventOccurrences> EventOccurrences_GetOccurrenceAsync(int? EventOccurrence_Id)
        {
            return this.ExecuteRowAsync<Tables.EventOccurrences>("EventOccurrences_GetOccurrence", ArgFactory.EventOccurrences_GetOccurrence(EventOccurrence_Id));
        }
        public IEnumerable<Tables.EventOccurrences> EventOccurrences_GetOccurrences(int? Feed_Id, string User_Name, int? Value2)
        {
            return this.EnumerateTable<Tables.EventOccurrences>("EventOccurrences_GetOccurrences", ArgFactory.EventOccurrences_GetOccurrences(Feed_Id, User_Name, Value2));
        }
        public Task<IList<Tables.EventOccurrences>> EventOccurrences_GetOccurrencesAsync(int? Feed_Id, string User_Name, int? Value2)
        {
            return this.ExecuteTableAsync<Tables.EventOccurrences>("EventOccurrences_GetOccurrences", ArgFactory.EventOccurrences_GetOccurrences(Feed_Id, User_Name, Value2));
        }
        public IEnumerable<Tables.EventOccurrences> EventOccurrences_GetUsers()
        {
            return this.EnumerateTable<Tables.EventOccurrences>("EventOccurrences_GetUsers", ArgFactory.EventOccurrences_GetUsers());
        }
        public Task<IList<Tables.EventOccurrences>> EventOccurrences_GetUsersAsync()
        {
            return this.ExecuteTableAsync<Tables.EventOccurrences>("EventOccurrences_GetUsers", ArgFactory.EventOccurrences_GetUsers());
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Both the sync and async callers use this factory, so they always send the same
            /// parameter set. A null id is placed into the parameter as it is.
            /// </summary>
            public static GenericDbParameter[] EventOccurrences_GetOccurrence(
                int? EventOccurrence_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@EventOccurrence_Id", DbType.Int32, -1, ParameterDirection.Input, EventOccurrence_Id),
                };
            }
            /// <summary>
            /// The order here is the order the caller's arguments arrive in. User_Name is sent as
            /// DbType.String, and Value2 is sent as Int32.
            /// </summary>
            public static GenericDbParameter[] EventOccurrences_GetOccurrences(
                int? Feed_Id,
                string User_Name,
                int? Value2)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@User_Name", DbType.String, -1, ParameterDirection.Input, User_Name),
                    new GenericDbParameter("@Value2", DbType.Int32, -1, ParameterDirection.Input, Value2),
                };
            }
            public static GenericDbParameter[] EventOccurrences_GetUsers()
            {
                // Array.Empty hands back one shared zero-length array, so parameterless procedures
                // allocate nothing per call.
                return System.Array.Empty<GenericDbParameter>();
            }
        }
    }
}

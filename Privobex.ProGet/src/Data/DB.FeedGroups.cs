using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Value1 and FeedGroup_Id both default to null, so a call with only a name is valid. The
    /// result is an int? and callers must handle null.
    /// </summary>
    public static int? FeedGroups_CreateOrUpdateGroup(string FeedGroup_Name, string Value1 = null, int? FeedGroup_Id = null)
        => Context.Default.FeedGroups_CreateOrUpdateGroup(FeedGroup_Name, Value1, FeedGroup_Id);

    public static void FeedGroups_DeleteGroup(int? FeedGroup_Id)
        => Context.Default.FeedGroups_DeleteGroup(FeedGroup_Id);

    public static Task FeedGroups_DeleteGroupAsync(int? FeedGroup_Id)
        => Context.Default.FeedGroups_DeleteGroupAsync(FeedGroup_Id);

    /// <summary>
    /// ToList reads every row before returning, so callers get a materialized IList rather than the
    /// sequence from EnumerateTable.
    /// </summary>
    public static IList<Tables.FeedGroups> FeedGroups_GetGroups()
        => Context.Default.FeedGroups_GetGroups().ToList();

    public static Task<IList<Tables.FeedGroups>> FeedGroups_GetGroupsAsync()
        => Context.Default.FeedGroups_GetGroupsAsync();

    partial class Context
    {
        public int? FeedGroups_CreateOrUpdateGroup(string FeedGroup_Name, string Value1 = null, int? FeedGroup_Id = null)
        {
            // The sync and async calls pass the same arguments and the same trailing 2; change
            // both together.
            return this.ExecuteScalar<int?>("FeedGroups_CreateOrUpdateGroup", ArgFactory.FeedGroups_CreateOrUpdateGroup(FeedGroup_Name, Value1, FeedGroup_Id), 2);
        }
        public Task<int?> FeedGroups_CreateOrUpdateGroupAsync(string FeedGroup_Name, string Value1 = null, int? FeedGroup_Id = null)
        {
            return this.ExecuteScalarAsync<int?>("FeedGroups_CreateOrUpdateGroup", ArgFactory.FeedGroups_CreateOrUpdateGroup(FeedGroup_Name, Value1, FeedGroup_Id), 2);
        }
        public void FeedGroups_DeleteGroup(int? FeedGroup_Id)
        {
            this.ExecuteNonQuery("FeedGroups_DeleteGroup", ArgFactory.FeedGroups_DeleteGroup(FeedGroup_Id));
        }
        public Task FeedGroups_DeleteGroupAsync(int? FeedGroup_Id)
        {
            return this.ExecuteNonQueryAsync("FeedGroups_DeleteGroup", ArgFactory.FeedGroups_DeleteGroup(FeedGroup_Id));
        }
        /// <summary>
        /// This returns EnumerateTable's sequence as is. Unlike the static wrapper, it does not
        /// copy the rows into a list.
        /// </summary>
        public IEnumerable<Tables.FeedGroups> FeedGroups_GetGroups()
        {
            return this.EnumerateTable<Tables.FeedGroups>("FeedGroups_GetGroups", ArgFactory.FeedGroups_GetGroups());
        }
        public Task<IList<Tables.FeedGroups>> FeedGroups_GetGroupsAsync()
        {
            return this.ExecuteTableAsync<Tables.FeedGroups>("FeedGroups_GetGroups", ArgFactory.FeedGroups_GetGroups());
        }
        /// <summary>
        /// Both membership values are strings, so swapping them at a call site compiles and binds
        /// each to the other's parameter.
        /// </summary>
        public void FeedGroups_SetGroupMembership(int? FeedGroup_Id, string Value1, string Value2)
        {
            this.ExecuteNonQuery("FeedGroups_SetGroupMembership", ArgFactory.FeedGroups_SetGroupMembership(FeedGroup_Id, Value1, Value2));
        }
        public Task FeedGroups_SetGroupMembershipAsync(int? FeedGroup_Id, string Value1, string Value2)
        {
            return this.ExecuteNonQueryAsync("FeedGroups_SetGroupMembership", ArgFactory.FeedGroups_SetGroupMembership(FeedGroup_Id, Value1, Value2));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] FeedGroups_CreateOrUpdateGroup(
                string FeedGroup_Name,
                string Value1 = null,
                int? FeedGroup_Id = null)
            {
                // @FeedGroup_Id is the only InputOutput parameter in these builders and sits third
                // in the array. The ExecuteScalar calls pass a fixed 2 alongside this array, so
                // keep its position unchanged.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedGroup_Name", DbType.String, -1, ParameterDirection.Input, FeedGroup_Name),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@FeedGroup_Id", DbType.Int32, -1, ParameterDirection.InputOutput, FeedGroup_Id),
                };
            }
            public static GenericDbParameter[] FeedGroups_DeleteGroup(
                int? FeedGroup_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedGroup_Id", DbType.Int32, -1, ParameterDirection.Input, FeedGroup_Id),
                };
            }
            /// <summary>
            /// There are no inputs. Array.Empty returns a shared zero-length array, so each call
            /// avoids allocating one.
            /// </summary>
            public static GenericDbParameter[] FeedGroups_GetGroups()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] FeedGroups_SetGroupMembership(
                int? FeedGroup_Id,
                string Value1,
                string Value2)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedGroup_Id", DbType.Int32, -1, ParameterDirection.Input, FeedGroup_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@Value2", DbType.String, -1, ParameterDirection.Input, Value2),
                };
            }
        }
    }
}

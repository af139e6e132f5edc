using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// These static entry points always forward to Context.Default. Code that needs a different
    /// context must call the Context instance methods instead.
    /// </summary>
    public static void ExternalGroups_CreateOrUpdateGroup(int? UserDirectory_Id, string Value1, string TxtDisplay_Name)
        => Context.Default.ExternalGroups_CreateOrUpdateGroup(UserDirectory_Id, Value1, TxtDisplay_Name);

    public static Task ExternalGroups_CreateOrUpdateGroupAsync(int? UserDirectory_Id, string Value1, string TxtDisplay_Name)
        => Context.Default.ExternalGroups_CreateOrUpdateGroupAsync(UserDirectory_Id, Value1, TxtDisplay_Name);

    public static void ExternalGroups_DeleteGroup(int? UserDirectory_Id, string Group_Name)
        => Context.Default.ExternalGroups_DeleteGroup(UserDirectory_Id, Group_Name);

    public static Task ExternalGroups_DeleteGroupAsync(int? UserDirectory_Id, string Group_Name)
        => Context.Default.ExternalGroups_DeleteGroupAsync(UserDirectory_Id, Group_Name);

    partial class Context
    {
        /// <summary>
        /// The sync and async variants name the same stored procedure and take their arguments from
        /// the same ArgFactory builder. A parameter change made in the builder therefore reaches
        /// both.
        /// </summary>
        public void ExternalGroups_CreateOrUpdateGroup(int? UserDirectory_Id, string Value1, string TxtDisplay_Name)
        {
            this.ExecuteNonQuery("ExternalGroups_CreateOrUpdateGroup", ArgFactory.ExternalGroups_CreateOrUpdateGroup(UserDirectory_Id, Value1, TxtDisplay_Name));
        }
        public Task ExternalGroups_CreateOrUpdateGroupAsync(int? UserDirectory_Id, string Value1, string TxtDisplay_Name)
        {
            return this.ExecuteNonQueryAsync("ExternalGroups_CreateOrUpdateGroup", ArgFactory.ExternalGroups_CreateOrUpdateGroup(UserDirectory_Id, Value1, TxtDisplay_Name));
        }
        public void ExternalGroups_DeleteGroup(int? UserDirectory_Id, string Group_Name)
        {
            this.ExecuteNonQuery("ExternalGroups_DeleteGroup", ArgFactory.ExternalGroups_DeleteGroup(UserDirectory_Id, Group_Name));
        }
        public Task ExternalGroups_DeleteGroupAsync(int? UserDirectory_Id, string Group_Name)
        {
            return this.ExecuteNonQueryAsync("ExternalGroups_DeleteGroup", ArgFactory.ExternalGroups_DeleteGroup(UserDirectory_Id, Group_Name));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// ArgFactory is partial and spread over the DB.* files, and each builder returns a new
            /// array. The "@" strings must match the stored procedure's parameter names, because
            /// the C# parameter names play no part in binding.
            /// </summary>
            public static GenericDbParameter[] ExternalGroups_CreateOrUpdateGroup(
                int? UserDirectory_Id,
                string Value1,
                string TxtDisplay_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@UserDirectory_Id", DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@TxtDisplay_Name", DbType.String, -1, ParameterDirection.Input, TxtDisplay_Name),
                };
            }
            public static GenericDbParameter[] ExternalGroups_DeleteGroup(
                int? UserDirectory_Id,
                string Group_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@UserDirectory_Id", DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
                    new GenericDbParameter("@Group_Name", DbType.String, -1, ParameterDirection.Input, Group_Name),
                };
            }
            /// <summary>
            /// This builds the same two parameters as ExternalGroups_DeleteGroup: the directory id
            /// plus the group name.
            /// </summary>
            public static GenericDbParameter[] ExternalGroups_GetGroup(
                int? UserDirectory_Id,
                string Group_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@UserDirectory_Id", DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
                    new GenericDbParameter("@Group_Name", DbType.String, -1, ParameterDirection.Input, Group_Name),
                };
            }
            public static GenericDbParameter[] ExternalGroups_GetGroups(
                int? UserDirectory_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@UserDirectory_Id", DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
                };
            }
        }
    }
}

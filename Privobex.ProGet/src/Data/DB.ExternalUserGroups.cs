using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        /// <summary>
        /// This runs as a non-query, so no id or row count comes back to the caller.
        /// </summary>
        public void ExternalUserGroups_CreateUserGroup(int? UserDirectory_Id, string Value1, string ExternalGroup_Name)
        {
            this.ExecuteNonQuery("ExternalUserGroups_CreateUserGroup", ArgFactory.ExternalUserGroups_CreateUserGroup(UserDirectory_Id, Value1, ExternalGroup_Name));
        }
        public Task ExternalUserGroups_CreateUserGroupAsync(int? UserDirectory_Id, string Value1, string ExternalGroup_Name)
        {
            return this.ExecuteNonQueryAsync("ExternalUserGroups_CreateUserGroup", ArgFactory.ExternalUserGroups_CreateUserGroup(UserDirectory_Id, Value1, ExternalGroup_Name));
        }
        public void ExternalUserGroups_DeleteUserGroups(int? UserDirectory_Id, string Value1, string Value2)
        {
            this.ExecuteNonQuery("ExternalUserGroups_DeleteUserGroups", ArgFactory.ExternalUserGroups_DeleteUserGroups(UserDirectory_Id, Value1, Value2));
        }
        public Task ExternalUserGroups_DeleteUserGroupsAsync(int? UserDirectory_Id, string Value1, string Value2)
        {
            return this.ExecuteNonQueryAsync("ExternalUserGroups_DeleteUserGroups", ArgFactory.ExternalUserGroups_DeleteUserGroups(UserDirectory_Id, Value1, Value2));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// All three parameters are Input, so no value flows back from the procedure through
            /// this array.
            /// </summary>
            public static GenericDbParameter[] ExternalUserGroups_CreateUserGroup(
                int? UserDirectory_Id,
                string Value1,
                string ExternalGroup_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@UserDirectory_Id", DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@ExternalGroup_Name", DbType.String, -1, ParameterDirection.Input, ExternalGroup_Name),
                };
            }
            public static GenericDbParameter[] ExternalUserGroups_DeleteUserGroups(
                int? UserDirectory_Id,
                string Value1,
                string Value2)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@UserDirectory_Id", DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@Value2", DbType.String, -1, ParameterDirection.Input, Value2),
                };
            }
            public static GenericDbParameter[] ExternalUserGroups_GetUserGroups(
                int? UserDirectory_Id,
                string User_Name,
                string Value2)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@UserDirectory_Id", DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
                    new GenericDbParameter("@User_Name", DbType.String, -1, ParameterDirection.Input, User_Name),
                    new GenericDbParameter("@Value2", DbType.String, -1, ParameterDirection.Input, Value2),
                };
            }
        }
    }
}

using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// The static wrapper uses Context.Default. The async form hands back the Task without awaiting
    /// it, so the caller must await it to know the delete has finished.
    /// </summary>
    public static void ExternalUsers_DeleteUser(int? UserDirectory_Id, string User_Name)
        => Context.Default.ExternalUsers_DeleteUser(UserDirectory_Id, User_Name);

    public static Task ExternalUsers_DeleteUserAsync(int? UserDirectory_Id, string User_Name)
        => Context.Default.ExternalUsers_DeleteUserAsync(UserDirectory_Id, User_Name);

    partial class Context
    {
        public void ExternalUsers_CreateOrUpdateUser(int? UserDirectory_Id, string Value1, string Value2, string Value3)
        {
            this.ExecuteNonQuery("ExternalUsers_CreateOrUpdateUser", ArgFactory.ExternalUsers_CreateOrUpdateUser(UserDirectory_Id, Value1, Value2, Value3));
        }
        public Task ExternalUsers_CreateOrUpdateUserAsync(int? UserDirectory_Id, string Value1, string Value2, string Value3)
        {
            return this.ExecuteNonQueryAsync("ExternalUsers_CreateOrUpdateUser", ArgFactory.ExternalUsers_CreateOrUpdateUser(UserDirectory_Id, Value1, Value2, Value3));
        }
        public void ExternalUsers_DeleteUser(int? UserDirectory_Id, string User_Name)
        {
            this.ExecuteNonQuery("ExternalUsers_DeleteUser", ArgFactory.ExternalUsers_DeleteUser(UserDirectory_Id, User_Name));
        }
        public Task ExternalUsers_DeleteUserAsync(int? UserDirectory_Id, string User_Name)
        {
            return this.ExecuteNonQueryAsync("ExternalUsers_DeleteUser", ArgFactory.ExternalUsers_DeleteUser(UserDirectory_Id, User_Name));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Every parameter here is Input, so this procedure cannot return a new id through the
            /// array. FeedGroups_CreateOrUpdateGroup does that with an InputOutput parameter.
            /// </summary>
            public static GenericDbParameter[] ExternalUsers_CreateOrUpdateUser(
                int? UserDirectory_Id,
                string Value1,
                string Value2,
                string Value3)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@UserDirectory_Id", DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@Value2", DbType.String, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                };
            }
            public static GenericDbParameter[] ExternalUsers_DeleteUser(
                int? UserDirectory_Id,
                string User_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@UserDirectory_Id", DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
                    new GenericDbParameter("@User_Name", DbType.String, -1, ParameterDirection.Input, User_Name),
                };
            }
            /// <summary>
            /// This has the same key shape as ExternalUsers_DeleteUser: the directory id plus the
            /// user name.
            /// </summary>
            public static GenericDbParameter[] ExternalUsers_GetUser(
                int? UserDirectory_Id,
                string User_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@UserDirectory_Id", DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
                    new GenericDbParameter("@User_Name", DbType.String, -1, ParameterDirection.Input, User_Name),
                };
            }
            public static GenericDbParameter[] ExternalUsers_GetUsers(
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

using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        public IEnumerable<Tables.UserConfiguration> UserConfiguration_GetUserConfiguration(string User_Name = null)
        {
            return this.EnumerateTable<Tables.UserConfiguration>("UserConfiguration_GetUserConfiguration", ArgFactory.UserConfiguration_GetUserConfiguration(User_Name));
        }
        public Task<IList<Tables.UserConfiguration>> UserConfiguration_GetUserConfigurationAsync(string User_Name = null)
        {
            return this.ExecuteTableAsync<Tables.UserConfiguration>("UserConfiguration_GetUserConfiguration", ArgFactory.UserConfiguration_GetUserConfiguration(User_Name));
        }
        public string UserConfiguration_GetValue(string User_Name, string Key_Name, string Value_Text = null)
        {
            return this.ExecuteScalar<string>("UserConfiguration_GetValue", ArgFactory.UserConfiguration_GetValue(User_Name, Key_Name, Value_Text), 2);
        }
        public Task<string> UserConfiguration_GetValueAsync(string User_Name, string Key_Name, string Value_Text = null)
        {
            return this.ExecuteScalarAsync<string>("UserConfiguration_GetValue", ArgFactory.UserConfiguration_GetValue(User_Name, Key_Name, Value_Text), 2);
        }
        public void UserConfiguration_SetValue(string User_Name, string Key_Name, string Value_Text = null)
        {
            this.ExecuteNonQuery("UserConfiguration_SetValue", ArgFactory.UserConfiguration_SetValue(User_Name, Key_Name, Value_Text));
        }
        public Task UserConfiguration_SetValueAsync(string User_Name, string Key_Name, string Value_Text = null)
        {
            return this.ExecuteNonQueryAsync("UserConfiguration_SetValue", ArgFactory.UserConfiguration_SetValue(User_Name, Key_Name, Value_Text));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] UserConfiguration_GetUserConfiguration(
                string User_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@User_Name", DbType.String, -1, ParameterDirection.Input, User_Name),
                };
            }
            public static GenericDbParameter[] UserConfiguration_GetValue(
                string User_Name,
                string Key_Name,
                string Value_Text = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@User_Name", DbType.String, -1, ParameterDirection.Input, User_Name),
                    new GenericDbParameter("@Key_Name", DbType.String, -1, ParameterDirection.Input, Key_Name),
                    new GenericDbParameter("@Value_Text", DbType.String, -1, ParameterDirection.InputOutput, Value_Text),
                };
            }
            /// <summary>
            /// Same names and order as GetValue, but every entry is Input.
            /// </summary>
            public static GenericDbParameter[] UserConfiguration_SetValue(
                string User_Name,
                string Key_Name,
                string Value_Text = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@User_Name", DbType.String, -1, ParameterDirection.Input, User_Name),
                    new GenericDbParameter("@Key_Name", DbType.String, -1, ParameterDirection.Input, Key_Name),
                    new GenericDbParameter("@Value_Text", DbType.String, -1, ParameterDirection.Input, Value_Text),
                };
            }
        }
    }
}

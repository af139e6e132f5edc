using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        public int? UserDirectories_CreateOrUpdateDirectory(string UserDirectory_Name, string UserDirectory_Configuration, YNIndicator? Enabled_Indicator = null, int? UserDirectory_Id = null)
        {
            return this.ExecuteScalar<int?>("UserDirectories_CreateOrUpdateDirectory", ArgFactory.UserDirectories_CreateOrUpdateDirectory(UserDirectory_Name, UserDirectory_Configuration, Enabled_Indicator, UserDirectory_Id), 3);
        }
        public Task<int?> UserDirectories_CreateOrUpdateDirectoryAsync(string UserDirectory_Name, string UserDirectory_Configuration, YNIndicator? Enabled_Indicator = null, int? UserDirectory_Id = null)
        {
            return this.ExecuteScalarAsync<int?>("UserDirectories_CreateOrUpdateDirectory", ArgFactory.UserDirectories_CreateOrUpdateDirectory(UserDirectory_Name, UserDirectory_Configuration, Enabled_Indicator, UserDirectory_Id), 3);
        }
        /// <summary>
        /// UserDirectory_Id is Input only here, so nothing comes back.
        /// </summary>
        public void UserDirectories_DeleteDirectory(int? UserDirectory_Id)
        {
            this.ExecuteNonQuery("UserDirectories_DeleteDirectory", ArgFactory.UserDirectories_DeleteDirectory(UserDirectory_Id));
        }
        public Task UserDirectories_DeleteDirectoryAsync(int? UserDirectory_Id)
        {
            return this.ExecuteNonQueryAsync("UserDirectories_DeleteDirectory", ArgFactory.UserDirectories_DeleteDirectory(UserDirectory_Id));
        }
        /// <summary>
        /// Takes no arguments; ArgFactory supplies a zero-length array.
        /// </summary>
        public IEnumerable<Tables.UserDirectories> UserDirectories_GetDirectories()
        {
            return this.EnumerateTable<Tables.UserDirectories>("UserDirectories_GetDirectories", ArgFactory.UserDirectories_GetDirectories());
        }
        public Task<IList<Tables.UserDirectories>> UserDirectories_GetDirectoriesAsync()
        {
            return this.ExecuteTableAsync<Tables.UserDirectories>("UserDirectories_GetDirectories", ArgFactory.UserDirectories_GetDirectories());
        }
        /// <summary>
        /// Enabled_Indicator is required here, while in CreateOrUpdateDirectory it defaults to
        /// null.
        /// </summary>
        public void UserDirectories_SetEnabled(int? UserDirectory_Id, YNIndicator? Enabled_Indicator)
        {
            this.ExecuteNonQuery("UserDirectories_SetEnabled", ArgFactory.UserDirectories_SetEnabled(UserDirectory_Id, Enabled_Indicator));
        }
        public Task UserDirectories_SetEnabledAsync(int? UserDirectory_Id, YNIndicator? Enabled_Indicator)
        {
            return this.ExecuteNonQueryAsync("UserDirectories_SetEnabled", ArgFactory.UserDirectories_SetEnabled(UserDirectory_Id, Enabled_Indicator));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] UserDirectories_CreateOrUpdateDirectory(
                string UserDirectory_Name,
                string UserDirectory_Configuration,
                YNIndicator? Enabled_Indicator = null,
                int? UserDirectory_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@UserDirectory_Name", DbType.String, -1, ParameterDirection.Input, UserDirectory_Name),
                    new GenericDbParameter("@UserDirectory_Configuration", DbType.String, -1, ParameterDirection.Input, UserDirectory_Configuration),
                    new GenericDbParameter("@Enabled_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Enabled_Indicator),
                    new GenericDbParameter("@UserDirectory_Id", DbType.Int32, -1, ParameterDirection.InputOutput, UserDirectory_Id),
                };
            }
            public static GenericDbParameter[] UserDirectories_DeleteDirectory(
                int? UserDirectory_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@UserDirectory_Id", DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
                };
            }
            /// <summary>
            /// Array.Empty hands back one cached zero-length array instead of allocating per call.
            /// Nothing can be written into it, so sharing it between calls needs no care.
            /// </summary>
            public static GenericDbParameter[] UserDirectories_GetDirectories()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            /// <summary>
            /// Both entries are Input only.
            /// </summary>
            public static GenericDbParameter[] UserDirectories_SetEnabled(
                int? UserDirectory_Id,
                YNIndicator? Enabled_Indicator)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@UserDirectory_Id", DbType.Int32, -1, ParameterDirection.Input, UserDirectory_Id),
                    new GenericDbParameter("@Enabled_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Enabled_Indicator),
                };
            }
        }
    }
}

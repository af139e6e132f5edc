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
        /// Scope and Value3 are both strings, so passing them the wrong way round would compile
        /// without warning. Their order must match the ArgFactory method below.
        /// </summary>
        public void NpmPackages_IncrementDownloadCount(int? Feed_Id, string PackageInfo_Name, string Scope, string Value3)
        {
            this.ExecuteNonQuery("NpmPackages_IncrementDownloadCount", ArgFactory.NpmPackages_IncrementDownloadCount(Feed_Id, PackageInfo_Name, Scope, Value3));
        }
        public Task NpmPackages_IncrementDownloadCountAsync(int? Feed_Id, string PackageInfo_Name, string Scope, string Value3)
        {
            return this.ExecuteNonQueryAsync("NpmPackages_IncrementDownloadCount", ArgFactory.NpmPackages_IncrementDownloadCount(Feed_Id, PackageInfo_Name, Scope, Value3));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] NpmPackages_GetPackage(
                int? Feed_Id,
                string Name_Name,
                string Scope)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Name_Name", DbType.String, -1, ParameterDirection.Input, Name_Name),
                    new GenericDbParameter("@Scope", DbType.String, -1, ParameterDirection.Input, Scope),
                };
            }
            /// <summary>
            /// Feed_Id is sent as Int32 and the three strings as DbType.String. Null values are
            /// passed through unchanged.
            /// </summary>
            public static GenericDbParameter[] NpmPackages_IncrementDownloadCount(
                int? Feed_Id,
                string PackageInfo_Name,
                string Scope,
                string Value3)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageInfo_Name", DbType.String, -1, ParameterDirection.Input, PackageInfo_Name),
                    new GenericDbParameter("@Scope", DbType.String, -1, ParameterDirection.Input, Scope),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                };
            }
        }
    }
}

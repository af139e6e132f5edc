using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static void Legacy_MigrateNuGetSymbolPackages(int? Feed_Id)
        => Context.Default.Legacy_MigrateNuGetSymbolPackages(Feed_Id);

    public static Task Legacy_MigrateNuGetSymbolPackagesAsync(int? Feed_Id)
        => Context.Default.Legacy_MigrateNuGetSymbolPackagesAsync(Feed_Id);

    partial class Context
    {
        public void Legacy_MigrateNuGetSymbolPackages(int? Feed_Id)
        {
            this.ExecuteNonQuery("Legacy_MigrateNuGetSymbolPackages", ArgFactory.Legacy_MigrateNuGetSymbolPackages(Feed_Id));
        }
        public Task Legacy_MigrateNuGetSymbolPackagesAsync(int? Feed_Id)
        {
            return this.ExecuteNonQueryAsync("Legacy_MigrateNuGetSymbolPackages", ArgFactory.Legacy_MigrateNuGetSymbolPackages(Feed_Id));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Legacy_GetCondaPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_GetDebianPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_GetNpmPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_GetNuGetPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_GetPypiPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_GetRpmPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_GetUniversalPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Legacy_MigrateNuGetSymbolPackages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
        }
    }
}

using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// The whole result set comes back as an IList from ExecuteTableAsync.
    /// </summary>
    public static Task<IList<Tables.PackageVersionIds_Extended>> Feed_Packages_GetFeedPackageStatistics2Async(int? Feed_Id, int? packageCount)
        => Context.Default.Feed_Packages_GetFeedPackageStatistics2Async(Feed_Id, packageCount);

    partial class Context
    {
        public Task<IList<Tables.PackageVersionIds_Extended>> Feed_Packages_GetFeedPackageStatistics2Async(int? Feed_Id, int? packageCount)
        {
            return this.ExecuteTableAsync<Tables.PackageVersionIds_Extended>("Feed_Packages_GetFeedPackageStatistics2", ArgFactory.Feed_Packages_GetFeedPackageStatistics2(Feed_Id, packageCount));
        }
        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Feed_Packages_GetFeedPackageStatistics2(
                int? Feed_Id,
                int? Package_Count)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Count", DbType.Int32, -1, ParameterDirection.Input, Package_Count),
                };
            }
        }
    }
}
